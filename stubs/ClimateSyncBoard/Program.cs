/*
 * Stand-in for a ClimateSync board (not the real board): starts the board on 127.0.0.1, prints
 * each line it receives, and reads sensor changes from standard input.
 *
 *   dotnet run --project stubs/ClimateSyncBoard -- [--port N] [--zones Lounge,Hall,Study] [--slave N] [--swa N]
 */
using System;
using System.Globalization;
using System.Threading;

namespace ClimateSync.BoardStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 10102, slave = 1, swa = 0;
            string zones = "Lounge,Hall,Study";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--zones": zones = args[i + 1]; break;
                    case "--slave": slave = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--swa": swa = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    default:
                        Console.Error.WriteLine("usage: [--port N] [--zones A,B,C] [--slave N] [--swa N]");
                        return 2;
                }
            }

            var board = new Board(zones.Split(','), slave, swa);
            board.LineReceived += Console.WriteLine;
            port = board.Start(port);
            Console.WriteLine("ClimateSync board stand-in listening on 127.0.0.1:" + port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0 && !board.ApplySensorLine(line))
                    Console.WriteLine("? <zone> room|floor|error|name|inuse <value>");
            }
            // With no console left, keep serving until stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
