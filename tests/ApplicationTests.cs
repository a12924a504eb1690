/*
 * Checks that application settings make a full round trip over a Line. Each test subscribes to
 * reply events on line.Handler, a PacketHandler, and records each reply's arguments into an Events
 * collection under a short name. It then sends a batch of requests, and only afterwards compares
 * the recorded arguments, in order, with expected arrays. Values that only the unit supplies, such
 * as modem type, channel lists, alarm states and counts, are set on line.Unit before sending. Some
 * tests also check what line.Unit kept after the exchange.
 */
using System;
using System.Linq;
using PelnoNor.Stubs;
using Xunit;
using static PelnoNor.Tests.Escalations;
using Gate = PelnoNor.Level1Gate.GATEVALUE;

namespace PelnoNor.Tests
{
    public class ApplicationTests
    {
        /// <summary>
        /// Success status, expected as the first reply argument. It is a byte, not an int, because
        /// the expected arrays are object[] and a boxed int 0 does not equal a boxed byte 0. The
        /// same reason explains why every literal in those arrays carries a cast.
        /// </summary>
        private static readonly byte OK = 0;

        /// <summary>
        /// Flattens an escalation step into its four values in a fixed order. Steps sent and steps
        /// read back then compare value by value as sequences, not by whatever equality Escalation
        /// itself has.
        /// </summary>
        private static object[] Fields(Escalation e)
        {
            return new object[] { e.timeDelayS, e.userId, e.RTUAction, e.RTUDigitalOutputId };
        }

        /// <summary>
        /// Same flattening for a reported escalation state. Expected arrays in the tests list
        /// escalation number, state flags and elapsed seconds in this order.
        /// </summary>
        private static object[] Fields(EscalationState s)
        {
            return new object[] { s.escalationNo, s.stateFlags, s.escalationTimeS };
        }

        [Fact]
        public void PeripheralsKeepTheirSettingsAndForwardToThePeripheral()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                // The unit answers a forwarded packet with its bytes reversed, so the forward
                // reply must carry {0x30, 0x20, 0x10} for the {0x10, 0x20, 0x30} sent.
                line.Unit.Peripheral = request => request.Reverse().ToArray();
                h.PacketUserPeripheralWriteReply += e => ev.Add("baud set", e);
                h.PacketUserPeripheralReadReply += rates => ev.Add("baud", rates);
                h.PacketUserPeripheralReadHopeConfigReply += (e, power, repeater, seq, rssi, site, radio) => ev.Add("hope", e, power, repeater, seq, rssi, site, radio);
                h.PacketPeripheralReadHopeCustReply += (e, frame) => ev.Add("cust", e, frame);
                h.PacketPeripheralReadSerialBoardConfigReply += (e, mode) => ev.Add("board", e, mode);
                h.PacketPeripheralSendHexPacketReply += (e, data) => ev.Add("forward", e, data);

                // Sets rate slot 1 to 115200. The read that follows is expected to report 9600 and
                // 57600 in slots 0 and 2, which no write here touches.
                h.SendUserPeripheralWriteConfig(1, 115200);
                h.SendUserPeripheralReadConfig();
                // 0x80 | 0x12 is 0x92. The read reply is expected to split it into 0x12 and true,
                // so the top bit comes back as a separate flag.
                h.SendWriteHopeConfig(0x80 | 0x12, 3, 40, 7, 9);
                h.SendReadHopeConfig();
                h.SendWriteHopeCust(0x7F);
                h.SendReadHopeCust();
                // Mode 6 is written, but the board reply is expected to carry 2.
                h.SendWriteSBConfig(6);
                h.SendReadSBConfig();
                h.SendWritePeripheralForwardCommand(200, new byte[] { 0x10, 0x20, 0x30 });

                // Replies are taken in the order the requests went out, one ev.Next per named
                // event.
                Assert.Equal(new object[] { OK }, ev.Next("baud set"));
                Assert.Equal(new object[] { new uint[] { 9600, 115200, 57600 } }, ev.Next("baud"));
                Assert.Equal(new object[] { OK, (byte)0x12, true, (byte)3, (byte)40, (byte)7, (byte)9 }, ev.Next("hope"));
                Assert.Equal(new object[] { OK, (byte)0x7F }, ev.Next("cust"));
                Assert.Equal(new object[] { OK, (byte)2 }, ev.Next("board"));
                Assert.Equal(new object[] { OK, new byte[] { 0x30, 0x20, 0x10 } }, ev.Next("forward"));
            }
        }

        [Fact]
        public void LinkLayerConfigurationsWriteAndReadBack()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketLinkLayerReadConfigReply += raw => ev.Add("raw", raw);
                h.PacketLinkLayerReadGPRSConfigReply += (e, a, b, c, d, port, modem, auth, apn, user, password) =>
                    ev.Add("gprs", e, a, b, c, d, port, modem, auth, apn, user, password);
                h.PacketLinkLayerReadSMSConfigReply += (e, modem, provider, centre, message, number) => ev.Add("sms", e, modem, provider, centre, message, number);
                // Neither the GPRS nor the SMS write sends a modem type. With this set on the
                // unit, every read below is expected to report modem byte 2.
                line.Unit.ModemType = (byte)PacketHandler.eModemType.UC864G;

                // Writes slot 2 only. The raw read is expected as {0, 0, 2}, with slots 0 and 1
                // staying zero.
                h.SendLinkLayerWriteConfig(2, (byte)PacketHandler.eLinkLayerType.GPRS);
                h.SendLinkLayerReadConfig();
                // CHAP is expected back as auth byte 2 in the GPRS reply, after the modem byte.
                h.SendLinkLayerWriteGPRSConfig(1, 127, 0, 0, 1, 5020, (byte)PacketHandler.ePDPAuthMode.CHAP, "internet", "rtu", "secret");
                h.SendLinkLayerReadGPRSConfig(1);
                // Telstra is expected back as provider byte 3.
                h.SendLinkLayerWriteSMSConfig(0, (byte)PacketHandler.eServiceProvider.Telstra, "+6421555012", "BAL?", "2345");
                h.SendLinkLayerReadSMSConfig(0);
                // This second SMS record is expected to read back with "Unused" as both its
                // message and its number, so the "99" sent is not what returns.
                h.SendLinkLayerWriteSMSConfig(1, 0, "021", "Unused", "99");
                h.SendLinkLayerReadSMSConfig(1);

                Assert.Equal(new object[] { new byte[] { 0, 0, 2 } }, ev.Next("raw"));
                Assert.Equal(new object[] { OK, (byte)127, (byte)0, (byte)0, (byte)1, (ushort)5020, (byte)2, (byte)2, "internet", "rtu", "secret" }, ev.Next("gprs"));
                Assert.Equal(new object[] { OK, (byte)2, (byte)3, "+6421555012", "BAL?", "2345" }, ev.Next("sms"));
                Assert.Equal(new object[] { OK, (byte)2, (byte)0, "021", "Unused", "Unused" }, ev.Next("sms"));

                // With the short GPRS reply, the same read is expected to keep address and port.
                // It gives 0 for modem and auth and empty strings for APN, user and password.
                line.Unit.ExtendedGprsReply = false;
                h.SendLinkLayerReadGPRSConfig(1);
                Assert.Equal(new object[] { OK, (byte)127, (byte)0, (byte)0, (byte)1, (ushort)5020, (byte)0, (byte)0, "", "", "" }, ev.Next("gprs"));
            }
        }

        [Fact]
        public void ProtocolsWriteAndReadBack()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketProtocolReadConfigurationReply += raw => ev.Add("raw", raw);
                h.PacketProtocolReadP2PConfigurationReply += (e, failsafe, retries, poll, c1, c2, c3, c4, c5, c6) =>
                    ev.Add("p2p", e, failsafe, retries, poll, c1, c2, c3, c4, c5, c6);
                h.PacketProtocolWriteLegacyCommsAddressReply += () => ev.Add("legacy set");
                h.PacketProtocolReadLegacyCommsAddressReply += address => ev.Add("legacy", address);
                h.PacketProtocolWriteMaskReply += () => ev.Add("mask set");
                h.PacketProtocolReadMaskReply += mask => ev.Add("mask", mask);
                // Channel list the P2P read is expected to report, since the P2P write sends no
                // channels.
                line.Unit.P2PChannels = new byte[] { 1, 2, 3, 4, 5, 6 };

                // Writes slot 0. The raw read is expected as {5, 0, 0}.
                h.SendWriteProtocolConfiguration(0, (byte)PacketHandler.eProtocolType.Modbus);
                h.SendReadProtocolConfiguration();
                // The first argument is expected to land in Unit.P2PFlags, not in the reply. 0x0F,
                // 3 and 600 come back as failsafe, retries and poll interval, followed by the
                // unit's six channels.
                h.SendWriteP2PConfiguration(1, 0x0F, 3, 600);
                h.SendReadP2PConfiguration();
                h.SendWriteLegacySerialBoardAddress(0x2A);
                h.SendReadLegacySerialBoardAddress();
                h.SendWriteProtocolMask(0x0400);
                h.SendReadProtocolMask();

                Assert.Equal(new object[] { new byte[] { 5, 0, 0 } }, ev.Next("raw"));
                Assert.Equal(new object[] { OK, (byte)0x0F, (ushort)3, (ushort)600, (byte)1, (byte)2, (byte)3, (byte)4, (byte)5, (byte)6 }, ev.Next("p2p"));
                Assert.Equal(1, line.Unit.P2PFlags);
                // These write replies carry no arguments, so there is nothing to compare. Taking
                // them keeps the next ev.Next on the following reply.
                ev.Next("legacy set");
                Assert.Equal(new object[] { (byte)0x2A }, ev.Next("legacy"));
                ev.Next("mask set");
                Assert.Equal(new object[] { (ushort)0x0400 }, ev.Next("mask"));
            }
        }

        [Fact]
        public void ECANConfigurationWritesAndReadsBack()
        {
            using (Line line = new Line())
            {
                Events ev = new Events();
                line.Handler.PacketApplicationWriteECANConfigReply += e => ev.Add("set", e);
                line.Handler.PacketApplicationReadECANConfigReply += (e, level, max, min) => ev.Add("read", e, level, max, min);

                // Level, maximum and minimum are expected back unchanged as ushorts in the same
                // order.
                line.Handler.SendWriteECANConfig(1250, 900, 150);
                line.Handler.SendReadECANConfig();

                Assert.Equal(new object[] { OK }, ev.Next("set"));
                Assert.Equal(new object[] { OK, (ushort)1250, (ushort)900, (ushort)150 }, ev.Next("read"));
            }
        }

        [Fact]
        public void AddressBookWritesReadsBackAndTestsAUser()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketApplicationWriteAddressBook += e => ev.Add("written", e);
                h.PacketApplicationReadAddressBook += (e, names, numbers, flags) => ev.Add("book", e, names, numbers, flags);
                h.PacketApplicationTestAddressBook += e => ev.Add("tested", e);

                // Names, numbers and flag bytes go out at matching indexes: Alice gets flag 1 and
                // Bob flag 3.
                h.SendWriteAddressBook(new[] { "Alice", "Bob" }, new[] { "+64211234567", "0274455" }, new byte[] { 1, 3 });
                h.SendReadAddressBook();
                // Tests user 1, then user 2. Only the first is expected to succeed, and afterwards
                // Unit.TestedUsers is expected to hold just 1.
                h.SendTestAddressBook(1);
                h.SendTestAddressBook(2);

                Assert.Equal(new object[] { OK }, ev.Next("written"));
                object[] book = ev.Next("book");
                Assert.Equal(OK, book[0]);
                // The read returns more entries than were written, so only the first three are
                // compared. The third shows what an unused entry reads as: an empty name, sixteen
                // '0' digits and flag 0.
                Assert.Equal(new[] { "Alice", "Bob", "" }, ((string[])book[1]).Take(3));
                Assert.Equal(new[] { "+64211234567", "0274455", "0000000000000000" }, ((string[])book[2]).Take(3));
                Assert.Equal(new byte[] { 1, 3, 0 }, ((byte[])book[3]).Take(3));
                Assert.Equal(new object[] { OK }, ev.Next("tested"));
                Assert.NotEqual(OK, ev.Next("tested")[0]);
                Assert.Equal(new byte[] { 1 }, line.Unit.TestedUsers);
            }
        }

        [Fact]
        public void DigitalInputAlarmsConfigureAndReportStates()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketApplicationWriteDigitalInputAlarms += e => ev.Add("written", e);
                h.PacketApplicationReadDigitalInputAlarms += (e, p, flags, esc, ack, ackPoint) => ev.Add("config", e, p, flags, esc, ack, ackPoint);
                h.PacketApplicationReadDigitalInputAlarmStates += (e, st) => ev.Add("states", e, st);
                h.PacketApplicationWriteDigitalControlOptions += (e, p) => ev.Add("options set", e, p);
                h.PacketApplicationReadDigitalControlOptions += (e, p, flags) => ev.Add("options", e, p, flags);
                // Raw state byte and seconds for alarm 2. The expected state (2, 0x11, 75) agrees
                // with the top two bits giving the escalation number (0x91 >> 6 = 2) and the low
                // six giving the flags (0x91 & 0x3F = 0x11). The analogue, pulse and program tests
                // below agree with the same split.
                line.Unit.DigitalAlarmStates[2] = 0x91;
                line.Unit.DigitalAlarmTimes[2] = 75;

                // The last step uses 65535 seconds and user 255, the largest ushort and byte, so
                // the round trip is checked at the top of both ranges.
                Escalation[] steps = { Step(0, 1, 1, 2), Step(300, 2, 4, 7), Step(600, 9, 0, 0), Step(65535, 255, 0, 0) };
                h.SendWriteDigitalInputAlarmConfig(3, 0x05, steps, 2, 6);
                h.SendReadDigitalInputAlarmConfig(3);
                h.SendReadDigitalInputAlarmStates();
                h.SendWriteDigitalControlOptions(3, 0x21);
                h.SendReadDigitalControlOptions(3);

                Assert.Equal(new object[] { OK }, ev.Next("written"));
                object[] config = ev.Next("config");
                // config[3] holds the escalation steps and is compared separately, by fields, on
                // the next line.
                Assert.Equal(new object[] { OK, (byte)3, (byte)0x05, (byte)2, (byte)6 }, new[] { config[0], config[1], config[2], config[4], config[5] });
                Assert.Equal(steps.Select(Fields), ((Escalation[])config[3]).Select(Fields));
                object[] states = ev.Next("states");
                EscalationState[] escalation = (EscalationState[])states[1];
                // Eight states are expected. Entry 2 comes from the bytes set above, and entry 0,
                // never set, is expected disabled.
                Assert.Equal(8, escalation.Length);
                Assert.Equal(new object[] { (byte)2, (byte)0x11, (ushort)75 }, Fields(escalation[2]));
                Assert.True(escalation[0].IsDisabled);
                Assert.Equal(new object[] { OK, (byte)3 }, ev.Next("options set"));
                Assert.Equal(new object[] { OK, (byte)3, (byte)0x21 }, ev.Next("options"));
            }
        }

        [Fact]
        public void AnalogueInputAlarmsConfigureAndReportStates()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketApplicationWriteAnalogueInputAlarms += (e, p) => ev.Add("written", e, p);
                h.PacketApplicationReadAnalogueInputAlarms += (e, p, al, per) => ev.Add("config", e, p, al, per);
                h.PacketApplicationReadAnalogueInputAlarmStates += (e, readings, t1, t2) => ev.Add("states", e, readings, t1, t2);
                h.PacketApplicationReadAnalogueControlOptions += (e, p, flags) => ev.Add("options", e, p, flags);
                // Input 1 reading 2048 is expected as the second of four readings.
                line.Unit.AnalogueInputs[1] = 2048;
                // Index 3 is expected under the second-alarm states at input 1 (states[3][1]),
                // matching index = input × 2 + alarm. 0x51 gives escalation 1 (0x51 >> 6) and
                // flags 0x11.
                line.Unit.AnalogueAlarmStates[3] = 0x51;
                line.Unit.AnalogueAlarmTimes[3] = 12;

                // A trigger1 of -40 checks that a negative short survives. Only escInfo[1] gets a
                // step; the rest keep their defaults and must still compare equal.
                AnalogAlarm high = new AnalogAlarm { controlFlags = 1, triggerType = 2, trigger1 = -40, trigger2 = 900, ackAction = 3, ackPointId = 1 };
                high.escInfo[1] = Step(120, 4, 1, 5);
                AnalogAlarm low = new AnalogAlarm { controlFlags = 3, triggerType = 1, trigger1 = 10 };
                // Periodic alarm fields are expected back as the five bytes {1, 2, 24, 6, 18}.
                PeriodicAlarm periodic = new PeriodicAlarm { controlFlags = 1, userId = 2, frequency = 24, trigger1 = 6, trigger2 = 18 };
                h.SendWriteAnalogueInputAlarmConfig(1, new[] { high, low }, periodic);
                h.SendReadAnalogueInputAlarmConfig(1);
                h.SendReadAnalogueInputAlarmStates();
                h.SendWriteAnalogueControlOptions(1, 0x40);
                h.SendReadAnalogueControlOptions(1);

                Assert.Equal(new object[] { OK, (byte)1 }, ev.Next("written"));
                object[] config = ev.Next("config");
                Assert.Equal(new object[] { OK, (byte)1 }, config.Take(2));
                AnalogAlarm[] alarms = (AnalogAlarm[])config[2];
                Assert.Equal(new object[] { (byte)1, (byte)2, (short)-40, (short)900, (byte)3, (byte)1 },
                    new object[] { alarms[0].controlFlags, alarms[0].triggerType, alarms[0].trigger1, alarms[0].trigger2, alarms[0].ackAction, alarms[0].ackPointId });
                // Every step is compared, including the three left at their defaults.
                Assert.Equal(high.escInfo.Select(Fields), alarms[0].escInfo.Select(Fields));
                Assert.Equal(new object[] { (byte)3, (byte)1, (short)10 }, new object[] { alarms[1].controlFlags, alarms[1].triggerType, alarms[1].trigger1 });
                PeriodicAlarm back = (PeriodicAlarm)config[3];
                Assert.Equal(new byte[] { 1, 2, 24, 6, 18 }, new[] { back.controlFlags, back.userId, back.frequency, back.trigger1, back.trigger2 });
                object[] states = ev.Next("states");
                Assert.Equal(new ushort[] { 0, 2048, 0, 0 }, states[1]);
                Assert.Equal(new object[] { (byte)1, (byte)0x11, (ushort)12 }, Fields(((EscalationState[])states[3])[1]));
                // The first-alarm state at input 1, index 2 of the unit array, was never set and
                // is expected disabled.
                Assert.True(((EscalationState[])states[2])[1].IsDisabled);
                Assert.Equal(new object[] { OK, (byte)1, (byte)0x40 }, ev.Next("options"));
            }
        }

        [Fact]
        public void PulseCounterAlarmsConfigureAndReportStates()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketApplicationWritePulseCountAlarms += (e, p) => ev.Add("written", e, p);
                h.PacketApplicationReadPulseCountAlarms += (e, p, al, per, reset) => ev.Add("config", e, p, al, per, reset);
                h.PacketApplicationReadPulseCountAlarmStates += (e, levels, counts, t1, t2) => ev.Add("states", e, levels, counts, t1, t2);
                // Counter 7's count and level are set here. State index 14 = 7 × 2 + 0 is expected
                // under the first-alarm states at counter 7, with escalation 0 (0x11 >> 6) and
                // flags 0x11.
                line.Unit.PulseCounts[7] = 123456789;
                line.Unit.PulseLevels[7] = 0x02;
                line.Unit.PulseAlarmStates[14] = 0x11;
                line.Unit.PulseAlarmTimes[14] = 30;

                // 4000000000 is above int.MaxValue (2147483647). The trigger must therefore travel
                // as a full unsigned 32-bit value to compare equal to 4000000000u.
                PulseCounterAlarm first = new PulseCounterAlarm { controlFlags = 1, triggerValue = 4000000000, ackAction = 1, ackPointId = 2 };
                first.escInfo[3] = Step(45, 7, 2, 3);
                PulseCounterAlarm second = new PulseCounterAlarm { controlFlags = 2, triggerValue = 50 };
                // The last argument, 0x03, is expected back as config[4].
                h.SendWritePulseCounterAlarmConfig(7, new[] { first, second }, new PeriodicAlarm { frequency = 2 }, 0x03);
                h.SendReadPulseCounterAlarmConfig(7);
                h.SendReadPulseCounterAlarmStates();

                Assert.Equal(new object[] { OK, (byte)7 }, ev.Next("written"));
                object[] config = ev.Next("config");
                Assert.Equal(new object[] { OK, (byte)7, (byte)0x03 }, new[] { config[0], config[1], config[4] });
                PulseCounterAlarm[] alarms = (PulseCounterAlarm[])config[2];
                Assert.Equal(new object[] { (byte)1, 4000000000u, (byte)1, (byte)2 }, new object[] { alarms[0].controlFlags, alarms[0].triggerValue, alarms[0].ackAction, alarms[0].ackPointId });
                Assert.Equal(first.escInfo.Select(Fields), alarms[0].escInfo.Select(Fields));
                Assert.Equal(50u, alarms[1].triggerValue);
                Assert.Equal(2, ((PeriodicAlarm)config[3]).frequency);
                object[] states = ev.Next("states");
                Assert.Equal(0x02, ((byte[])states[1])[7]);
                Assert.Equal(123456789u, ((uint[])states[2])[7]);
                Assert.Equal(new object[] { (byte)0, (byte)0x11, (ushort)30 }, Fields(((EscalationState[])states[3])[7]));
            }
        }

        [Fact]
        public void ControlProgramsKeepNameAndConfigurationAndReportStates()
        {
            using (Line line = new Line())
            {
                PacketHandler h = line.Handler;
                Events ev = new Events();
                h.PacketApplicationWriteControlProgramName += e => ev.Add("named", e);
                h.PacketApplicationReadControlProgramName += (e, p, name) => ev.Add("name", e, p, name);
                h.PacketApplicationWriteControlProgramConfig += (e, p) => ev.Add("written", e, p);
                h.PacketApplicationReadControlProgramConfig += (e, p, cp) => ev.Add("config", e, p, cp);
                h.PacketApplicationReadControlProgramStates += (e, st, conditions) => ev.Add("states", e, st, conditions);
                // 0x81 is expected as escalation 2 (0x81 >> 6) with flags 0x01 (0x81 & 0x3F), plus
                // 600 seconds. Condition-state byte 0x05 for program 2 is expected as the third of
                // four.
                line.Unit.ProgramStates[2] = 0x81;
                line.Unit.ProgramTimes[2] = 600;
                line.Unit.ProgramConditionStates[2] = 0x05;

                // Only two conditions, the first level-1 gate, the level-2 gate and the first
                // escalation step are set. Unset conditions must still compare equal in raw form,
                // and the unset second gate is expected back as UNUSED.
                ControlProgram program = new ControlProgram { flags = 1 };
                program.Conditions[0].Condition = CPCondition.CONDITIONTYPE.AI_Above;
                program.Conditions[0].PointNumber = 2;
                program.Conditions[0].AITrigger1 = 3000;
                program.Conditions[1].Condition = CPCondition.CONDITIONTYPE.At_Time;
                program.Conditions[1].AtTime = CPCondition.CONDITIONTIME.Midnight;
                program.Level1Gates[0].GateType = Gate.AND;
                program.Level1Gates[0].GateBitmap = 0x03;
                program.Level2Gate = Gate.OR;
                program.EscInfo[0] = Step(5, 1, 3, 4);
                h.SendWriteControlProgramName(2, "Night flush");
                h.SendReadControlProgramName(2);
                h.SendWriteControlProgramConfiguration(2, program);
                h.SendReadControlProgramConfiguration(2);
                h.SendReadControlProgramStates();

                Assert.Equal(new object[] { OK }, ev.Next("named"));
                Assert.Equal(new object[] { OK, (byte)2, "Night flush" }, ev.Next("name"));
                Assert.Equal(new object[] { OK, (byte)2 }, ev.Next("written"));
                object[] config = ev.Next("config");
                Assert.Equal(new object[] { OK, (byte)2 }, config.Take(2));
                ControlProgram back = (ControlProgram)config[2];
                Assert.Equal(1, back.flags);
                // Conditions compare by their raw byte form, which covers every condition field at
                // once, set or not.
                Assert.Equal(program.Conditions.Select(c => c.RawArray), back.Conditions.Select(c => c.RawArray));
                Assert.Equal(new object[] { Gate.AND, (byte)0x03, Gate.UNUSED, Gate.OR },
                    new object[] { back.Level1Gates[0].GateType, back.Level1Gates[0].GateBitmap, back.Level1Gates[1].GateType, back.Level2Gate });
                Assert.Equal(program.EscInfo.Select(Fields), back.EscInfo.Select(Fields));
                object[] states = ev.Next("states");
                Assert.Equal(new object[] { (byte)2, (byte)0x01, (ushort)600 }, Fields(((EscalationState[])states[1])[2]));
                // Only program 2's condition byte was set, so the other three are expected as 0.
                Assert.Equal(new byte[] { 0, 0, 0x05, 0 }, states[2]);
            }
        }

        [Fact]
        public void PeerToPeerModeWritesAndReadsBack()
        {
            using (Line line = new Line())
            {
                Events ev = new Events();
                line.Handler.PacketApplicationWriteP2PModeConfigurationReply += enabled => ev.Add("written", enabled);
                line.Handler.PacketApplicationReadP2PModeConfigurationReply += (enabled, polling, pollMs, timeoutOn, timeoutMs, output) =>
                    ev.Add("read", enabled, polling, pollMs, timeoutOn, timeoutMs, output);

                // 120000 ms is above 65535, so the timeout is expected back as a full-width uint,
                // as is the 30000 ms poll interval.
                line.Handler.SendWriteP2PModeConfiguration(1, 1, 30000, 1, 120000, 5);
                line.Handler.SendReadP2PModeConfiguration();

                Assert.Equal(new object[] { (byte)1 }, ev.Next("written"));
                Assert.Equal(new object[] { (byte)1, (byte)1, 30000u, (byte)1, 120000u, (byte)5 }, ev.Next("read"));
            }
        }

        [Fact]
        public void AFailedApplicationReadRaisesTheStatusWithDefaults()
        {
            using (Line line = new Line())
            {
                Events ev = new Events();
                line.Handler.PacketApplicationReadAnalogueInputAlarms += (e, p, al, per) => ev.Add("config", e, p, al, per);

                // Point 6 is expected to fail with status 1. The reply is still expected to carry
                // defaults: flags 0, trigger 0, step delay 65535 and user 255, and periodic user
                // 255.
                line.Handler.SendReadAnalogueInputAlarmConfig(6);

                object[] config = ev.Next("config");
                Assert.Equal(new object[] { (byte)1, (byte)6 }, config.Take(2));
                AnalogAlarm alarm = ((AnalogAlarm[])config[2])[1];
                Assert.Equal(new object[] { (byte)0, (short)0, (ushort)65535, (byte)255 }, new object[] { alarm.controlFlags, alarm.trigger1, alarm.escInfo[3].timeDelayS, alarm.escInfo[3].userId });
                Assert.Equal(255, ((PeriodicAlarm)config[3]).userId);
            }
        }

        [Fact]
        public void EscalationValuesOutOfRangeArriveClamped()
        {
            using (Line line = new Line())
            {
                Events ev = new Events();
                line.Handler.PacketApplicationReadDigitalInputAlarms += (e, p, flags, esc, ack, ackPoint) => ev.Add("config", e, p, flags, esc, ack, ackPoint);
                // Sets the underscore-named members directly to user 12, action 7 and output 9.
                // The read is expected to return 255, 0 and 0 for these, while the 10 seconds
                // comes back as sent.
                Escalation wild = new Escalation { _timeDelayS = 10, _userId = 12, _RTUAction = 7, _RTUDigitalOutputId = 9 };
                Escalation[] steps = { wild, new Escalation(), new Escalation(), new Escalation() };

                // Acknowledge action 5 is sent, and config[4] is expected back as 0.
                line.Handler.SendWriteDigitalInputAlarmConfig(0, 1, steps, 5, 2);
                line.Handler.SendReadDigitalInputAlarmConfig(0);

                object[] config = ev.Next("config");
                Assert.Equal(new object[] { (ushort)10, (byte)255, (byte)0, (byte)0 }, Fields(((Escalation[])config[3])[0]));
                Assert.Equal((byte)0, config[4]);
            }
        }
    }
}
