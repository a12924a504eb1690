/*
 * Checks that alarm, escalation and control program settings written with SaveToDisk through
 * IniFile load back field for field. Also checks that the typed IniRead helpers return the stored
 * value or the given default. Each test gets its own settings.ini in a fresh temporary directory
 * that Dispose deletes. The tests pin down the failure rules as well: section and key names match
 * regardless of case; a missing key, or one with the wrong number of comma-separated fields, loads
 * defaults over any earlier values; and an unknown enum name throws ArgumentException.
 */
using System;
using System.IO;
using PelnoNor;
using PelnoNor.INI;
using Xunit;
using static PelnoNor.Tests.Escalations;

namespace PelnoNor.Tests
{
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps tests from sharing one file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pelnonor-ini-" + Guid.NewGuid().ToString("N"));
        private readonly IniFile _ini;

        public IniFileTests()
        {
            Directory.CreateDirectory(_dir);
            _ini = new IniFile(Path.Combine(_dir, "settings.ini"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Compares the four escalation fields one by one, so the arrays match only when every step
        /// at every index matches.
        /// </summary>
        private static void AssertSameSteps(Escalation[] expected, Escalation[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i].timeDelayS, actual[i].timeDelayS);
                Assert.Equal(expected[i].userId, actual[i].userId);
                Assert.Equal(expected[i].RTUAction, actual[i].RTUAction);
                Assert.Equal(expected[i].RTUDigitalOutputId, actual[i].RTUDigitalOutputId);
            }
        }

        [Fact]
        public void AlarmSetupSavesAndLoadsBack()
        {
            AnalogAlarm analog = new AnalogAlarm();
            analog.controlFlags = 3;
            analog.triggerType = 2;
            analog.trigger1 = -1200;
            analog.trigger2 = 32000;
            analog.ackAction = 1;
            analog.ackPointId = 6;
            // Gives each step distinct values, with a delay of 60 * (i + 1), for example 180 when
            // i is 2, so a shifted or swapped step fails the comparison.
            for (int i = 0; i < 4; i++) analog.escInfo[i] = Step((ushort)(60 * (i + 1)), (byte)i, (byte)(i + 1), (byte)(7 - i));

            PulseCounterAlarm pulse = new PulseCounterAlarm();
            pulse.controlFlags = 1;
            pulse.triggerValue = 4000000000;
            pulse.ackAction = 2;
            pulse.ackPointId = 3;
            pulse.escInfo[2] = Step(5, 9, 4, 1);

            PeriodicAlarm periodic = new PeriodicAlarm();
            periodic.controlFlags = 5;
            periodic.userId = 4;
            periodic.frequency = 12;
            periodic.trigger1 = 8;
            periodic.trigger2 = 20;

            // The periodic alarm and a default alarm go in the same Analog section under other
            // keys, so loading AI_1 must not pick up their values.
            analog.SaveToDisk(_ini, "Analog", "AI_1");
            pulse.SaveToDisk(_ini, "Pulse", "PC_0");
            periodic.SaveToDisk(_ini, "Analog", "AI_1_Periodic");
            new AnalogAlarm().SaveToDisk(_ini, "Analog", "AI_2");

            AnalogAlarm analogBack = new AnalogAlarm();
            analogBack.LoadFromDisk(_ini, "Analog", "AI_1");
            // A trigger1 of -1200 and a trigger2 of 32000 check that signed shorts survive the
            // round trip.
            Assert.Equal(new object[] { (byte)3, (byte)2, (short)-1200, (short)32000, (byte)1, (byte)6 },
                new object[] { analogBack.controlFlags, analogBack.triggerType, analogBack.trigger1, analogBack.trigger2, analogBack.ackAction, analogBack.ackPointId });
            AssertSameSteps(analog.escInfo, analogBack.escInfo);

            PulseCounterAlarm pulseBack = new PulseCounterAlarm();
            pulseBack.LoadFromDisk(_ini, "Pulse", "PC_0");
            // 4000000000 is above the int range, so the trigger must keep all 32 unsigned bits.
            Assert.Equal(4000000000u, pulseBack.triggerValue);
            Assert.Equal(new byte[] { 1, 2, 3 }, new[] { pulseBack.controlFlags, pulseBack.ackAction, pulseBack.ackPointId });
            AssertSameSteps(pulse.escInfo, pulseBack.escInfo);

            PeriodicAlarm periodicBack = new PeriodicAlarm();
            // Lower-case names still find the entry saved as Analog and AI_1_Periodic.
            periodicBack.LoadFromDisk(_ini, "analog", "ai_1_periodic");
            Assert.Equal(new byte[] { 5, 4, 12, 8, 20 },
                new[] { periodicBack.controlFlags, periodicBack.userId, periodicBack.frequency, periodicBack.trigger1, periodicBack.trigger2 });
        }

        [Fact]
        public void ControlProgramSavesAndLoadsBack()
        {
            ControlProgram program = new ControlProgram();
            program.flags = 0x81;
            program.Conditions[0].Condition = CPCondition.CONDITIONTYPE.AI_Outside;
            program.Conditions[0].PointNumber = 3;
            program.Conditions[0].AITrigger1 = 100;
            program.Conditions[0].AITrigger2 = 900;
            program.Conditions[5].Condition = CPCondition.CONDITIONTYPE.PC_Above;
            program.Conditions[5].PCTrigger = 123456;
            program.Level1Gates[0].GateType = Level1Gate.GATEVALUE.AND;
            program.Level1Gates[0].GateBitmap = 0x21;
            program.Level1Gates[1].GateType = Level1Gate.GATEVALUE.OR;
            program.Level1Gates[1].GateBitmap = 0x0C;
            program.Level2Gate = Level1Gate.GATEVALUE.OR;
            program.EscInfo[1] = Step(30, 2, 3, 4);
            program.SaveToDisk(_ini, "Programs", "CP_2");

            ControlProgram back = new ControlProgram();
            back.LoadFromDisk(_ini, "Programs", "CP_2");
            Assert.Equal(0x81, back.flags);
            // Compares all eight conditions by their raw bytes, including the six left unset.
            for (int i = 0; i < 8; i++)
                Assert.Equal(program.Conditions[i].RawArray, back.Conditions[i].RawArray);
            Assert.Equal(Level1Gate.GATEVALUE.AND, back.Level1Gates[0].GateType);
            Assert.Equal(0x21, back.Level1Gates[0].GateBitmap);
            Assert.Equal(Level1Gate.GATEVALUE.OR, back.Level1Gates[1].GateType);
            Assert.Equal(0x0C, back.Level1Gates[1].GateBitmap);
            Assert.Equal(Level1Gate.GATEVALUE.OR, back.Level2Gate);
            AssertSameSteps(program.EscInfo, back.EscInfo);
        }

        [Fact]
        public void TypedReadsGiveTheStoredValueOrTheDefault()
        {
            _ini.IniWriteValue("Unit", "Gate", "AND");
            // Count is written twice; the read returns 42, so the second write replaces the first.
            _ini.IniWriteValue("Unit", "Count", "18446744073709551615");
            _ini.IniWriteValue("Unit", "Enabled", "True");
            _ini.IniWriteValue("Unit", "Other", "yes");
            _ini.IniWriteValue("Unit", "Count", "42");

            Assert.Equal(Level1Gate.GATEVALUE.AND, _ini.IniReadEnum("unit", "gate", Level1Gate.GATEVALUE.UNUSED));
            Assert.Equal(42ul, _ini.IniReadULong("Unit", "Count", 7));
            Assert.True(_ini.IniReadBool("Unit", "Enabled", false));
            // A stored "yes" reads false rather than the default of true, so any value that is
            // present decides the result.
            Assert.False(_ini.IniReadBool("Unit", "Other", true));

            Assert.Equal(Level1Gate.GATEVALUE.UNUSED, _ini.IniReadEnum("Unit", "Missing", Level1Gate.GATEVALUE.UNUSED));
            Assert.Equal(7ul, _ini.IniReadULong("Nowhere", "Count", 7));
            Assert.True(_ini.IniReadBool("Unit", "Missing", true));
        }

        [Fact]
        public void MissingKeysAndWrongFieldCountsLoadTheDefaults()
        {
            _ini.IniWriteValue("Bad", "Step", "1,2,3");
            _ini.IniWriteValue("Bad", "Cond", "1,2,3,4,5,6");
            _ini.IniWriteValue("Bad", "Analog", "1,2,3");
            _ini.IniWriteValue("Bad", "Periodic", "1,2,3,4,5,6");

            // Each object starts from non-default values, so the checks prove that loading
            // replaced them.
            Escalation step = Step(1, 1, 1, 1);
            step.LoadFromDisk(_ini, "Bad", "Step");
            // Three fields are too few for a step, so it resets to the values of a new Escalation;
            // a missing key below does the same.
            AssertSameSteps(new[] { new Escalation() }, new[] { step });
            step = Step(1, 1, 1, 1);
            step.LoadFromDisk(_ini, "Bad", "NoSuchStep");
            AssertSameSteps(new[] { new Escalation() }, new[] { step });

            CPCondition cond = new CPCondition();
            cond.PCTrigger = 99;
            cond.LoadFromDisk(_ini, "Bad", "Cond");
            // A condition with the wrong field count loads as 255 followed by four zeros, dropping
            // the PCTrigger of 99.
            Assert.Equal(new byte[] { 255, 0, 0, 0, 0 }, cond.RawArray);

            AnalogAlarm analog = new AnalogAlarm();
            analog.trigger1 = 5;
            analog.LoadFromDisk(_ini, "Bad", "Analog");
            Assert.Equal(0, analog.trigger1);
            // After a failed load, alarm steps hold the default delay of 65535.
            Assert.Equal(65535, analog.escInfo[0].timeDelayS);

            PeriodicAlarm periodic = new PeriodicAlarm();
            periodic.frequency = 3;
            periodic.LoadFromDisk(_ini, "Bad", "Periodic");
            Assert.Equal(0, periodic.frequency);
            Assert.Equal(255, periodic.userId);

            ControlProgram program = new ControlProgram();
            program.flags = 9;
            program.Level2Gate = Level1Gate.GATEVALUE.AND;
            // The Bad section has no CP_0 keys, so flags fall back to 0 and the level 2 gate to
            // UNUSED.
            program.LoadFromDisk(_ini, "Bad", "CP_0");
            Assert.Equal(0, program.flags);
            Assert.Equal(Level1Gate.GATEVALUE.UNUSED, program.Level2Gate);
        }

        [Fact]
        public void AnUnknownEnumNameThrows()
        {
            _ini.IniWriteValue("Programs", "CP_0_L2Gate", "XOR");
            // XOR is not a GATEVALUE name; ControlProgram.LoadFromDisk reads CP_0_L2Gate for the
            // key CP_0 and lets the exception through instead of using the default.
            Assert.Throws<ArgumentException>(() => _ini.IniReadEnum("Programs", "CP_0_L2Gate", Level1Gate.GATEVALUE.UNUSED));
            Assert.Throws<ArgumentException>(() => new ControlProgram().LoadFromDisk(_ini, "Programs", "CP_0"));
        }
    }
}
