// Stand-in for the receive event that Mono's SerialPort never raises: a background thread that,
// while a PacketHandler's port is open and holds unread bytes, raises DataReceived on it as .NET
// Framework does on Windows. The example and the tests attach it; the library has no Mono code.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace PelnoNor.Stubs
{
    public class ReceivePump : IDisposable
    {
        private static readonly FieldInfo PortField =
            typeof(PacketHandler).GetField("mComPort", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo OnDataReceived =
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        private static readonly ConstructorInfo NewEventArgs =
            typeof(SerialDataReceivedEventArgs).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(SerialData) }, null);

        private readonly PacketHandler _handler;
        private volatile bool _running = true;
        private readonly Thread _thread;

        public ReceivePump(PacketHandler handler)
        {
            _handler = handler;
            _thread = new Thread(Run) { IsBackground = true, Name = "ReceivePump" };
            _thread.Start();
        }

        private void Run()
        {
            object args = NewEventArgs.Invoke(new object[] { SerialData.Chars });
            while (_running)
            {
                try
                {
                    SerialPort port = PortField.GetValue(_handler) as SerialPort;
                    if (port != null && port.IsOpen && port.BytesToRead > 0)
                    {
                        OnDataReceived.Invoke(port, new[] { args });
                        continue;
                    }
                }
                catch (Exception)
                {
                    // The port was closed under us; look again on the next round.
                }
                Thread.Sleep(2);
            }
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
        }
    }
}
