using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using PelnoNor;
using PelnoNor.Stubs;

namespace PelnoNor.Example
{
    /// <summary>
    /// Does the host program's part: opens the unit's port named on the command line, sends a few
    /// commands, prints each reply as it arrives and closes the port.
    /// </summary>
    public static class Program
    {
        private static int _replies;

        private static void Print(string format, params object[] args)
        {
            Console.WriteLine(format, args);
            Interlocked.Increment(ref _replies);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PelnoNor.Example.exe PORT");
                return 2;
            }

            PacketHandler handler = new PacketHandler();
            // Mono never raises SerialPort.DataReceived by itself: the pump stands in for it.
            using (new ReceivePump(handler))
            {
                handler.PacketHelloReply += () => Print("Hello: the unit answered");
                handler.PacketFixedSystemReply += (firmware, hardware, serial, peripheral, application, name) =>
                    Print("Fixed system: firmware {0}, hardware {1}, serial {2}, peripheral {3}, application {4}, name \"{5}\"",
                        firmware, hardware, serial, EnumUtils.stringValueOf(peripheral), EnumUtils.stringValueOf(application), name);
                handler.PacketSetRTUNameReply += () => Print("Name set");
                handler.PacketGetRuntimeHoursReply += runTime => Print("Run hours: {0:0.0}", runTime.TotalHours);
                handler.PacketReplyFailure += message => Print("Failure: {0}", message);

                if (!handler.OpenSerialPort(args[0]))
                {
                    Console.Error.WriteLine("Cannot open {0}", args[0]);
                    return 1;
                }
                Console.WriteLine("Opened {0}", args[0]);

                handler.SendHello();
                handler.SendGetFixedSystem();
                handler.SendSetRTUName("Example RTU");
                handler.SendGetFixedSystem();
                handler.SendGetRuntimeHours();

                // The handler's timer, which times out unanswered commands, runs on this thread's
                // message loop.
                Stopwatch watch = Stopwatch.StartNew();
                while (_replies < 5 && watch.ElapsedMilliseconds < 15000)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }

                handler.CloseSerialPort();
                Console.WriteLine("Closed {0}", args[0]);
            }
            return _replies == 5 ? 0 : 1;
        }
    }
}
