// Part of the RTU stand-in (Rtu.cs): the input, output, pulse counter, calibration and data
// logging commands. Point settings that the PC writes are kept per point and returned on reads;
// readings, counts and log records are the unit's own, held as fields.
using System;
using System.Collections.Generic;

namespace PelnoNor.Stubs
{
    public partial class Rtu
    {
        /// <summary>One data-logging record of the unit: its channel, period and raw bytes.</summary>
        public class LogRecord
        {
            public byte Channel;
            public uint Period;
            public byte[] Data;
        }

        private const int DI = 0, DO = 1, AI = 2, AO = 3, PC = 4;

        // Point counts by kind (DI, DO, AI, AO, pulse counters), and the analogue slots fitted.
        public byte[] PointCounts = { 8, 8, 4, 2, 8 };
        public ushort DigitalVirtualCount = 16, AnalogueVirtualCount = 8;
        public byte ExpansionModules, CardType = 1;
        public byte AnalogueInputSlots = PacketHandler.MAX_ANALOGINPUTS, AnalogueOutputSlots = 2;

        // Readings and states.
        public bool[] DigitalInputs = new bool[32];
        public bool[] DigitalOutputs = new bool[32];
        public int[] AnalogueInputs = new int[PacketHandler.MAX_ANALOGINPUTS];
        public int[] AnalogueOutputs = new int[8];
        public uint[] PulseCounts = new uint[PacketHandler.MAX_PULSEINPUTS];
        public List<LogRecord> LogRecords = new List<LogRecord>();
        private readonly Queue<LogRecord> _logReadout = new Queue<LogRecord>();

        /// <summary>
        /// The per-point settings: a read command, the write command that sets it, the bytes it
        /// holds after the point id, and the kind of point.
        /// </summary>
        private static readonly int[][] PointSettings =
        {
            new[] { 0x212, 0x213, 2, DI },     // properties: flags, debounce
            new[] { 0x214, 0x215, 32, DI },    // name
            new[] { 0x216, 0x217, 5, DI },     // logging: interval, event flags
            new[] { 0x222, 0x223, 10, DO },    // properties: flags, pulse on, pulse off, repeats
            new[] { 0x224, 0x225, 32, DO },
            new[] { 0x226, 0x227, 5, DO },
            new[] { 0x232, 0x233, 11, AI },    // properties: flags, scale min, max, mode, window
            new[] { 0x234, 0x235, 40, AI },    // name and units
            new[] { 0x236, 0x237, 17, AI },    // logging: interval, three triggers, flags
            new[] { 0x242, 0x243, 10, AO },    // properties: flags, scale min, max, mode
            new[] { 0x244, 0x245, 40, AO },
            new[] { 0x246, 0x247, 17, AO },
            new[] { 0x256, 0x257, 9, PC },     // logging: interval, trigger, flags
            new[] { 0x330, 0x331, 5, AI },     // calibration: gain, offset
            new[] { 0x340, 0x341, 5, AO },
        };
        private static readonly int[] LoggingSettings = { 0x216, 0x226, 0x236, 0x246, 0x256 };

        private readonly Dictionary<int, byte[]> _pointSettings = new Dictionary<int, byte[]>();

        private bool AnswerIO(int command, Reader req, List<byte> reply)
        {
            foreach (int[] setting in PointSettings)
            {
                if (command == setting[0] || command == setting[1])
                {
                    byte point = req.U8();
                    byte result = (byte)(point < PointCounts[setting[3]] ? 0 : 1);
                    int key = (setting[0] << 8) | point;
                    reply.Add(point);
                    reply.Add(result);
                    if (command == setting[1] && result == 0)
                        _pointSettings[key] = req.Bytes(setting[2]);
                    else if (command == setting[0] && result == 0)
                        reply.AddRange(_pointSettings.ContainsKey(key) ? _pointSettings[key] : new byte[setting[2]]);
                    return true;
                }
            }

            switch (command)
            {
                case 0x200:     // I/O configuration
                    reply.AddRange(new[] { PointCounts[DI], PointCounts[DO], PointCounts[AI], PointCounts[AO],
                        (byte)DigitalVirtualCount, (byte)AnalogueVirtualCount, ExpansionModules });
                    return true;
                case 0x201:     // set the analogue counts; more than the slots fitted fails
                {
                    byte inputs = req.U8(), outputs = req.U8();
                    byte result = (byte)(inputs <= AnalogueInputSlots && outputs <= AnalogueOutputSlots ? 0 : 1);
                    if (result == 0)
                    {
                        PointCounts[AI] = inputs;
                        PointCounts[AO] = outputs;
                    }
                    reply.AddRange(new byte[] { 0, result, CardType });
                    return true;
                }
                case 0x210:     // digital input values
                    return ReadRange(req, reply, DI, (i, count) => Bits(DigitalInputs, i, count));
                case 0x220:
                    return ReadRange(req, reply, DO, (i, count) => Bits(DigitalOutputs, i, count));
                case 0x221:     // write digital outputs: the bits follow the flags, lowest first
                    return WriteRange(req, reply, DO, true, (i, count) =>
                    {
                        byte[] bits = req.Bytes(count / 8 + 1);
                        for (int n = 0; n < count; n++)
                            DigitalOutputs[i + n] = (bits[n / 8] & (1 << (n % 8))) != 0;
                    });
                case 0x230:
                    return ReadRange(req, reply, AI, (i, count) => Words(AnalogueInputs, i, count));
                case 0x240:
                    return ReadRange(req, reply, AO, (i, count) => Words(AnalogueOutputs, i, count));
                case 0x241:
                    return WriteRange(req, reply, AO, true, (i, count) =>
                    {
                        for (int n = 0; n < count; n++)
                            AnalogueOutputs[i + n] = (int)req.U32();
                    });
                case 0x250:     // pulse counts: no flags byte in the request
                    return ReadRange(req, reply, PC, (i, count) => Words(Array.ConvertAll(PulseCounts, v => (int)v), i, count), false);
                case 0x251:
                    return WriteRange(req, reply, PC, false, (i, count) =>
                    {
                        for (int n = 0; n < count; n++)
                            PulseCounts[i + n] = req.U32();
                    });
                case 0x280:     // clear the log records
                    LogRecords.Clear();
                    _logReadout.Clear();
                    return true;
                case 0x281:     // clear the logging configuration of every point
                    foreach (int read in LoggingSettings)
                        for (int point = 0; point < 256; point++)
                            _pointSettings.Remove((read << 8) | point);
                    return true;
                case 0x282:     // read the records between two periods, one a reply
                {
                    uint from = req.U32(), to = req.U32();
                    _logReadout.Clear();
                    foreach (LogRecord record in LogRecords)
                        if (record.Period >= from && record.Period <= to)
                            _logReadout.Enqueue(record);
                    PutNextRecord(reply);
                    return true;
                }
                case 0x28F:     // the next record of the readout
                    PutNextRecord(reply);
                    return true;
                default:
                    return AnswerApplication(command, req, reply);
            }
        }

        /// <summary>A channel, its last period and the record bytes; channel 0xFF when none is left.</summary>
        private void PutNextRecord(List<byte> reply)
        {
            if (_logReadout.Count == 0)
            {
                reply.Add(0xFF);
                return;
            }
            LogRecord record = _logReadout.Dequeue();
            reply.Add(record.Channel);
            PutU32(reply, record.Period);
            reply.AddRange(record.Data);
        }

        /// <summary>Start, end, result, then the points' values when the range is valid.</summary>
        private bool ReadRange(Reader req, List<byte> reply, int kind, Func<int, int, List<byte>> values, bool hasFlags = true)
        {
            byte start = req.U8(), end = req.U8();
            if (hasFlags)
                req.U8();
            byte result = (byte)(start <= end && end < PointCounts[kind] ? 0 : 1);
            reply.AddRange(new[] { start, end, result });
            if (result == 0)
                reply.AddRange(values(start, end - start + 1));
            return true;
        }

        private bool WriteRange(Reader req, List<byte> reply, int kind, bool hasFlags, Action<int, int> take)
        {
            byte start = req.U8(), end = req.U8();
            if (hasFlags)
                req.U8();
            byte result = (byte)(start <= end && end < PointCounts[kind] ? 0 : 1);
            if (result == 0)
                take(start, end - start + 1);
            reply.AddRange(new[] { start, end, result });
            return true;
        }

        /// <summary>The points' states as bits, each byte filled from its lowest bit.</summary>
        private static List<byte> Bits(bool[] states, int start, int count)
        {
            List<byte> bytes = new List<byte>(new byte[(count + 7) / 8]);
            for (int n = 0; n < count; n++)
                if (states[start + n])
                    bytes[n / 8] |= (byte)(1 << (n % 8));
            return bytes;
        }

        /// <summary>The points' values, 32 bits each.</summary>
        private static List<byte> Words(int[] values, int start, int count)
        {
            List<byte> bytes = new List<byte>();
            for (int n = 0; n < count; n++)
                PutU32(bytes, (uint)values[start + n]);
            return bytes;
        }
    }
}
