// Console start of the instrument stand-in (see Instrument.cs).
using System;
using System.Threading;
using Common.Driver;

namespace Instrument
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 11)
            {
                Console.Error.WriteLine("Usage: Instrument.exe PORT PROTOCOL TYPE SUBTYPE KIND FW_HIGH FW_LOW NAME SERIAL CATNR VERSION");
                Console.Error.WriteLine("  e.g. Instrument.exe COM3 \"LORVENEX I\" wavescandual 0 2 1 4 \"wave-scan dual\" 1234567 4850 300");
                return 2;
            }
            byte type;
            if (!byte.TryParse(args[2], out type))
                type = (byte)typeof(INSTRTYPE).GetField(args[2]).GetValue(null);
            using (Instrument instrument = new Instrument(args[0], args[1], type, byte.Parse(args[3]), byte.Parse(args[4]),
                byte.Parse(args[5]), byte.Parse(args[6]), args[7], args[8], args[9], uint.Parse(args[10])))
            {
                instrument.Logged += Console.WriteLine;
                Console.WriteLine("Instrument " + args[7] + " on " + args[0] + " (" + args[1] + "); Ctrl+C ends it.");
                ManualResetEvent end = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; end.Set(); };
                end.WaitOne();
            }
            return 0;
        }
    }
}
