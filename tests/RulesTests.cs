using System;
using System.Collections.Generic;
using PelnoNor;
using Xunit;

namespace PelnoNor.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CPConditionPacksTypeAndPointInTheFirstByte()
        {
            CPCondition c = new CPCondition();
            Assert.Equal(CPCondition.CONDITIONTYPE.Unused, c.Condition);

            c.Condition = CPCondition.CONDITIONTYPE.AI_Between;
            c.PointNumber = 2;
            Assert.Equal(0x32, c.RawArray[0]);
            Assert.Equal(CPCondition.CONDITIONTYPE.AI_Between, c.Condition);
            Assert.Equal(2, c.PointNumber);

            // Setting the type again clears the point; the time shares the low nibble.
            c.Condition = CPCondition.CONDITIONTYPE.At_Time;
            c.AtTime = CPCondition.CONDITIONTIME.QuarterTo;
            Assert.Equal(0x74, c.RawArray[0]);
            Assert.Equal(CPCondition.CONDITIONTIME.QuarterTo, c.AtTime);

            // Setting it back to Unused stores the unused marker, not a shifted type.
            c.Condition = CPCondition.CONDITIONTYPE.Unused;
            Assert.Equal(CPCondition.CONDITIONTYPE.Unused, c.Condition);
            Assert.Equal(0xFF, c.RawArray[0]);
        }

        [Fact]
        public void CPConditionTriggersShareTheFourTriggerBytesBigEndian()
        {
            CPCondition c = new CPCondition();
            c.AITrigger1 = 300;
            c.AITrigger2 = 0x1234;
            Assert.Equal(new byte[] { 0xFF, 0x01, 0x2C, 0x12, 0x34 }, c.RawArray);
            Assert.Equal(0x012C1234u, c.PCTrigger);

            c.PCTrigger = 65536;
            Assert.Equal(new byte[] { 0x00, 0x01, 0x00, 0x00 }, new[] { c.RawArray[1], c.RawArray[2], c.RawArray[3], c.RawArray[4] });

            c.DITrigger = 7;
            Assert.Equal(7u, c.PCTrigger);

            c.RawArray = new byte[] { 0x51, 9, 8, 7, 6, 99 };
            Assert.Equal(CPCondition.CONDITIONTYPE.PC_Below, c.Condition);
            Assert.Equal(new byte[] { 0x51, 9, 8, 7, 6 }, c.RawArray);
        }

        [Fact]
        public void CRC16IsCcittFalse()
        {
            byte[] check = System.Text.Encoding.ASCII.GetBytes("x123456789");
            Assert.Equal(0x29B1, CRC16.Make(ref check, 1, 9));
        }

        [Fact]
        public void EscalationStateSplitsFlagsAndEscalationNumber()
        {
            EscalationState s = new EscalationState();
            Assert.True(s.IsDisabled);
            s.escalationState = 0xD1;
            Assert.Equal(3, s.escalationNo);
            Assert.Equal(0x11, s.stateFlags);
            Assert.False(s.IsDisabled);
            Assert.True(s.IsActive);

            s.escalationState = 0x40;
            Assert.Equal(1, s.escalationNo);
            Assert.True(s.IsDisabled);
            Assert.False(s.IsActive);
        }

        [Fact]
        public void EscalationSettersForceOutOfRangeValues()
        {
            Escalation e = new Escalation();
            e.userId = 9;
            Assert.Equal(9, e.userId);
            e.userId = 12;
            Assert.Equal(255, e.userId);
            e.userId = 255;
            Assert.Equal(255, e.userId);

            e.RTUAction = 4;
            Assert.Equal(4, e.RTUAction);
            e.RTUAction = 5;
            Assert.Equal(0, e.RTUAction);

            e.RTUDigitalOutputId = 7;
            Assert.Equal(7, e.RTUDigitalOutputId);
            e.RTUDigitalOutputId = 8;
            Assert.Equal(0, e.RTUDigitalOutputId);
        }

        [Fact]
        public void EnumUtilsMapsDescriptionsBothWays()
        {
            Assert.Equal("Hope Radio", EnumUtils.stringValueOf(PacketHandler.ePeripheralType.Hope));
            Assert.Equal("OR", EnumUtils.stringValueOf(Level1Gate.GATEVALUE.OR));
            Assert.Equal(PacketHandler.eAnalogMode.mA420, EnumUtils.enumValueOf("4 - 20mA", typeof(PacketHandler.eAnalogMode)));
            Assert.Equal(Level1Gate.GATEVALUE.AND, EnumUtils.enumValueOf("AND", typeof(Level1Gate.GATEVALUE)));

            // A member with a description is not found by its name.
            Assert.Throws<ArgumentException>(() => EnumUtils.enumValueOf("mA420", typeof(PacketHandler.eAnalogMode)));
            Assert.Throws<ArgumentException>(() => EnumUtils.enumValueOf("Carrier pigeon", typeof(PacketHandler.eServiceProvider)));
        }

        [Fact]
        public void SubByteListSlicesOrReturnsTheWholeList()
        {
            List<byte> ten = new List<byte> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            Assert.Equal(new byte[] { 2, 3, 4 }, ByteListHelper.SubByteList(ten, 2, 3));
            Assert.Equal(new byte[] { 7, 8, 9 }, ByteListHelper.SubByteList(ten, 7));
            Assert.Empty(ByteListHelper.SubByteList(ten, 10));
            Assert.Empty(ByteListHelper.SubByteList(new List<byte>(), 0, 1));
            // A length not smaller than the list gives everything from the start on.
            Assert.Equal(new byte[] { 4, 5, 6, 7, 8, 9 }, ByteListHelper.SubByteList(ten, 4, 10));
            Assert.Equal(10, ten.Count);
        }
    }
}
