// Part of the RTU stand-in (Rtu.cs): the peripheral, link layer, protocol and application
// (address book, alarms, control programs, peer-to-peer) commands. Settings that the PC writes
// are kept and returned on reads; alarm states, modem type and the like are the unit's own,
// held as fields.
using System;
using System.Collections.Generic;

namespace PelnoNor.Stubs
{
    public partial class Rtu
    {
        private const int Programs = 5, NoPoint = -1;
        private const int Uarts = 3;

        // Peripherals and links, one entry a UART.
        public uint[] BaudRates = { 9600, 9600, 57600 };
        public byte[] LinkLayers = new byte[Uarts];
        public byte[] Protocols = new byte[Uarts];
        public byte ModemType = (byte)PacketHandler.eModemType.GC864Q;
        /// <summary>Older units end the GPRS reply after the TCP port.</summary>
        public bool ExtendedGprsReply = true;
        /// <summary>The peripheral behind the unit: answers the bytes forwarded to it; none when null.</summary>
        public Func<byte[], byte[]> Peripheral;
        public byte P2PFlags;
        public byte[] P2PChannels = new byte[6];
        public byte LegacyAddress;
        public ushort ProtocolMask;
        public List<byte> TestedUsers = new List<byte>();

        // Alarm and control program states: a state byte and its time in seconds.
        public byte[] DigitalAlarmStates = new byte[32];
        public ushort[] DigitalAlarmTimes = new ushort[32];
        /// <summary>Trigger 1 then trigger 2 of each analogue input.</summary>
        public byte[] AnalogueAlarmStates = new byte[2 * PacketHandler.MAX_ANALOGINPUTS];
        public ushort[] AnalogueAlarmTimes = new ushort[2 * PacketHandler.MAX_ANALOGINPUTS];
        public byte[] PulseLevels = new byte[PacketHandler.MAX_PULSEINPUTS];
        /// <summary>Trigger 1 then trigger 2 of each pulse counter.</summary>
        public byte[] PulseAlarmStates = new byte[2 * PacketHandler.MAX_PULSEINPUTS];
        public ushort[] PulseAlarmTimes = new ushort[2 * PacketHandler.MAX_PULSEINPUTS];
        public byte[] ProgramStates = new byte[PacketHandler.MAX_CONTROLPROGRAMS];
        public ushort[] ProgramTimes = new ushort[PacketHandler.MAX_CONTROLPROGRAMS];
        public byte[] ProgramConditionStates = new byte[PacketHandler.MAX_CONTROLPROGRAMS];

        /// <summary>
        /// Settings whose reads answer a status byte, then the bytes the write sent after its point
        /// or program id (if any): read command, write command, length, what the id numbers.
        /// </summary>
        private static readonly int[][] StatusSettings =
        {
            new[] { 0x450, 0x451, 5, NoPoint },     // Hope radio: power, sequence, RSSI, site, radio
            new[] { 0x540, 0x541, 1, NoPoint },     // serial board mode
            new[] { 0x550, 0x551, 1, NoPoint },     // Hope customer frame
            new[] { 0xF100, 0xF101, 6, NoPoint },   // ECAN: well level, maximum and minimum pressure
            new[] { 0xF400, 0xF401, 390, NoPoint }, // address book: ten users of name, number, flags
            new[] { 0xF410, 0xF411, 23, DI },       // digital alarm: flags, escalations, acknowledge
            new[] { 0xF420, 0xF421, 1, DI },        // digital control options
            new[] { 0xF430, 0xF431, 61, AI },       // analogue alarms: two alarms, periodic alarm
            new[] { 0xF440, 0xF441, 1, AI },        // analogue control options
            new[] { 0xF450, 0xF451, 60, PC },       // pulse alarms: two alarms, periodic, reset flags
            new[] { 0xF462, 0xF463, 66, Programs }, // control program configuration
        };

        private readonly Dictionary<int, byte[]> _settings = new Dictionary<int, byte[]>();

        private byte[] Setting(int read, int id, int length)
        {
            int key = (read << 8) | id;
            return _settings.ContainsKey(key) ? _settings[key] : new byte[length];
        }

        private int IdLimit(int kind)
        {
            return kind == Programs ? PacketHandler.MAX_CONTROLPROGRAMS : PointCounts[kind];
        }

        private bool AnswerApplication(int command, Reader req, List<byte> reply)
        {
            foreach (int[] setting in StatusSettings)
            {
                if (command == setting[0] || command == setting[1])
                {
                    int id = setting[3] == NoPoint ? 0 : req.U8();
                    byte status = (byte)(setting[3] == NoPoint || id < IdLimit(setting[3]) ? 0 : 1);
                    reply.Add(status);
                    if (command == setting[1] && status == 0)
                        _settings[(setting[0] << 8) | id] = req.Bytes(setting[2]);
                    else if (command == setting[0] && status == 0)
                        reply.AddRange(Setting(setting[0], id, setting[2]));
                    return true;
                }
            }

            switch (command)
            {
                case 0x400:     // baud rates of the user ports
                    foreach (uint rate in BaudRates)
                        PutU32(reply, rate);
                    return true;
                case 0x401:
                {
                    byte uart = req.U8();
                    uint rate = req.U32();
                    reply.Add((byte)(uart < Uarts ? 0 : 1));
                    if (uart < Uarts)
                        BaudRates[uart] = rate;
                    return true;
                }
                case 0x580:     // forward to the peripheral and return its answer
                {
                    req.U16();
                    byte[] answer = Peripheral == null ? null : Peripheral(req.Rest());
                    reply.Add((byte)(answer == null ? 1 : 0));
                    if (answer != null)
                        reply.AddRange(answer);
                    return true;
                }
                case 0x600:
                    reply.AddRange(LinkLayers);
                    return true;
                case 0x601:
                    return SetPerUart(req, reply, LinkLayers);
                case 0x610:     // SMS: modem, provider, call centre, balance message and number
                {
                    byte uart = req.U8();
                    reply.Add((byte)(uart < Uarts ? 0 : 1));
                    if (uart < Uarts)
                    {
                        reply.Add(ModemType);
                        reply.AddRange(Setting(0x610, uart, 27));
                    }
                    return true;
                }
                case 0x611:
                    return StorePerUart(req, reply, 0x610, 27);
                case 0x620:     // GPRS: address, port, modem, authentication, APN, user, password
                {
                    byte uart = req.U8();
                    reply.Add((byte)(uart < Uarts ? 0 : 1));
                    if (uart < Uarts)
                    {
                        byte[] gprs = Setting(0x620, uart, 79);
                        reply.AddRange(new ArraySegment<byte>(gprs, 0, 6));
                        if (ExtendedGprsReply)
                        {
                            reply.Add(ModemType);
                            reply.AddRange(new ArraySegment<byte>(gprs, 6, 73));
                        }
                    }
                    return true;
                }
                case 0x621:
                    return StorePerUart(req, reply, 0x620, 79);
                case 0x800:
                    reply.AddRange(Protocols);
                    return true;
                case 0x801:
                    return SetPerUart(req, reply, Protocols);
                case 0x820:     // peer-to-peer: failsafe outputs, retries, poll interval, channels
                    reply.Add(0);
                    reply.AddRange(Setting(0x820, 0, 5));
                    reply.AddRange(P2PChannels);
                    return true;
                case 0x821:
                    P2PFlags = req.U8();
                    _settings[0x820 << 8] = req.Bytes(5);
                    reply.Add(0);
                    return true;
                case 0x830:
                    reply.Add(LegacyAddress);
                    return true;
                case 0x831:
                    LegacyAddress = req.U8();
                    return true;
                case 0x900:
                    reply.Add(0);
                    PutU16(reply, ProtocolMask);
                    return true;
                case 0x901:
                    ProtocolMask = req.U16();
                    return true;
                case 0xF402:    // test a user: only one with a name can be sent to
                {
                    byte user = req.U8();
                    bool named = user < PacketHandler.MAX_ADDRESSBOOK_ENTRIES && Setting(0xF400, 0, 390)[user * 39] != 0;
                    if (named)
                        TestedUsers.Add(user);
                    reply.Add((byte)(named ? 0 : 1));
                    return true;
                }
                case 0xF412:    // digital alarm states
                    reply.Add(0);
                    for (int i = 0; i < PointCounts[DI]; i++)
                        PutState(reply, DigitalAlarmStates[i], DigitalAlarmTimes[i]);
                    return true;
                case 0xF432:    // analogue readings, then both triggers' states of each input
                    reply.Add(0);
                    for (int i = 0; i < PacketHandler.MAX_ANALOGINPUTS; i++)
                        PutU16(reply, (ushort)AnalogueInputs[i]);
                    for (int i = 0; i < 2 * PacketHandler.MAX_ANALOGINPUTS; i++)
                        PutState(reply, AnalogueAlarmStates[i], AnalogueAlarmTimes[i]);
                    return true;
                case 0xF452:    // each counter: level bitmap, count, both triggers' states
                    reply.Add(0);
                    for (int i = 0; i < PacketHandler.MAX_PULSEINPUTS; i++)
                    {
                        reply.Add(PulseLevels[i]);
                        PutU32(reply, PulseCounts[i]);
                        PutState(reply, PulseAlarmStates[2 * i], PulseAlarmTimes[2 * i]);
                        PutState(reply, PulseAlarmStates[2 * i + 1], PulseAlarmTimes[2 * i + 1]);
                    }
                    return true;
                case 0xF460:    // control program name
                {
                    byte program = req.U8();
                    byte status = (byte)(program < PacketHandler.MAX_CONTROLPROGRAMS ? 0 : 1);
                    reply.Add(status);
                    if (status == 0)
                    {
                        reply.Add(program);
                        reply.AddRange(Setting(0xF460, program, PacketHandler.MAX_POINTNAME));
                    }
                    return true;
                }
                case 0xF461:
                {
                    byte program = req.U8();
                    byte status = (byte)(program < PacketHandler.MAX_CONTROLPROGRAMS ? 0 : 1);
                    if (status == 0)
                        _settings[(0xF460 << 8) | program] = req.Bytes(PacketHandler.MAX_POINTNAME);
                    reply.Add(status);
                    return true;
                }
                case 0xF464:    // control program states
                    reply.Add(0);
                    for (int i = 0; i < PacketHandler.MAX_CONTROLPROGRAMS; i++)
                    {
                        PutState(reply, ProgramStates[i], ProgramTimes[i]);
                        reply.Add(ProgramConditionStates[i]);
                    }
                    return true;
                case 0xF470:    // peer-to-peer mode: answered as written, with no status byte
                    reply.AddRange(Setting(0xF470, 0, 12));
                    return true;
                case 0xF471:    // the reply is the enable flag
                {
                    byte[] mode = req.Bytes(12);
                    _settings[0xF470 << 8] = mode;
                    reply.Add(mode[0]);
                    return true;
                }
                default:
                    Console.WriteLine("RTU: command 0x{0:X4} not known", command);
                    return false;
            }
        }

        private static void PutState(List<byte> reply, byte state, ushort seconds)
        {
            reply.Add(state);
            PutU16(reply, seconds);
        }

        private static bool SetPerUart(Reader req, List<byte> reply, byte[] perUart)
        {
            byte uart = req.U8(), value = req.U8();
            reply.Add((byte)(uart < Uarts ? 0 : 1));
            if (uart < Uarts)
                perUart[uart] = value;
            return true;
        }

        private bool StorePerUart(Reader req, List<byte> reply, int read, int length)
        {
            byte uart = req.U8();
            reply.Add((byte)(uart < Uarts ? 0 : 1));
            if (uart < Uarts)
                _settings[(read << 8) | uart] = req.Bytes(length);
            return true;
        }
    }
}
