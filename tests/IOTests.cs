/*
 * Exercises PacketHandler request and reply pairs against the Rtu held by a Line: I/O
 * configuration, digital and analogue points, pulse counters and the data log. Each test
 * subscribes to reply events and records their arguments in Events under a key. It then sends
 * every request and checks the replies for each key in the order the requests were sent. Values
 * placed directly in line.Unit set what the unit reports. Point ranges include both ends. A failed
 * read still raises its event, with zeroed or empty values.
 */
using System;
using System.Collections.Generic;
using PelnoNor.Stubs;
using Xunit;
using Mode = PelnoNor.PacketHandler.eAnalogMode;

namespace PelnoNor.Tests
{
    public class IOTests
    {
        /// <summary>
        /// Result byte of a successful reply; failures are checked only as differing from this, or
        /// as 1 in the last test.
        /// </summary>
        private static readonly byte OK = 0;

        [Fact]
        public void IOConfigurationReadsTheCountsAndAFailedWriteReportsIt()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketReadIOConfigReply += (di, dout, ai, ao, dv, av, exp) => ev.Add("read", di, dout, ai, ao, dv, av, exp);
                h.PacketWriteIOConfigReply += flags => ev.Add("write", flags);

                // The first write sets three analogue inputs and one output, which the read then
                // reports; the second write, asking for five, is refused.
                h.SendWriteIOConfig(3, 1);
                h.SendReadIOConfig();
                h.SendWriteIOConfig(5, 1);
                Assert.Equal(new object[] { OK }, ev.Next("write"));
                Assert.Equal(new object[] { (byte)8, (byte)8, (byte)3, (byte)1, (ushort)16, (ushort)8, (byte)0 }, ev.Next("read"));
                Assert.NotEqual(OK, (byte)ev.Next("write")[0]);
                // The refused write leaves the analogue input count, PointCounts[2], at the 3 set
                // by the first write.
                Assert.Equal(3, line.Unit.PointCounts[2]);
            }
        }

        [Fact]
        public void DigitalInputsReadValuesAndKeepTheirSettings()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketReadDIValuesReply += (e, start, values) => ev.Add("values", e, start, values);
                h.PacketWriteDIPropsReply += (e, p) => ev.Add("written", e, p);
                h.PacketWriteDINameReply += (e, p) => ev.Add("written", e, p);
                h.PacketWriteDILoggingConfigReply += (e, p) => ev.Add("written", e, p);
                h.PacketReadDIPropsReply += (e, p, flags, debounce) => ev.Add("props", e, p, flags, debounce);
                h.PacketReadDINameReply += (e, p, name) => ev.Add("name", e, p, name);
                h.PacketReadDILoggingConfigReply += (e, p, interval, flags) => ev.Add("logging", e, p, interval, flags);
                bool[] states = { true, false, false, true, true, false, true, false, false, true };
                // Gives points 0 to 9 known states, so the read of points 1 to 9 can be checked
                // against them.
                Array.Copy(states, 0, line.Unit.DigitalInputs, 0, states.Length);
                line.Unit.PointCounts[0] = 16;

                h.SendReadDigitalInputValues(0, 1, 9);
                h.SendWriteDigitalInputProperties(2, 0x81, 50);
                h.SendWriteDigitalInputName(2, "Door switch");
                h.SendWriteDigitalInputLoggingConfig(2, 60000, 3);
                h.SendReadDigitalInputProperties(2);
                h.SendReadDigitalInputName(2);
                h.SendReadDigitalInputName(3);
                h.SendReadDigitalInputLoggingConfig(2);

                // Points 1 to 9 inclusive give nine values, states[1] through states[9]: false,
                // false, true, true, false, true, false, false, true.
                Assert.Equal(new object[] { OK, (byte)1, new[] { false, false, true, true, false, true, false, false, true } }, ev.Next("values"));
                // The properties, name and logging writes all record under the shared "written"
                // key, each for point 2.
                for (int i = 0; i < 3; i++)
                    Assert.Equal(new object[] { OK, (byte)2 }, ev.Next("written"));
                Assert.Equal(new object[] { OK, (byte)2, (byte)0x81, (byte)50 }, ev.Next("props"));
                Assert.Equal(new object[] { OK, (byte)2, "Door switch" }, ev.Next("name"));
                // Point 3 was never named, so it reads back the default "Unused".
                Assert.Equal(new object[] { OK, (byte)3, "Unused" }, ev.Next("name"));
                Assert.Equal(new object[] { OK, (byte)2, 60000u, (byte)3 }, ev.Next("logging"));
            }
        }

        [Fact]
        public void DigitalOutputsWriteAndReadBack()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketWriteDOValuesReply += (e, start, end) => ev.Add("wrote", e, start, end);
                h.PacketReadDOValuesReply += (e, start, values) => ev.Add("values", e, start, values);
                h.PacketReadDOPropsReply += (e, p, flags, on, off, repeats) => ev.Add("props", e, p, flags, on, off, repeats);
                h.PacketReadDONameReply += (e, p, name) => ev.Add("name", e, p, name);
                h.PacketReadDOLoggingConfigReply += (e, p, interval, flags) => ev.Add("logging", e, p, interval, flags);

                // Points 2 to 7 inclusive take the six values in order.
                h.SendWriteDigitalOutputValues(0, 2, 7, new[] { true, true, false, false, true, false });
                h.SendReadDigitalOutputValues(0, 0, 7);
                h.SendWriteDigitalOutputProperties(4, 1, 500, 1500, 3);
                h.SendReadDigitalOutputProperties(4);
                h.SendWriteDigitalOutputName(4, "Pump relay");
                h.SendReadDigitalOutputName(4);
                h.SendWriteDigitalOutputLoggingConfig(4, 1000, 7);
                h.SendReadDigitalOutputLoggingConfig(4);

                Assert.Equal(new object[] { OK, (byte)2, (byte)7 }, ev.Next("wrote"));
                // Reading points 0 to 7 returns eight values: points 0 and 1 were never written
                // and read false, followed by the six written ones.
                Assert.Equal(new object[] { OK, (byte)0, new[] { false, false, true, true, false, false, true, false } }, ev.Next("values"));
                Assert.Equal(new object[] { OK, (byte)4, (byte)1, 500u, 1500u, (byte)3 }, ev.Next("props"));
                Assert.Equal(new object[] { OK, (byte)4, "Pump relay" }, ev.Next("name"));
                Assert.Equal(new object[] { OK, (byte)4, 1000u, (byte)7 }, ev.Next("logging"));
            }
        }

        [Fact]
        public void AnalogueInputsReadValuesAndKeepTheirSettings()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketReadAIValuesReply += (e, start, values) => ev.Add("values", e, start, values);
                h.PacketReadAISignValuesReply += (e, start, values) => ev.Add("signed values", e, start, values);
                h.PacketReadAIPropsReply += (e, p, f, min, max, mode, window) => ev.Add("props", e, p, f, min, max, mode, window);
                h.PacketReadAISignPropsReply += (e, p, f, min, max, mode, window) => ev.Add("signed props", e, p, f, min, max, mode, window);
                h.PacketReadAINameReply += (e, p, name, units) => ev.Add("name", e, p, name, units);
                h.PacketReadAILoggingConfigReply += (e, p, interval, a, b, c, flags) => ev.Add("logging", e, p, interval, a, b, c, flags);
                h.PacketWriteAICalibrationReply += (e, p) => ev.Add("calibrated", e, p);
                h.PacketReadAICalibrationReply += (e, p, gain, offset) => ev.Add("calibration", e, p, gain, offset);
                // A negative value is stored so the unsigned and signed value replies differ.
                line.Unit.AnalogueInputs[1] = 4095;
                line.Unit.AnalogueInputs[2] = -250;

                // This single read raises both the unsigned and the signed value events; a single
                // properties read likewise raises both property events.
                h.SendReadAnalogueInputValues(0, 1, 2);
                h.SendWriteAnalogueInputSignProperties(1, 2, -100, 400, Mode.mA420, 8);
                h.SendReadAnalogueInputProperties(1);
                h.SendWriteAnalogueInputName(1, "Well level", "m");
                h.SendReadAnalogueInputName(1);
                h.SendReadAnalogueInputName(0);
                h.SendWriteAnalogueInputLoggingConfig(1, 900000, 10, 20, 30, 5);
                h.SendReadAnalogueInputLoggingConfig(1);
                h.SendWriteAnalogueInputCalibration(1, 10250, -3);
                h.SendReadAnalogueInputCalibration(1);

                // The unsigned view of -250 is its 32-bit two's complement: 2^32 - 250 =
                // 4294967046.
                Assert.Equal(new object[] { OK, (byte)1, new uint[] { 4095, 4294967046 } }, ev.Next("values"));
                Assert.Equal(new object[] { OK, (byte)1, new[] { 4095, -250 } }, ev.Next("signed values"));
                // The signed minimum of -100 appears in the unsigned reply as 2^32 - 100 =
                // 4294967196.
                Assert.Equal(new object[] { OK, (byte)1, (byte)2, 4294967196u, 400u, Mode.mA420, (byte)8 }, ev.Next("props"));
                Assert.Equal(new object[] { OK, (byte)1, (byte)2, -100, 400, Mode.mA420, (byte)8 }, ev.Next("signed props"));
                Assert.Equal(new object[] { OK, (byte)1, "Well level", "m" }, ev.Next("name"));
                // An input that was never named reads back "Unused", with units "Units".
                Assert.Equal(new object[] { OK, (byte)0, "Unused", "Units" }, ev.Next("name"));
                Assert.Equal(new object[] { OK, (byte)1, 900000u, 10u, 20u, 30u, (byte)5 }, ev.Next("logging"));
                Assert.Equal(new object[] { OK, (byte)1 }, ev.Next("calibrated"));
                // The offset -3 comes back as the byte 0xFD, its low eight bits in two's
                // complement.
                Assert.Equal(new object[] { OK, (byte)1, 10250u, (byte)0xFD }, ev.Next("calibration"));
            }
        }

        [Fact]
        public void AnalogueOutputsWriteAndReadBack()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketWriteAOValuesReply += (e, start, end) => ev.Add("wrote", e, start, end);
                h.PacketReadAOValuesReply += (e, start, values) => ev.Add("values", e, start, values);
                h.PacketReadAOSignValuesReply += (e, start, values) => ev.Add("signed values", e, start, values);
                h.PacketReadAOPropsReply += (e, p, f, min, max, mode) => ev.Add("props", e, p, f, min, max, mode);
                h.PacketReadAOSignPropsReply += (e, p, f, min, max, mode) => ev.Add("signed props", e, p, f, min, max, mode);
                h.PacketReadAONameReply += (e, p, name, units) => ev.Add("name", e, p, name, units);
                h.PacketReadAOLoggingConfigReply += (e, p, interval, a, b, c, flags) => ev.Add("logging", e, p, interval, a, b, c, flags);
                h.PacketReadAOCalibrationReply += (e, p, gain, offset) => ev.Add("calibration", e, p, gain, offset);

                h.SendWriteAnalogueOutputValues(0, 0, 1, new uint[] { 1200, 3300 });
                h.SendReadAnalogueOutputValues(0, 0, 1);
                h.SendWriteAnalogueOutputProperties(1, 1, 0, 20000, Mode.V010);
                h.SendReadAnalogueOutputProperties(1);
                h.SendWriteAnalogueOutputSignProperties(0, 0, -5000, 5000, Mode.V05);
                h.SendReadAnalogueOutputProperties(0);
                h.SendWriteAnalogueOutputName(1, "Valve", "%");
                h.SendReadAnalogueOutputName(1);
                h.SendWriteAnalogueOutputLoggingConfig(1, 30000, 1, 2, 3, 4);
                h.SendReadAnalogueOutputLoggingConfig(1);
                h.SendWriteAnalogueOutputCalibration(1, 9900, 12);
                h.SendReadAnalogueOutputCalibration(1);

                // The values went to points 0 to 1 inclusive.
                Assert.Equal(new object[] { OK, (byte)0, (byte)1 }, ev.Next("wrote"));
                Assert.Equal(new object[] { OK, (byte)0, new uint[] { 1200, 3300 } }, ev.Next("values"));
                // Both views agree because the written values are positive.
                Assert.Equal(new object[] { OK, (byte)0, new[] { 1200, 3300 } }, ev.Next("signed values"));
                Assert.Equal(new object[] { OK, (byte)1, (byte)1, 0u, 20000u, Mode.V010 }, ev.Next("props"));
                Assert.Equal(new object[] { OK, (byte)1, (byte)1, 0, 20000, Mode.V010 }, ev.Next("signed props"));
                // Skips the unsigned properties of point 0, whose -5000 minimum would wrap; only
                // its signed reply is checked.
                ev.Next("props");
                Assert.Equal(new object[] { OK, (byte)0, (byte)0, -5000, 5000, Mode.V05 }, ev.Next("signed props"));
                Assert.Equal(new object[] { OK, (byte)1, "Valve", "%" }, ev.Next("name"));
                Assert.Equal(new object[] { OK, (byte)1, 30000u, 1u, 2u, 3u, (byte)4 }, ev.Next("logging"));
                Assert.Equal(new object[] { OK, (byte)1, 9900u, (byte)12 }, ev.Next("calibration"));
            }
        }

        [Fact]
        public void PulseCountersWriteAndReadBack()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketWritePulseCountersReply += (e, start, end) => ev.Add("wrote", e, start, end);
                h.PacketReadPulseCountersReply += (e, start, end, counts) => ev.Add("counts", e, start, end, counts);
                h.PacketWritePCLoggingConfigReply += (e, p) => ev.Add("logging set", e, p);
                h.PacketReadPCLoggingConfigReply += (e, p, interval, trigger, flags) => ev.Add("logging", e, p, interval, trigger, flags);

                // Points 5 to 7 take the three counts; 3000000000 is above the int range but fits
                // in a uint.
                h.SendWritePulseCountValues(5, 7, new uint[] { 10, 3000000000, 0 });
                h.SendReadPulseCountValues(4, 7);
                h.SendWritePulseCountingLoggingConfig(6, 3600000, 500, 1);
                h.SendReadPulseCountingLoggingConfig(6);

                Assert.Equal(new object[] { OK, (byte)5, (byte)7 }, ev.Next("wrote"));
                // Reading points 4 to 7 includes point 4, which was never written and reads 0.
                Assert.Equal(new object[] { OK, (byte)4, (byte)7, new uint[] { 0, 10, 3000000000, 0 } }, ev.Next("counts"));
                Assert.Equal(new object[] { OK, (byte)6 }, ev.Next("logging set"));
                Assert.Equal(new object[] { OK, (byte)6, 3600000u, 500u, (byte)1 }, ev.Next("logging"));
            }
        }

        [Fact]
        public void DataLoggingClearsAndReadsRecordsByPeriod()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketClearDataLoggingRecords += () => ev.Add("records cleared");
                h.PacketClearDataLoggingConfiguration += () => ev.Add("configuration cleared");
                h.PacketReadDataLoggingByPeriod += (channel, period, data) => ev.Add("read", channel, period, data);
                h.PacketReadDataLoggingContinue += (channel, period, data) => ev.Add("read", channel, period, data);
                h.PacketReadDILoggingConfigReply += (e, p, interval, flags) => ev.Add("logging", e, p, interval, flags);
                // Holds three records, at periods 100, 200 and 300. By-period and continue replies
                // share the "read" key, so their relative order is checked as well.
                List<Rtu.LogRecord> records = line.Unit.LogRecords;
                records.Add(new Rtu.LogRecord { Channel = 1, Period = 100, Data = new byte[] { 1, 2, 3 } });
                records.Add(new Rtu.LogRecord { Channel = 2, Period = 200, Data = new byte[] { 4, 5 } });
                records.Add(new Rtu.LogRecord { Channel = 1, Period = 300, Data = new byte[] { 6 } });

                h.SendReadDataLoggingByPeriod(150, 400);
                h.SendReadDataLoggingContinue();
                h.SendReadDataLoggingContinue();
                h.SendClearDataLoggingRecords();
                h.SendReadDataLoggingByPeriod(0, 400);
                h.SendWriteDigitalInputLoggingConfig(1, 5000, 1);
                h.SendClearDataLoggingConfiguration();
                h.SendReadDigitalInputLoggingConfig(1);

                // The window from 150 to 400 skips period 100, so the first reply is the period
                // 200 record and the continue that follows gives period 300.
                Assert.Equal(new object[] { (byte)2, 200u, new byte[] { 4, 5 } }, ev.Next("read"));
                Assert.Equal(new object[] { (byte)1, 300u, new byte[] { 6 } }, ev.Next("read"));
                // A continue with no records left returns channel 0xFF, period 0 and no data; the
                // same reply comes back after the records are cleared.
                Assert.Equal(new object[] { (byte)0xFF, 0u, new byte[0] }, ev.Next("read"));
                ev.Next("records cleared");
                Assert.Equal(new object[] { (byte)0xFF, 0u, new byte[0] }, ev.Next("read"));
                ev.Next("configuration cleared");
                // Clearing the configuration resets the interval and flags written for point 1
                // just before it to zero.
                Assert.Equal(new object[] { OK, (byte)1, 0u, (byte)0 }, ev.Next("logging"));
            }
        }

        [Fact]
        public void AFailedReadRaisesTheResultWithEmptyValues()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketReadDIValuesReply += (e, start, values) => ev.Add("values", e, start, values);
                h.PacketReadAIPropsReply += (e, p, f, min, max, mode, window) => ev.Add("props", e, p, f, min, max, mode, window);
                h.PacketReadAISignPropsReply += (e, p, f, min, max, mode, window) => ev.Add("signed props", e, p, f, min, max, mode, window);
                h.PacketReadDINameReply += (e, p, name) => ev.Add("name", e, p, name);
                h.SendWriteAnalogueInputProperties(3, 1, 1, 2, Mode.V05, 4);

                h.SendReadDigitalInputValues(0, 6, 9);
                h.SendReadAnalogueInputProperties(7);
                h.SendReadDigitalInputName(8);

                // The failed read of points 6 to 9 still returns four entries, all false.
                Assert.Equal(new object[] { (byte)1, (byte)6, new bool[4] }, ev.Next("values"));
                // A failed properties read raises both property events, with zeros and Mode.Off.
                Assert.Equal(new object[] { (byte)1, (byte)7, (byte)0, 0u, 0u, Mode.Off, (byte)0 }, ev.Next("props"));
                Assert.Equal(new object[] { (byte)1, (byte)7, (byte)0, 0, 0, Mode.Off, (byte)0 }, ev.Next("signed props"));
                // A failed name read gives an empty string, not "Unused".
                Assert.Equal(new object[] { (byte)1, (byte)8, "" }, ev.Next("name"));
            }
        }
    }
}
