/*
 * Bridges a serial multi-zone climate controller to the gateway. Incoming lines pass through
 * ChooseDeconstructMethod into ClimateSyncController, whose ZoneUpdated, IdentityUpdated and
 * AlertsChanged events drive the creation and updating of one ClimateSyncZoneDevice per zone.
 * Outgoing lines from the controller go into a queue that a paced transmit timer drains, and that
 * queue is held back for a settle period after each connect. Other timers poll status, check
 * status again shortly after user changes, end the pairing grace period and run zone schedules.
 * The zone list, with board label and setpoint limits, is written through StoreSetting when
 * pairing or names change, and RestorePairedZones reads it back, so LoadSetting must be assigned
 * before that call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Evralin.ClimateSync.CrestronHome.Zone;
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome
{
    public class ClimateSyncPlatformProtocol : AGatewayProtocol, IClimateSyncGatewayLink
    {
        /// <summary>
        /// Delay before the follow-up status request after a user change; each further change
        /// restarts the count.
        /// </summary>
        private const long ReconcileDelayMs = 1500;
        /// <summary>
        /// Zone numbers run from 1 to ZoneCount in every scan, and restored zones outside this
        /// range are ignored.
        /// </summary>
        private const int ZoneCount = ClimateSyncController.ZoneCount;

        private readonly ClimateSyncController _controller = new ClimateSyncController();
        private readonly ClimateSyncBoardConfig _board = new ClimateSyncBoardConfig();
        /// <summary>
        /// Keyed by zone number and guarded by _zonesLock, because timer callbacks and controller
        /// events can reach it from different threads.
        /// </summary>
        private readonly Dictionary<int, ClimateSyncZoneDevice> _zoneDevices = new Dictionary<int, ClimateSyncZoneDevice>();
        private readonly object _zonesLock = new object();

        private CTimer _pollTimer;
        private CTimer _reconcileTimer;
        private CTimer _pairingGraceTimer;
        private CTimer _scheduleTimer;
        private bool _disposed;
        /// <summary>
        /// Set while a zone write runs on this thread. The controller hands back its own copy of
        /// the write at once; that copy is not the board's report, so OnZoneUpdated leaves the
        /// zone alone and the delayed status read confirms the write or has the zone resend it.
        /// </summary>
        [ThreadStatic]
        private static bool _writingToBoard;
        private bool _pairingGraceElapsed;
        /// <summary>
        /// Remaining retries for the identity and settings requests; both are refilled on every
        /// connect and drop to zero once nothing is missing.
        /// </summary>
        private int _nameRequestsLeft;
        private int _settingsRequestsLeft;
        /// <summary>
        /// Poll period in seconds; ApplyUserAttribute keeps it between 3 and 300.
        /// </summary>
        private int _pollIntervalSeconds = 10;

        private readonly Queue<string> _txQueue = new Queue<string>();
        private readonly object _txLock = new object();
        private CTimer _txTimer;
        private const long TransmitIntervalMs = 400;
        /// <summary>
        /// No line is sent before this time; DateTime.MinValue means no hold has been set yet.
        /// </summary>
        private DateTime _txHoldUntil = DateTime.MinValue;

        /// <summary>
        /// End of the last window handed to the zone schedules; the next tick covers the span from
        /// here to its own time.
        /// </summary>
        private DateTime _lastScheduleTick = DateTime.Now;
        private const long ScheduleTickMs = 20000;

        private const double BannerSettleSeconds = 8.0;
        private const int MaxSettingsRequests = 10;
        private const int MaxNameRequests = 6;
        /// <summary>
        /// After this long without a complete name and limit set, zones pair anyway so they are not
        /// left out indefinitely.
        /// </summary>
        private const long PairingGraceMs = 45000;

        /// <summary>
        /// Host storage hooks; when either is null, saving or loading is silently skipped.
        /// </summary>
        public Func<string, object> LoadSetting { get; set; }
        public Action<string, object> StoreSetting { get; set; }

        private const string RosterSettingKey = "climatesync-roster";
        /// <summary>
        /// The ":min:max" part of each restored zone's saved entry, by zone number; PersistRoster
        /// writes it again until the board reports the zone's limits.
        /// </summary>
        private readonly Dictionary<int, string> _restoredLimits = new Dictionary<int, string>();

        /// <summary>
        /// Wires the controller's output through the paced queue and subscribes to its events. The
        /// schedule clock starts here, so schedules run even before any connection.
        /// </summary>
        public ClimateSyncPlatformProtocol(ISerialTransport transport, byte id)
            : base(transport, id)
        {
            // Every received string is accepted as valid, so ChooseDeconstructMethod receives raw
            // lines and the controller does all parsing.
            ValidateResponse = PassthroughValidator;
            _controller.SendLine = SendDeviceCommand;
            _controller.Log = (message) =>
            {
                if (EnableLogging) Log("[ClimateSync] " + message);
                // Lines that IsRegisterLine accepts go only to the regular log and are kept out of
                // the diagnostic file.
                if (!IsRegisterLine(message))
                    ClimateSyncDiag.Write(_board.Label, ClimateSyncDiag.Brief(message, 200));
            };
            _controller.ZoneUpdated += OnZoneUpdated;
            _controller.IdentityUpdated += OnIdentityUpdated;
            _controller.AlertsChanged += OnAlertsChanged;
            WaitForResponse = false;
            StartScheduleClock();
        }

        private ValidatedRxData PassthroughValidator(string response, CommonCommandGroupType commandGroup)
        {
            return new ValidatedRxData(true, response);
        }

        /// <summary>
        /// Returns true for a received line of the form "RX&lt; " plus digits, one colon and
        /// digits. For example "RX&lt; 40001:215" and "RX&lt; 12:-5" match, while "RX&lt; :5",
        /// "RX&lt; 12:" and "RX&lt; 1:2:3" do not, because the second colon fails the digit check.
        /// </summary>
        private static bool IsRegisterLine(string message)
        {
            if (message == null) return false;
            if (!message.StartsWith("RX< ", StringComparison.Ordinal)) return false;
            string rest = message.Substring("RX< ".Length);
            int colon = rest.IndexOf(':');
            // The colon must have at least one character on each side.
            if (colon <= 0 || colon == rest.Length - 1) return false;
            for (int i = 0; i < rest.Length; i++)
            {
                if (i == colon) continue;
                char ch = rest[i];
                // A minus sign is allowed at any position, not only at the front of a number.
                if (!char.IsDigit(ch) && ch != '-') return false;
            }
            return true;
        }

        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
            if (validatedData == null || string.IsNullOrEmpty(validatedData.Data)) return;
            _controller.OnDataReceived(validatedData.Data);
        }

        /// <summary>
        /// On connect, retry budgets are refilled, anything left in the queue is discarded, and the
        /// identity, status and settings requests are queued behind a fresh settle hold. On
        /// disconnect, polling and sending stop, and queued lines are dropped.
        /// </summary>
        protected override void ConnectionChangedEvent(bool connection)
        {
            base.ConnectionChangedEvent(connection);
            if (EnableLogging) Log("[ClimateSync] Connection " + (connection ? "online" : "offline"));
            _controller.SetConnected(connection);

            if (connection)
            {
                _nameRequestsLeft = MaxNameRequests;
                _settingsRequestsLeft = MaxSettingsRequests;
                // Stopping first clears queued lines and the old hold, so the requests below are
                // the first lines sent on this connection.
                StopTransmitter();
                // The hold is set explicitly because StopTransmitter has just reset it to
                // MinValue.
                _txHoldUntil = DateTime.Now.AddSeconds(BannerSettleSeconds);
                StartTransmitter();
                _controller.RequestIdentity();
                _controller.RequestStatus();
                _controller.RequestSettings();
                StartPolling();
                // The grace period starts over on each connect, so zones must again meet
                // CanPairYet's full checks until it elapses.
                StartPairingGrace();
                ClimateSyncDiag.Write(_board.Label, "connected; asked for identity, status and settings");
            }
            else
            {
                StopPolling();
                StopTransmitter();
            }
        }

        public override void Dispose()
        {
            // Set first so timer callbacks that are already running see it and return without
            // doing any more work.
            _disposed = true;

            // Each timer reference is cleared before it is disposed, so StartTransmitter and
            // ScheduleReconcile never reuse a disposed timer.
            StopPolling();

            var reconcile = _reconcileTimer;
            _reconcileTimer = null;
            if (reconcile != null) reconcile.Dispose();

            var grace = _pairingGraceTimer;
            _pairingGraceTimer = null;
            if (grace != null) grace.Dispose();

            StopTransmitter();

            var schedule = _scheduleTimer;
            _scheduleTimer = null;
            if (schedule != null) schedule.Dispose();

            lock (_zonesLock)
            {
                foreach (var device in _zoneDevices.Values)
                {
                    if (device != null) device.Dispose();
                }
                _zoneDevices.Clear();
            }

            base.Dispose();
        }

        /// <summary>
        /// Handed to the controller as its SendLine. Lines are never written directly; they wait
        /// for TransmitTick.
        /// </summary>
        private void SendDeviceCommand(string line)
        {
            lock (_txLock) { _txQueue.Enqueue(line); }
            StartTransmitter();
        }

        /// <summary>
        /// Does nothing while a transmit timer already exists, so repeated calls from
        /// SendDeviceCommand, on any thread, create only one timer.
        /// </summary>
        private void StartTransmitter()
        {
            lock (_txLock)
            {
                if (_disposed || _txTimer != null) return;

                // A first start with no hold in place still waits the settle period before sending.
                if (_txHoldUntil == DateTime.MinValue) _txHoldUntil = DateTime.Now.AddSeconds(BannerSettleSeconds);
                _txTimer = new CTimer(TransmitTick, null, TransmitIntervalMs, TransmitIntervalMs);
            }
        }

        private void StopTransmitter()
        {
            var timer = _txTimer;
            _txTimer = null;
            if (timer != null) timer.Dispose();
            lock (_txLock) { _txQueue.Clear(); }
            _txHoldUntil = DateTime.MinValue;
        }

        /// <summary>
        /// Sends at most one queued line per 400 ms tick once the hold has passed. For example,
        /// three lines queued at connect go out about 8.0, 8.4 and 8.8 seconds later. The timer
        /// keeps ticking while the queue is empty.
        /// </summary>
        private void TransmitTick(object _)
        {
            if (_disposed) return;
            if (DateTime.Now < _txHoldUntil) return;

            string line;
            lock (_txLock)
            {
                // The dequeue happens under the lock, but the write happens outside it, so new
                // lines can be queued while a send is in progress.
                if (_txQueue.Count == 0) return;
                line = _txQueue.Dequeue();
            }
            ClimateSyncDiag.Write(_board.Label, "TX> " + line);
            WriteDeviceCommand(line);
        }

        private void WriteDeviceCommand(string line)
        {
            // The command name is prefixed with "climatesync-" and the payload ends in CR LF. The
            // group, priority and standard-command values are passed as numeric casts.
            var command = new CommandSet("climatesync-" + line, line + "\r\n", (CommonCommandGroupType)19, null, true,
                                         (CommandPriority)3, (StandardCommandsEnum)0);
            SendCommand(command);
        }

        /// <summary>
        /// Always replaces any existing poll timer, so calling it again after an interval change
        /// takes effect at once.
        /// </summary>
        private void StartPolling()
        {
            StopPolling();
            if (_disposed) return;

            // The multiplication is done in long. For example, 10 seconds gives a 10000 ms period
            // for both the first delay and the repeat.
            long intervalMs = _pollIntervalSeconds * 1000L;
            _pollTimer = new CTimer(PollTick, null, intervalMs, intervalMs);
        }

        private void StopPolling()
        {
            var timer = _pollTimer;
            _pollTimer = null;
            if (timer != null) timer.Dispose();
        }

        /// <summary>
        /// Each poll requests status, retries identity or settings while something is missing, and
        /// gives any in-use but still unpaired zone another chance to pair.
        /// </summary>
        private void PollTick(object _)
        {
            if (_disposed) return;
            _controller.RequestStatus();
            RequestMissingZoneNames();
            RequestMissingZoneLimits();
            PairAnyUnpairedZones();
        }

        /// <summary>
        /// Replays the latest snapshot of each unpaired zone through OnZoneUpdated, which applies
        /// the pairing rules; zones with no snapshot or not in use are skipped.
        /// </summary>
        private void PairAnyUnpairedZones()
        {
            for (int zone = 1; zone <= ZoneCount; zone++)
            {
                bool paired;
                lock (_zonesLock) { paired = _zoneDevices.ContainsKey(zone); }
                if (paired) continue;

                var status = _controller.GetZoneSnapshot(zone);
                if (status == null) continue;

                if (status.InUse == true) OnZoneUpdated(status);
            }
        }

        /// <summary>
        /// Requests the settings table again while any in-use zone lacks either setpoint limit,
        /// using up one of the ten tries per poll. When nothing is missing, the budget is zeroed
        /// and the roster is saved once, so the now-complete limits are stored.
        /// </summary>
        private void RequestMissingZoneLimits()
        {
            if (_settingsRequestsLeft <= 0) return;

            bool missing = false;
            for (int zone = 1; zone <= ZoneCount; zone++)
            {
                var status = _controller.GetZoneSnapshot(zone);
                if (status == null) continue;
                if (status.InUse != true) continue;
                if (!status.SetpointMinC.HasValue || !status.SetpointMaxC.HasValue) { missing = true; break; }
            }

            if (!missing)
            {
                if (_settingsRequestsLeft > 0) { _settingsRequestsLeft = 0; PersistRoster(); }
                return;
            }

            _settingsRequestsLeft--;
            if (EnableLogging) Log("[ClimateSync] Asking for the settings table");
            ClimateSyncDiag.Write(_board.Label, "settings table still incomplete; asking again (" + _settingsRequestsLeft + " tries left)");
            _controller.RequestSettings();
        }

        /// <summary>
        /// Same pattern for zone names: up to six identity requests, one per poll, while any in-use
        /// zone has an empty name.
        /// </summary>
        private void RequestMissingZoneNames()
        {
            if (_nameRequestsLeft <= 0) return;

            bool missing = false;
            for (int zone = 1; zone <= ZoneCount; zone++)
            {
                var status = _controller.GetZoneSnapshot(zone);
                if (status == null) continue;
                if (status.InUse != true) continue;
                if (string.IsNullOrEmpty(status.Name)) { missing = true; break; }
            }

            if (!missing) { _nameRequestsLeft = 0; return; }

            _nameRequestsLeft--;
            if (EnableLogging) Log("[ClimateSync] Zone names still missing; asking again");
            _controller.RequestIdentity();
        }

        /// <summary>
        /// Debounces follow-up status checks: an existing timer is pushed back to 1500 ms. For
        /// example, three setpoint presses 0.5 s apart cause one status request about 1.5 s after
        /// the last press.
        /// </summary>
        private void ScheduleReconcile()
        {
            if (_disposed) return;
            var timer = _reconcileTimer;
            if (timer != null)
            {
                timer.Reset(ReconcileDelayMs);
                return;
            }
            _reconcileTimer = new CTimer(ReconcileTick, null, ReconcileDelayMs);
        }

        private void ReconcileTick(object _)
        {
            if (_disposed) return;
            _controller.RequestStatus();
        }

        /// <summary>
        /// Creates a zone device the first time an in-use zone passes CanPairYet, then updates the
        /// device from every status after that. Registration with the gateway happens outside the
        /// lock. A change in the device's display name updates the gateway entry and saves the
        /// roster again.
        /// </summary>
        private void OnZoneUpdated(ZoneStatus status)
        {
            if (_disposed || status == null || _writingToBoard) return;

            int zone = status.ZoneNumber;
            bool online = _controller.ZoneIsOnline(zone);
            bool pairedNow = false;
            string existingName = null;

            ClimateSyncZoneDevice device;
            lock (_zonesLock)
            {
                // Zones that are already paired are updated even if the board now reports them as
                // not in use.
                _zoneDevices.TryGetValue(zone, out device);

                if (device == null)
                {
                    if (status.InUse != true) return;
                    if (!CanPairYet(status)) return;

                    // Limits not yet reported by the zone fall back to the controller-wide range;
                    // before the grace period ends, CanPairYet only lets through zones whose
                    // limits are known.
                    device = new ClimateSyncZoneDevice(zone, status.Name, _board, this,
                                                       status.SetpointMinC ?? _controller.SetpointMinC,
                                                       status.SetpointMaxC ?? _controller.SetpointMaxC)
                    {
                        EnableLogging = EnableLogging,
                        CustomLogger = CustomLogger
                    };
                    _zoneDevices.Add(zone, device);
                    pairedNow = true;
                    ClimateSyncDiag.Write(_board.Label, "pairing zone " + zone + " '" + (status.Name ?? string.Empty) + "' range "
                                          + (status.SetpointMinC.HasValue ? status.SetpointMinC.Value.ToString() : "?") + "-"
                                          + (status.SetpointMaxC.HasValue ? status.SetpointMaxC.Value.ToString() : "?")
                                          + (_pairingGraceElapsed ? " (GRACE EXPIRED - range may be a guess)" : " (limits known)"));
                }
                else
                {
                    // Captured before UpdateFromStatus so a rename can be detected by comparing
                    // the names afterwards.
                    existingName = device.PairedDisplayName;
                }
            }

            if (pairedNow)
            {
                AddPairedDevice(device.PairedDeviceInformation, device);
                if (EnableLogging) Log("[ClimateSync] Paired " + device.PairedDisplayName + " as " + device.PairedId);
            }

            device.UpdateFromStatus(status, online);

            if (!pairedNow && existingName != device.PairedDisplayName) UpdatePairedDevice(device.PairedId, device.PairedDeviceInformation);

            if (pairedNow || existingName != device.PairedDisplayName) PersistRoster();
        }

        /// <summary>
        /// A change in the detected rotary address or slave id can change the board label, which is
        /// part of every zone's catalogue and of the saved roster, so both are refreshed.
        /// </summary>
        private void OnIdentityUpdated(ControllerIdentity identity)
        {
            if (identity == null) return;

            if (identity.SwaAddress.HasValue)
            {
                if (_board.ApplyDetectedSwa(identity.SwaAddress.Value))
                {
                    if (EnableLogging) Log("[ClimateSync] Board rotary address " + identity.SwaAddress.Value + "; this is " + _board.Label);
                    foreach (var device in SnapshotZones())
                        device.RefreshCatalogues();
                    PersistRoster();
                }
            }

            if (_board.ApplyDetectedSlaveId(identity.ModbusSlaveId))
            {
                if (EnableLogging) Log("[ClimateSync] Board reports address " + identity.ModbusSlaveId + "; using label '" + _board.Label + "'");
                foreach (var device in SnapshotZones())
                    device.RefreshCatalogues();
                PersistRoster();
            }

            if (!EnableLogging) return;
            Log(string.Format("[ClimateSync] Device: {0} MAC {1} Fw {2}",
                              identity.DeviceName ?? "?", identity.Mac ?? "?", identity.FirmwareVersion ?? "?"));
        }

        private void OnAlertsChanged(string summary)
        {
            if (!EnableLogging) return;
            Log(string.IsNullOrEmpty(summary) ? "[ClimateSync] Zone alerts cleared" : "[ClimateSync] Zone alerts: " + summary);
        }

        /// <summary>
        /// Each user command is passed to the controller and then followed by a delayed status
        /// read, so the zone shows what the board actually applied.
        /// </summary>
        public void SetZoneSetpoint(int zone, double celsius)
        {
            WriteToBoard(() => _controller.SetZoneSetpoint(zone, celsius));
            ScheduleReconcile();
        }

        public void SetZoneMode(int zone, HvacMode mode)
        {
            WriteToBoard(() => _controller.SetZoneMode(zone, mode));
            ScheduleReconcile();
        }

        public void SetZoneFanSpeed(int zone, FanSpeed fan)
        {
            WriteToBoard(() => _controller.SetZoneFanSpeed(zone, fan));
            ScheduleReconcile();
        }

        /// <summary>
        /// Runs a zone write with _writingToBoard set on this thread.
        /// </summary>
        private static void WriteToBoard(Action write)
        {
            _writingToBoard = true;
            try
            {
                write();
            }
            finally
            {
                _writingToBoard = false;
            }
        }

        public void RequestRefresh()
        {
            _controller.RequestStatus();
        }

        /// <summary>
        /// Stores a zone's schedule text under its own key; null is stored as an empty string, and
        /// storage errors are logged, not thrown.
        /// </summary>
        public void SaveZoneSchedule(int zone, string data)
        {
            var store = StoreSetting;
            if (store == null) return;
            try
            {
                store(ScheduleSettingKey(zone), data ?? string.Empty);
            }
            catch (Exception ex)
            {
                if (EnableLogging) Log("[ClimateSync] Could not save zone " + zone + "'s schedule: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when no loader is set, when the stored value is not a string, or when
        /// reading fails.
        /// </summary>
        public string LoadZoneSchedule(int zone)
        {
            var load = LoadSetting;
            if (load == null) return null;
            try
            {
                return load(ScheduleSettingKey(zone)) as string;
            }
            catch (Exception ex)
            {
                if (EnableLogging) Log("[ClimateSync] Could not read zone " + zone + "'s schedule: " + ex.Message);
                return null;
            }
        }

        private static string ScheduleSettingKey(int zone)
        {
            // Invariant culture keeps the key stable; zone 3 gives "climatesync-schedule-3".
            return "climatesync-schedule-" + zone.ToString(CultureInfo.InvariantCulture);
        }

        private void StartScheduleClock()
        {
            if (_disposed) return;
            _lastScheduleTick = DateTime.Now;
            _scheduleTimer = new CTimer(ScheduleTick, null, ScheduleTickMs, ScheduleTickMs);
        }

        /// <summary>
        /// Hands each zone the span between the previous tick and now. If the clock has gone
        /// backwards, the tick is skipped, but the stored time still moves to the new now, so the
        /// next span starts from there. An exception in one zone's schedule does not stop the
        /// others.
        /// </summary>
        private void ScheduleTick(object _)
        {
            if (_disposed) return;
            var now = DateTime.Now;
            var last = _lastScheduleTick;
            _lastScheduleTick = now;
            if (now <= last) return; // clock went back; wait it out

            foreach (var device in SnapshotZones())
            {
                try
                {
                    device.RunSchedule(last, now);
                }
                catch (Exception ex)
                {
                    if (EnableLogging) Log("[ClimateSync] Schedule failed for zone " + device.ZoneNumber + ": " + ex.Message);
                }
            }
        }

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            base.SetUserAttribute(attributeId, attributeValue);
            ApplyUserAttribute(attributeId, attributeValue);
        }


        /// <summary>
        /// Handles the board label, the per-mode names and the poll interval; other attribute ids
        /// fall through with no effect here. The number is parsed up front with invariant culture
        /// for the interval case.
        /// </summary>
        public void ApplyUserAttribute(string attributeId, string attributeValue)
        {
            double number;
            bool hasNumber = double.TryParse(attributeValue,
                                             NumberStyles.Float,
                                             CultureInfo.InvariantCulture,
                                             out number);
            if (attributeId == ClimateSyncZoneAttributes.BoardLabelId)
            {
                string before = _board.Label;
                _board.SetInstallerLabel(attributeValue);
                // Catalogues are refreshed only when the label actually changed, because
                // SetInstallerLabel may leave it as it was.
                if (before != _board.Label)
                {
                    foreach (var device in SnapshotZones())
                        device.RefreshCatalogues();
                    if (EnableLogging) Log("[ClimateSync] Board label is now '" + _board.Label + "'");
                }
                return;
            }

            foreach (HvacMode mode in ClimateSyncZoneConfig.ConfigurableModes)
            {
                if (attributeId == ClimateSyncZoneAttributes.BoardModeNameId(mode))
                {
                    _board.SetModeName(mode, attributeValue);
                    foreach (var device in SnapshotZones())
                        device.RefreshCatalogues();
                    return;
                }
            }

            if (attributeId == ClimateSyncPlatform.PollIntervalAttributeId && hasNumber)
            {
                // The cast truncates and the value is then clamped. For example "12.9" gives 12,
                // "1" gives 3 and "900" gives 300. An unchanged value leaves the timer alone.
                int seconds = (int)number;
                if (seconds < 3) seconds = 3;
                if (seconds > 300) seconds = 300;
                if (seconds != _pollIntervalSeconds)
                {
                    _pollIntervalSeconds = seconds;
                    // A new interval while disconnected is simply stored and takes effect at the
                    // next connect's StartPolling.
                    if (_controller.IsConnected) StartPolling();
                }
                return;
            }
        }

        /// <summary>
        /// Sets the controller-wide range first and then passes the controller's resulting limits
        /// to each zone, not the raw arguments.
        /// </summary>
        private void UpdateSetpointRange(double minC, double maxC)
        {
            _controller.SetSetpointRange(minC, maxC);
            foreach (var device in SnapshotZones())
                device.UpdateSetpointRange(_controller.SetpointMinC, _controller.SetpointMaxC);
        }

        /// <summary>
        /// Before the grace period ends, pairing needs a settled board label, a zone name and both
        /// setpoint limits; once it ends, any status is accepted.
        /// </summary>
        private bool CanPairYet(ZoneStatus status)
        {
            if (_pairingGraceElapsed) return true;
            if (!_board.LabelSettled) return false;
            if (string.IsNullOrEmpty(status.Name)) return false;
            if (!status.SetpointMinC.HasValue || !status.SetpointMaxC.HasValue) return false;
            return true;
        }

        /// <summary>
        /// Restarts the 45 s one-shot timer, discarding any countdown left from an earlier
        /// connection.
        /// </summary>
        private void StartPairingGrace()
        {
            _pairingGraceElapsed = false;
            var timer = _pairingGraceTimer;
            _pairingGraceTimer = null;
            if (timer != null) timer.Dispose();
            if (_disposed) return;
            _pairingGraceTimer = new CTimer(_ => OnPairingGraceElapsed(), PairingGraceMs);
        }

        /// <summary>
        /// Once the grace period ends, every in-use zone that is still unpaired is offered to
        /// OnZoneUpdated again, where CanPairYet now lets it through.
        /// </summary>
        private void OnPairingGraceElapsed()
        {
            if (_disposed) return;
            _pairingGraceElapsed = true;
            for (int zone = 1; zone <= ZoneCount; zone++)
            {
                bool paired;
                lock (_zonesLock) { paired = _zoneDevices.ContainsKey(zone); }
                if (paired) continue;

                var status = _controller.GetZoneSnapshot(zone);
                if (status == null) continue;
                if (status.InUse == true) OnZoneUpdated(status);
            }
        }

        /// <summary>
        /// Rebuilds paired zones from the saved roster, which has the form
        /// "Label|1:16:30=Lounge;2:18:28=Hall". An entry without both limits, such as "3=Study", is
        /// skipped and left for the board to report. Zones that are already paired are not
        /// duplicated, and a failure on one entry does not stop the rest.
        /// </summary>
        public void RestorePairedZones()
        {
            var load = LoadSetting;
            if (load == null) return;

            string roster;
            try
            {
                roster = load(RosterSettingKey) as string;
            }
            catch (Exception ex)
            {
                if (EnableLogging) Log("[ClimateSync] Could not read the saved zone list: " + ex.Message);
                return;
            }

            if (string.IsNullOrEmpty(roster)) return;

            // The split count of 2 keeps everything after the first pipe together. A roster with
            // no pipe is read entirely as zone entries, and no label is pinned.
            string[] pipeParts = roster.Split(new[] { '|' }, 2);
            if (pipeParts.Length == 2) _board.PinLabel(pipeParts[0]);
            string[] parts = (pipeParts.Length == 2 ? pipeParts[1] : pipeParts[0]).Split(';');
            foreach (string entry in parts)
            {
                if (entry.Length == 0) continue;
                int equals = entry.IndexOf('=');
                // An entry with no '=' or with '=' first has no zone number and is ignored.
                if (equals <= 0) continue;
                string[] head = entry.Substring(0, equals).Split(':');
                string restoredName = entry.Substring(equals + 1);
                int zone;
                if (!int.TryParse(head[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out zone)) continue;
                if (zone < 1 || zone > ZoneCount) continue;

                double restoredMin, restoredMax;
                if (head.Length < 3
                    || !double.TryParse(head[1], NumberStyles.Float, CultureInfo.InvariantCulture, out restoredMin)
                    || !double.TryParse(head[2], NumberStyles.Float, CultureInfo.InvariantCulture, out restoredMax))
                {
                    if (EnableLogging) Log("[ClimateSync] Zone " + zone + " has no saved setpoint range; waiting for the board rather than guessing one");
                    continue;
                }

                try
                {
                    ClimateSyncZoneDevice restored;
                    lock (_zonesLock)
                    {
                        if (_zoneDevices.ContainsKey(zone)) continue;
                        restored = new ClimateSyncZoneDevice(zone,
                                                             restoredName,
                                                             _board,
                                                             this,
                                                             restoredMin, restoredMax)
                        {
                            EnableLogging = EnableLogging,
                            CustomLogger = CustomLogger
                        };
                        _zoneDevices.Add(zone, restored);
                        _restoredLimits[zone] = ":" + head[1] + ":" + head[2];
                    }
                    AddPairedDevice(restored.PairedDeviceInformation, restored);
                    ClimateSyncDiag.Write(_board.Label, "restored zone " + zone + " '" + restoredName + "' range " + restored.SetpointRangeLabel
                                          + (restored.UsesSetpointList ? " -> temperature list" : " -> dial"));
                    if (EnableLogging) Log("[ClimateSync] Restored " + restored.PairedDisplayName + " as " + restored.PairedId);
                }
                catch (Exception ex)
                {
                    if (EnableLogging) Log("[ClimateSync] Could not restore zone " + zone + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the label, a pipe, then semicolon-separated entries. Limits are cast to int,
        /// which truncates, so 16.5 is saved as 16. A restored zone keeps its saved limits until
        /// the board reports them. A zone whose limits are unknown is written without the
        /// ":min:max" part, and RestorePairedZones skips such entries.
        /// </summary>
        private void PersistRoster()
        {
            var store = StoreSetting;
            if (store == null) return;

            var builder = new StringBuilder();
            builder.Append(_board.Label).Append('|');
            bool first = true;
            foreach (var device in SnapshotZones())
            {
                if (!first) builder.Append(';');
                first = false;
                var status = _controller.GetZoneSnapshot(device.ZoneNumber);
                builder.Append(device.ZoneNumber.ToString(CultureInfo.InvariantCulture));
                string restoredLimits;
                if (status != null && status.SetpointMinC.HasValue && status.SetpointMaxC.HasValue)
                {
                    builder.Append(':').Append(((int)status.SetpointMinC.Value).ToString(CultureInfo.InvariantCulture))
                           .Append(':').Append(((int)status.SetpointMaxC.Value).ToString(CultureInfo.InvariantCulture));
                }
                else if (_restoredLimits.TryGetValue(device.ZoneNumber, out restoredLimits))
                {
                    builder.Append(restoredLimits);
                }
                // Semicolons and pipes in names become spaces so they cannot split the entry or
                // the label section on restore.
                builder.Append('=').Append((device.ZoneName ?? string.Empty).Replace(';', ' ').Replace('|', ' '));
            }

            try
            {
                store(RosterSettingKey, builder.ToString());
            }
            catch (Exception ex)
            {
                if (EnableLogging) Log("[ClimateSync] Could not save the zone list: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can call into devices without holding
        /// _zonesLock.
        /// </summary>
        private List<ClimateSyncZoneDevice> SnapshotZones()
        {
            lock (_zonesLock)
            {
                return new List<ClimateSyncZoneDevice>(_zoneDevices.Values);
            }
        }
    }
}
