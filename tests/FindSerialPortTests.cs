/*
 * Checks how FindSerialPort chooses a port from the names set in PELNONOR_PORTS. Search only
 * reports whether any name qualified, and the chosen port arrives later through
 * FindSerialPortComplete, which these tests poll for. In the first test a unit answers only on
 * COM32, and the finder's own packet handler is pumped so that unit's reply gets back.
 */
using System;
using System.Reflection;
using PelnoNor.Stubs;
using Xunit;

namespace PelnoNor.Tests
{
    /// <summary>
    /// FindSerialPort over the setupapi stand-in, which lists the friendly names in PELNONOR_PORTS.
    /// Mono opens COM names in the working directory and never lists them as present, so no
    /// message loop runs here: the handler's USB check would close them.
    /// </summary>
    public class FindSerialPortTests : IDisposable
    {
        private readonly FindSerialPort _finder = Line.InOrder(() => new FindSerialPort());
        private string _found;

        public FindSerialPortTests()
        {
            // _found stays null until the event fires, so null means no report yet, while an empty
            // string is a finished search that found no port.
            _finder.FindSerialPortComplete += port => _found = port;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PELNONOR_PORTS", null);
        }

        [Fact]
        public void SearchSkipsAPortThatWillNotOpenAndReportsTheOneThatAnswers()
        {
            Environment.SetEnvironmentVariable("PELNONOR_PORTS",
                "Communications Port (COM1);USB Serial Port (COM31);USB Serial Port (COM32)");
            // Reads the private mpktHandler field; if that field is renamed, GetField returns null
            // and this line fails at run time.
            PacketHandler handler = (PacketHandler)typeof(FindSerialPort)
                .GetField("mpktHandler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_finder);
            using (UsbSerialAdapter adapter = new UsbSerialAdapter("COM32"))
            using (Rtu unit = new Rtu(adapter))
            using (new ReceivePump(handler))
            {
                Assert.True(_finder.Search());
                Assert.True(Line.Until(() => _found != null, messageLoop: false));
                Assert.Equal("COM32", _found);
                Assert.Equal("COM32", _finder.GetLastAttemptedPort());
                // COM1 is not a candidate and COM31 never opens, so the unit on COM32 sees exactly
                // one request, with command 0x0000.
                Assert.Equal(0x0000, Assert.Single(unit.Requests).Command);
                Assert.False(handler.IsSerialPortOpen());
            }
        }

        [Fact]
        public void SearchWithNoMatchingPortReturnsFalse()
        {
            Environment.SetEnvironmentVariable("PELNONOR_PORTS", "Communications Port (COM1);Bluetooth Link (COM4)");
            // Neither a Communications Port nor a Bluetooth Link name qualifies, so Search returns
            // false.
            Assert.False(_finder.Search());
            Environment.SetEnvironmentVariable("PELNONOR_PORTS", null);
            Assert.False(_finder.Search());
            Assert.Equal(string.Empty, _finder.GetLastAttemptedPort());
        }

        [Fact]
        public void SearchWhereNoPortOpensReportsAnEmptyName()
        {
            Environment.SetEnvironmentVariable("PELNONOR_PORTS", "USB Serial Port (COM33);USB Serial Port (COM34)");
            Assert.True(_finder.Search());
            Assert.True(Line.Until(() => _found != null, messageLoop: false));
            Assert.Equal("", _found);
            // Both names were tried in list order, so the second one is the last attempted.
            Assert.Equal("COM34", _finder.GetLastAttemptedPort());
        }
    }
}
