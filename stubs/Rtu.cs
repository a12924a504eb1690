// Stand-in for the remote telemetry unit on the far end of the USB serial adapter. It checks each
// request's CRC, answers each command with the layout that the library's matching Internal_*
// handler parses, keeps what writes send and returns it on reads, and holds as plain fields what
// only a unit produces (clock, health, identity, logs, ...), which a test or the example sets.
// It can stay silent, and the adapter under it can be unplugged.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace PelnoNor.Stubs
{
    public partial class Rtu : IDisposable
    {
        /// <summary>A request as the unit received it.</summary>
        public class Request
        {
            public int Command;
            public byte[] Payload;
            public DateTime At;
        }

        private const int HeaderSize = 24;
        private const int LogSegmentSize = 100;

        private readonly UsbSerialAdapter _adapter;
        private readonly Thread _thread;
        private volatile bool _running = true;
        private readonly List<byte> _input = new List<byte>();
        private readonly List<Request> _requests = new List<Request>();
        private readonly byte[] _address = { 0x00, 0x00, 0x51, 0x48, 0x00, 0x01 };

        /// <summary>When set, requests are taken in but never answered.</summary>
        public volatile bool Silent;

        // Identity and system state.
        public byte FirmwareMajor = 2, FirmwareMinor = 5, HardwareVersion = 0x48;
        public uint SerialNumber = 0x010203;
        public byte PeripheralType = (byte)PacketHandler.ePeripheralType.Serial;
        public byte ApplicationType = (byte)PacketHandler.eApplicationType.Generic;
        public string Name = "";
        public DateTime Clock = new DateTime(2026, 1, 1);
        public byte HealthFlags;
        public ushort HeartbeatFlags;
        public byte ClockFlags;
        public byte[] DaylightRule = new byte[6];
        public int UserDefaultsCount;

        // Workshop state.
        public uint RunHoursTenths;
        public List<byte> ErrorLog = new List<byte>();
        public byte CalibrationDirection;
        public uint CalibrationPeriod;
        public string Diagnostics = "";

        public Rtu(UsbSerialAdapter adapter)
        {
            _adapter = adapter;
            _thread = new Thread(Run) { IsBackground = true, Name = "Rtu" };
            _thread.Start();
        }

        /// <summary>Every request received so far, oldest first.</summary>
        public List<Request> Requests
        {
            get { lock (_requests) return new List<Request>(_requests); }
        }

        private void Run()
        {
            byte[] buffer = new byte[4096];
            while (_running)
            {
                int n = _adapter.Read(buffer, 20);
                for (int i = 0; i < n; i++)
                    _input.Add(buffer[i]);
                byte[] frame;
                while ((frame = NextFrame()) != null)
                    Handle(frame);
            }
        }

        /// <summary>Takes the next whole frame with a good CRC off the input; bad ones are dropped.</summary>
        private byte[] NextFrame()
        {
            while (true)
            {
                while (_input.Count >= 3 && !(_input[0] == 0x02 && _input[1] == 0x16 && _input[2] == 0x3C))
                    _input.RemoveAt(0);
                if (_input.Count < HeaderSize)
                    return null;
                int length = (_input[20] << 8) | _input[21];
                int total = HeaderSize + length;
                if (_input.Count < total)
                    return null;
                byte[] frame = _input.GetRange(0, total).ToArray();
                _input.RemoveRange(0, total);
                ushort crc = CRC16.Make(ref frame, 3, total - 5);
                if (frame[total - 2] == (crc >> 8) && frame[total - 1] == (crc & 0xFF))
                    return frame;
                Console.WriteLine("RTU: request with a bad CRC dropped");
            }
        }

        private void Handle(byte[] frame)
        {
            Request request = new Request();
            request.Command = (frame[22] << 8) | frame[23];
            request.Payload = new byte[frame.Length - HeaderSize - 2];
            Array.Copy(frame, HeaderSize, request.Payload, 0, request.Payload.Length);
            request.At = DateTime.Now;
            lock (_requests) _requests.Add(request);

            List<byte> reply = new List<byte>();
            bool answer;
            try
            {
                lock (this)
                    answer = Answer(request.Command, new Reader(request.Payload), reply);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine("RTU: request 0x{0:X4} too short, not answered", request.Command);
                return;
            }
            if (answer && !Silent)
                _adapter.Write(Frame(frame, reply));
        }

        /// <summary>The reply frame: the request's header with the addresses swapped, then the payload and CRC.</summary>
        private byte[] Frame(byte[] request, List<byte> payload)
        {
            byte[] frame = new byte[HeaderSize + payload.Count + 2];
            Array.Copy(request, frame, HeaderSize);
            Array.Copy(request, 11, frame, 5, 6);
            Array.Copy(_address, 0, frame, 11, 6);
            frame[18] = 0;
            frame[20] = (byte)((payload.Count + 2) >> 8);
            frame[21] = (byte)(payload.Count + 2);
            payload.CopyTo(frame, HeaderSize);
            ushort crc = CRC16.Make(ref frame, 3, frame.Length - 5);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        /// <summary>
        /// Acts on one request and fills in the reply's payload; false when the command gets no
        /// reply.
        /// </summary>
        private bool Answer(int command, Reader req, List<byte> reply)
        {
            switch (command)
            {
                case 0x0000:    // hello
                    return true;
                case 0x0001:    // heartbeat
                    HeartbeatFlags = req.U16();
                    PutTime(reply, Clock);
                    reply.Add(HealthFlags);
                    return true;
                case 0x0002:    // fixed system information
                    reply.Add(FirmwareMajor);
                    reply.Add(FirmwareMinor);
                    reply.Add(HardwareVersion);
                    reply.Add((byte)(SerialNumber >> 16));
                    reply.Add((byte)(SerialNumber >> 8));
                    reply.Add((byte)SerialNumber);
                    reply.Add(PeripheralType);
                    reply.Add(ApplicationType);
                    PutText(reply, Name, PacketHandler.MAX_RTUNAME);
                    return true;
                case 0x0004:    // set the clock
                    Clock = new DateTime(1970, 1, 1).AddSeconds(req.U32());
                    ClockFlags = req.U8();
                    DaylightRule = req.Bytes(6);
                    return true;
                case 0x0005:    // set the name
                    Name = req.Text(PacketHandler.MAX_RTUNAME);
                    return true;
                case 0x0006:    // user factory defaults: no reply
                    UserDefaultsCount++;
                    Name = "";
                    return false;
                case 0x0100:    // set run hours
                    RunHoursTenths = req.U32();
                    return true;
                case 0x0101:    // read run hours
                    PutU32(reply, RunHoursTenths);
                    return true;
                case 0x0102:    // clear the error log
                    ErrorLog.Clear();
                    return true;
                case 0x0103:    // read a segment of the error log
                {
                    byte segment = req.U8();
                    int lastSegment = Math.Max(0, (ErrorLog.Count - 1) / LogSegmentSize);
                    int start = Math.Min(ErrorLog.Count, segment * LogSegmentSize);
                    int count = Math.Min(LogSegmentSize, ErrorLog.Count - start);
                    reply.Add(0);
                    reply.Add(segment);
                    reply.Add((byte)lastSegment);
                    reply.AddRange(ErrorLog.GetRange(start, count));
                    return true;
                }
                case 0x0104:    // set the clock calibration
                    CalibrationDirection = req.U8();
                    CalibrationPeriod = req.U32();
                    return true;
                case 0x0105:    // read the clock calibration
                    reply.Add(CalibrationDirection);
                    PutU32(reply, CalibrationPeriod);
                    return true;
                case 0x0106:    // workshop factory defaults for an application type: no reply
                    ApplicationType = req.U8();
                    Name = "";
                    return false;
                case 0x0107:    // diagnostics text
                    PutU16(reply, (ushort)Diagnostics.Length);
                    reply.AddRange(Encoding.ASCII.GetBytes(Diagnostics));
                    return true;
                default:
                    return AnswerIO(command, req, reply);
            }
        }

        // Big-endian writers for reply payloads.
        private static void PutU16(List<byte> reply, ushort value)
        {
            reply.Add((byte)(value >> 8));
            reply.Add((byte)value);
        }

        private static void PutU32(List<byte> reply, uint value)
        {
            reply.Add((byte)(value >> 24));
            reply.Add((byte)(value >> 16));
            reply.Add((byte)(value >> 8));
            reply.Add((byte)value);
        }

        private static void PutTime(List<byte> reply, DateTime time)
        {
            PutU32(reply, (uint)(time - new DateTime(1970, 1, 1)).TotalSeconds);
        }

        /// <summary>A fixed-width text field, cut or padded with zeros.</summary>
        private static void PutText(List<byte> reply, string text, int width)
        {
            for (int i = 0; i < width; i++)
                reply.Add(i < text.Length ? (byte)text[i] : (byte)0);
        }

        /// <summary>Reads a request's payload in order, big-endian.</summary>
        private class Reader
        {
            private readonly byte[] _data;
            private int _pos;

            public Reader(byte[] data) { _data = data; }

            public byte U8() { return _data[_pos++]; }
            public ushort U16() { return (ushort)((U8() << 8) | U8()); }
            public uint U32() { return ((uint)U16() << 16) | U16(); }

            public byte[] Bytes(int count)
            {
                byte[] bytes = new byte[count];
                Array.Copy(_data, _pos, bytes, 0, count);
                _pos += count;
                return bytes;
            }

            public byte[] Rest() { return Bytes(_data.Length - _pos); }

            public string Text(int width)
            {
                string text = Encoding.ASCII.GetString(Bytes(width));
                int end = text.IndexOf('\0');
                return end < 0 ? text : text.Substring(0, end);
            }
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
        }
    }
}
