using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using PelnoNor.Stubs;

namespace PelnoNor.Tests
{
    /// <summary>
    /// A PacketHandler joined to the RTU stand-in through the USB adapter stand-in, as the host
    /// program joins it to a unit. Made inside the test method: the handler's timer ticks only on
    /// the thread that made it, while Until pumps its messages.
    /// </summary>
    public sealed class Line : IDisposable
    {
        public readonly UsbSerialAdapter Adapter;
        public readonly Rtu Unit;
        public readonly PacketHandler Handler;
        private readonly ReceivePump _pump;

        public Line()
        {
            Adapter = UsbSerialAdapter.AtFreeTtyUsb();
            Unit = new Rtu(Adapter);
            Handler = NewHandler();
            _pump = new ReceivePump(Handler);
            if (!Handler.OpenSerialPort(Adapter.LinkPath))
                throw new InvalidOperationException("could not open " + Adapter.LinkPath);
        }

        /// <summary>
        /// A handler whose events run one at a time, in order, as on a program's UI thread; made
        /// outside the test runner's context, which would otherwise wait on its operation.
        /// </summary>
        public static PacketHandler NewHandler()
        {
            return InOrder(() => new PacketHandler());
        }

        public static T InOrder<T>(Func<T> make)
        {
            SynchronizationContext saved = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new OrderedContext());
            try { return make(); }
            finally { SynchronizationContext.SetSynchronizationContext(saved); }
        }

        /// <summary>Runs what is posted to it on one thread of its own, in the order posted.</summary>
        private sealed class OrderedContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();

            public OrderedContext()
            {
                Thread thread = new Thread(() => { foreach (Action run in _posted.GetConsumingEnumerable()) run(); });
                thread.IsBackground = true;
                thread.Start();
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                _posted.Add(() => callback(state));
            }
        }

        /// <summary>
        /// Waits, running the message loop unless told not to, until the condition holds; false
        /// after the time is up.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000, bool messageLoop = true)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                if (messageLoop)
                    Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        public void Dispose()
        {
            Handler.CloseSerialPort();
            _pump.Dispose();
            Unit.Dispose();
            Adapter.Dispose();
        }
    }

    /// <summary>The events a test subscribed to, by name, taken in the order they came.</summary>
    public sealed class Events
    {
        private readonly List<KeyValuePair<string, object[]>> _seen = new List<KeyValuePair<string, object[]>>();
        private readonly Dictionary<string, int> _taken = new Dictionary<string, int>();

        public void Add(string name, params object[] args)
        {
            lock (_seen) _seen.Add(new KeyValuePair<string, object[]>(name, args));
        }

        /// <summary>The next event of that name not yet taken, waiting for it with the message loop.</summary>
        public object[] Next(string name)
        {
            int taken = _taken.ContainsKey(name) ? _taken[name] : 0;
            List<object[]> found = null;
            Func<bool> arrived = () =>
            {
                lock (_seen) found = _seen.Where(e => e.Key == name).Select(e => e.Value).ToList();
                return found.Count > taken;
            };
            if (!Line.Until(arrived))
                throw new TimeoutException("no event " + name);
            _taken[name] = taken + 1;
            return found[taken];
        }
    }

    public static class Escalations
    {
        /// <summary>An escalation step set through its range-checking setters.</summary>
        public static Escalation Step(ushort delay, byte user, byte action, byte output)
        {
            Escalation e = new Escalation();
            e.timeDelayS = delay;
            e.userId = user;
            e.RTUAction = action;
            e.RTUDigitalOutputId = output;
            return e;
        }
    }
}
