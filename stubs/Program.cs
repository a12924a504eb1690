// Runs the RTU stand-in (Rtu.cs) as its own process, on a USB serial adapter stand-in linked at
// the path given first, and runs the program given after the path against the unit, ending with
// it.
using System;
using System.Diagnostics;
using System.Linq;

namespace PelnoNor.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PelnoNor.Stubs.exe PORT-LINK PROGRAM [ARGS...]");
                return 2;
            }
            using (UsbSerialAdapter adapter = new UsbSerialAdapter(args[0]))
            using (Rtu rtu = new Rtu(adapter))
            {
                rtu.Name = "Pump station 4";
                rtu.Clock = DateTime.Now;
                rtu.RunHoursTenths = 12345;
                Console.WriteLine("RTU stand-in ready on {0}", adapter.LinkPath);
                ProcessStartInfo start = new ProcessStartInfo(args[1],
                    string.Join(" ", args.Skip(2).Select(a => "\"" + a + "\"")));
                start.UseShellExecute = false;
                using (Process program = Process.Start(start))
                {
                    program.WaitForExit();
                    return program.ExitCode;
                }
            }
        }
    }
}
