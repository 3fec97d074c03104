/*
 * The zone device's protocol. The zone never talks to the board itself, so the protocol's only
 * work is to pass each user attribute the host sets on the zone to the device's callbacks.
 */
using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// Hands the host's user attribute changes to the zone device.
    /// </summary>
    public class ClimateSyncZoneProtocol : ADriverProtocol
    {
        public ClimateSyncZoneProtocol(ISerialTransport transport, byte id)
            : base(transport, id)
        {
        }

        /// <summary>Called with the id and value of each text attribute the host sets.</summary>
        public Action<string, string> TextAttributeChanged { get; set; }

        /// <summary>Called with the id and value of each tick box the host sets.</summary>
        public Action<string, bool> BooleanAttributeChanged { get; set; }

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            base.SetUserAttribute(attributeId, attributeValue);
            var handler = TextAttributeChanged;
            if (handler != null) handler(attributeId, attributeValue);
        }

        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {
            base.SetUserAttribute(attributeId, attributeValue);
            var handler = BooleanAttributeChanged;
            if (handler != null) handler(attributeId, attributeValue);
        }
    }
}
