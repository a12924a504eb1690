/*
 * Builds outgoing command packets for a serial link and sends them one at a time from a queue.
 * Each Send method calls BuildPacketStart to write the fixed header into the shared _packetBuffer
 * and set _pktPos, appends payload fields through the BuildPacketAdd helpers, and finishes with
 * BuildPacketSendData, which fills in the length, appends a CRC, copies the bytes out and queues
 * them. ProcessQueue writes the next queued packet only while mPortState is IDLE, then moves to
 * WAIT_REPLY or DELAY and stores that packet's timeout, user data and command id. Because
 * _packetBuffer, _pktPos and mSeqNo are shared, each packet must be built from start to send
 * before another build begins.
 */
using System;
using System.Timers;
using System.Collections;
using System.Globalization;
using System.Threading;


namespace PelnoNor
{

	public partial class PacketHandler
	{
		// Maximum Packet Size
		private const int MAX_PACKET_SIZE = 1500;

		// Packet Header Size
		private const int PACKET_HEAD_SIZE = 24;

		// Sync characters of the packet
		private const int PACKET_SYNC_1 = 0x02;
		private const int PACKET_SYNC_2 = 0x16;
		private const int PACKET_SYNC_3 = 0x3C;

		// Positions of items in the packet	header
		private const int POS_SYNC = 0;
		/// <summary>
		/// Header layout: three sync bytes at 0–2, then version, time to live, a 6-byte destination
		/// address (5–10), a 6-byte source address (11–16), delivery flags, error flags, sequence
		/// number, and a 2-byte big-endian length at 20–21. The command and subcommand bytes come
		/// next, and message data starts at 24.
		/// </summary>
		private const int POS_VER = 3;
		private const int POS_TTL = 4;
		private const int POS_DEST_ADDR = 5;
		private const int POS_SOURCE_ADDR = 11;
		private const int POS_DELIVERY_FLAGS = 17;
		private const int POS_ERROR_FLAGS = 18;
		private const int POS_SEQNO = 19;
		private const int POS_LENHI = 20;
		private const int POS_LENLO = 21;
		/// <summary>
		/// POS_PAYLOAD equals POS_CMD, so the length written by BuildPacketSendData counts the two
		/// command bytes as payload. A heartbeat with a 2-byte flag word therefore has length 4.
		/// </summary>
		private const int POS_PAYLOAD = 22;
		private const int POS_CMD = 22;
		private const int POS_SUBCMD = 23;
		private const int POS_MSG_START = 24;


		// Some datastructure definitions
		public const int MAX_RTUNAME = 50;
		public const int MAX_POINTNAME = 32;
		public const int MAX_SCALEUNITSNAME = 8;
		public const int MAX_ADDRESSBOOK_ENTRIES = 10;

		public const int MAX_USERNAME = 30;

		public const int MAX_ESCALATIONS = 4;

		public const int MAX_ANALOGALARMS = 2;
		public const int MAX_PULSEALARMS = 2;
		public const int MAX_PULSEINPUTS = 8;

		public const int MAX_CONTROLPROGRAMS = 4;

		public const int MAX_ANALOGINPUTS = 4;
		// Flags
		private const int ERRFLAG_NO_ERROR = 0;


		public const int MAX_SMS_SERVICE_CENTER_LEN = 20;

		// Some Constants
		private const int VER_NO = 1;
		private const int TIME_TO_LIVE = 5;
		// Reply timeouts in 100 ms timer ticks
		private const int DEFAULT_TIMEOUT = 10;
		private const int EXTENDED_TIMEOUT = 50;

		// System Packets
		private const int SYS_CMD_HELLO =		0;
		private const int SYS_CMD_HEARTBEAT =	1;
		private const int SYS_CMD_FIXED_SYSTEM = 2;
		private const int SYS_CMD_VARIABLE_SYSTEM = 3;
		private const int SYS_CMD_SET_RTC = 4;
		private const int SYS_CMD_SET_RTUNAME = 5;
		private const int SYS_CMD_USER_DEFAULTS = 6;

		// System Packets (Workshop)
		private const int WSYS_CMD_SET_RUN_HRS =	0x100;
		private const int WSYS_CMD_GET_RUN_HRS =	0x101;
		private const int WSYS_CMD_CLEAR_ERRLOG =	0x102;
		private const int WSYS_CMD_READ_ERRLOG =	0x103;
		private const int WSYS_CMD_WRITE_RTC_CAL =	0x104;
		private const int WSYS_CMD_READ_RTC_CAL =	0x105;
		private const int WSYS_CMD_WKS_DEFAULTS =	0x106;
		private const int WSYS_CMD_GET_DIAGS =		0x107;

		// I/O Packet Commands
		private const int IO_CMD_READ_IO_CFG = 0x200;
		private const int IO_CMD_WRITE_IO_CFG = 0x201;

		private const int IO_CMD_READ_DI_VALUES = 0x210;
		private const int IO_CMD_READ_DI_PROPS = 0x212;
		private const int IO_CMD_WRITE_DI_PROPS = 0x213;
		private const int IO_CMD_READ_DI_NAME = 0x214;
		private const int IO_CMD_WRITE_DI_NAME = 0x215;
		private const int IO_CMD_READ_DI_LOGGING_CONF = 0x216;
		private const int IO_CMD_WRITE_DI_LOGGING_CONF = 0x217;

		private const int IO_CMD_READ_DO_VALUES = 0x220;
		private const int IO_CMD_WRITE_DO_VALUES = 0x221;
		private const int IO_CMD_READ_DO_PROPS = 0x222;
		private const int IO_CMD_WRITE_DO_PROPS = 0x223;
		
		private const int IO_CMD_READ_DO_NAME = 0x224;
		private const int IO_CMD_WRITE_DO_NAME = 0x225;
		private const int IO_CMD_READ_DO_LOGGING_CONF = 0x226;
		private const int IO_CMD_WRITE_DO_LOGGING_CONF = 0x227;

		private const int IO_CMD_READ_AI_VALUES = 0x230;
		private const int IO_CMD_READ_AI_PROPS = 0x232;
		private const int IO_CMD_WRITE_AI_PROPS = 0x233;
		
		private const int IO_CMD_READ_AI_NAME = 0x234;
		private const int IO_CMD_WRITE_AI_NAME = 0x235;
		private const int IO_CMD_READ_AI_LOGGING_CONF = 0x236;
		private const int IO_CMD_WRITE_AI_LOGGING_CONF = 0x237;

		private const int IO_CMD_READ_AO_VALUES = 0x240;
		private const int IO_CMD_WRITE_AO_VALUES = 0x241;
		private const int IO_CMD_READ_AO_PROPS = 0x242;
		private const int IO_CMD_WRITE_AO_PROPS = 0x243;
		
		private const int IO_CMD_READ_AO_NAME = 0x244;
		private const int IO_CMD_WRITE_AO_NAME = 0x245;
		private const int IO_CMD_READ_AO_LOGGING_CONF = 0x246;
		private const int IO_CMD_WRITE_AO_LOGGING_CONF = 0x247;


		private const int IO_CMD_READ_PULSE_COUNT = 0x250;
		private const int IO_CMD_WRITE_PULSE_COUNT = 0x251;

		private const int IO_CMD_READ_PC_LOGGING_CONF = 0x256;
		private const int IO_CMD_WRITE_PC_LOGGING_CONF = 0x257;

		private const int IO_CMD_CLEAR_DATALOG_RECORDS = 0x280;
		private const int IO_CMD_CLEAR_DATALOG_CONF = 0x281;
		private const int IO_CMD_READ_DATALOG_BY_PERIOD = 0x282;

		// sub command for IO_CMD_READ_DATALOG_BY_PERIOD
		private const int IO_CMD_READ_DATALOG_CONTINUE = 0x28F;

		private const int WIO_CMD_READ_AI_CAL = 0x330;
		private const int WIO_CMD_WRITE_AI_CAL = 0x331;
		private const int WIO_CMD_READ_AO_CAL = 0x340;
		private const int WIO_CMD_WRITE_AO_CAL = 0x341;

		// Peripheral Commands
		private const int PRP_CMD_READ_CFG = 0x400;
		private const int PRP_CMD_WRITE_CFG = 0x401;

		private const int PRP_CMD_HP_READ_CFG = 0x450;
		private const int PRP_CMD_HP_WRITE_CFG = 0x451;

		private const int WPRP_CMD_SC_READ_CFG =	0x540;
		private const int WPRP_CMD_SC_WRITE_CFG =	0x541;

		private const int WPRP_CMD_HP_READ_CUST =	0x550;
		private const int WPRP_CMD_HP_WRITE_CUST =	0x551;

		// Sub Command, Send HEX packet
		private const int WPRP_CMD_FORWARD =		0x580;

		// Link Layer Comamnds
		private const int LL_CMD_READ_CFG =			0x600;
		private const int LL_CMD_WRITE_CFG =		0x601;
		private const int LL_CMD_READ_SMS_CFG =		0x610;
		private const int LL_CMD_WRITE_SMS_CFG =	0x611;
		private const int LL_CMD_READ_GPRS_CFG =	0x620;
		private const int LL_CMD_WRITE_GPRS_CFG =	0x621;

	
		private const int PRT_CMD_READ_CFG =		0x800;
		private const int PRT_CMD_WRITE_CFG =		0x801;
		private const int PRT_CMD_READ_P2P_CFG =	0x820;
		private const int PRT_CMD_WRITE_P2P_CFG =	0x821;
		private const int PRT_CMD_READ_LEGACY =		0x830;
		private const int PRT_CMD_WRITE_LEGACY =	0x831;
	
		// Workshop Protocol Commands
		private const int WPRT_CMD_READ_MASK =	0x900;
		private const int WPRT_CMD_WRITE_MASK = 0x901;

		// Workshop Application Commands
		private const int WAPP_CMD_READ_ECAN_CFG =	0xF100;
		private const int WAPP_CMD_WRITE_ECAN_CFG =	0xF101;

		// Application Commands
		private const int APP_CMD_READ_ADDRESS_BOOK = 0xF400;
		private const int APP_CMD_WRITE_ADDRESS_BOOK = 0xF401;

		
		private const int APP_CMD_TEST_ADDRESS_BOOK = 0xF402;

		private const int APP_CMD_SMS_READ_DIGITAL_ALARM_CONFIG		= 0xF410;
		private const int APP_CMD_SMS_WRITE_DIGITAL_ALARM_CONFIG	= 0xF411;
		private const int APP_CMD_SMS_READ_DIGITAL_ALARM_STATES		= 0xF412;

		private const int APP_CMD_SMS_READ_DIGITAL_CONTROL_OPTIONS		= 0xF420;
		private const int APP_CMD_SMS_WRITE_DIGITAL_CONTROL_OPTIONS	= 0xF421;

		private const int APP_CMD_SMS_READ_ANALOG_ALARM_CONFIG		= 0xF430;
		private const int APP_CMD_SMS_WRITE_ANALOG_ALARM_CONFIG	= 0xF431;
		private const int APP_CMD_SMS_READ_ANALOG_ALARM_STATES		= 0xF432;

		private const int APP_CMD_SMS_READ_ANALOG_CONTROL_OPTIONS		= 0xF440;
		private const int APP_CMD_SMS_WRITE_ANALOG_CONTROL_OPTIONS	= 0xF441;


		private const int APP_CMD_SMS_READ_PULSECOUNT_ALARM_CONFIG		= 0xF450;
		private const int APP_CMD_SMS_WRITE_PULSECOUNT_ALARM_CONFIG	= 0xF451;
		private const int APP_CMD_SMS_READ_PULSECOUNT_ALARM_STATES		= 0xF452;

		private const int APP_CMD_SMS_READ_CONTROL_PROGRAM_NAME	= 0xF460;
		private const int APP_CMD_SMS_WRITE_CONTROL_PROGRAM_NAME	= 0xF461;
		private const int APP_CMD_SMS_READ_CONTROL_PROGRAM_CONFIG	= 0xF462;
		private const int APP_CMD_SMS_WRITE_CONTROL_PROGRAM_CONFIG	= 0xF463;
		private const int APP_CMD_SMS_READ_CONTROL_PROGRAM_STATES	= 0xF464;

		private const int APP_CMD_READ_P2PMODE_CONFIGURATION	= 0xF470;
		private const int APP_CMD_WRITE_P2PMODE_CONFIGURATION	= 0xF471;

		PacketFixedSystemDelegate PacketFixedSystem;

		PacketClearDataLoggingRecordsDelegate PacketClearDataLoggingRecordsReply;
		PacketClearDataLoggingConfigurationDelegate PacketClearDataLoggingConfigurationReply;
		PacketReadDataLoggingByPeriodDelegate PacketReadDataLoggingByPeriodReply;
		PacketReadDataLoggingContinueDelegate PacketReadDataLoggingContinueReply;

		PacketApplicationReadAddressBookDelegate PacketApplicationReadAddressBookReply;
		PacketApplicationWriteAddressBookDelegate PacketApplicationWriteAddressBookReply;
		PacketApplicationTestAddressBookDelegate PacketApplicationTestAddressBookReply;

		PacketApplicationReadDigitalInputAlarmsDelegate PacketApplicationReadDigitalInputAlarmsReply;
		PacketApplicationWriteDigitalInputAlarmsDelegate PacketApplicationWriteDigitalInputAlarmsReply;
		PacketApplicationReadDigitalInputAlarmStatesDelegate PacketApplicationReadDigitalInputAlarmStatesReply;
		PacketApplicationReadDigitalControlOptionsDelegate PacketApplicationReadDigitalControlOptionsReply;
		PacketApplicationWriteDigitalControlOptionsDelegate PacketApplicationWriteDigitalControlOptionsReply;

		PacketApplicationReadAnalogueInputAlarmsDelegate PacketApplicationReadAnalogueInputAlarmsReply;
		PacketApplicationWriteAnalogueInputAlarmsDelegate PacketApplicationWriteAnalogueInputAlarmsReply;
		PacketApplicationReadAnalogueInputAlarmStatesDelegate PacketApplicationReadAnalogueInputAlarmStatesReply;
		PacketApplicationReadAnalogueControlOptionsDelegate PacketApplicationReadAnalogueControlOptionsReply;
		PacketApplicationWriteAnalogueControlOptionsDelegate PacketApplicationWriteAnalogueControlOptionsReply;

		PacketApplicationReadPulseCountAlarmsDelegate PacketApplicationReadPulseCountAlarmsReply;
		PacketApplicationWritePulseCountAlarmsDelegate PacketApplicationWritePulseCountAlarmsReply;
		PacketApplicationReadPulseCountAlarmStatesDelegate PacketApplicationReadPulseCountAlarmStatesReply;

		PacketApplicationReadControlProgramNameDelegate PacketApplicationReadControlProgramNameReply;
		PacketApplicationWriteControlProgramNameDelegate PacketApplicationWriteControlProgramNameReply;
		PacketApplicationReadControlProgramConfigDelegate PacketApplicationReadControlProgramConfigReply;
		PacketApplicationReadControlProgramStatesDelegate PacketApplicationReadControlProgramStatesReply;
		PacketApplicationWriteControlProgramConfigDelegate PacketApplicationWriteControlProgramConfigReply;

		/// <summary>
		/// Serial port that ProcessQueue writes each whole packet to.
		/// </summary>
		private FixedSerialPort mComPort;

		public int PacketQueueLength
		{
			// Counts only packets still waiting. The packet already written to the port has been
			// dequeued and is not included.
			get { return mPacketQueue.Count; }
		}

		// Add to Packet Queue, Returns True if Added, False if port closed
		private bool AddToPacketQueue(byte[] packet, int timeout, object userData)
		{
			// Returns false only for a closed port, and then the packet is not stored. In every
			// other state the packet is enqueued, and the return is true even if it cannot be
			// written yet.
			if(mPortState == PortState.CLOSED)
				return false;

			// The same SyncRoot lock guards the Dequeue in ProcessQueue, so adds and removals on
			// the queue do not overlap.
			lock(mPacketQueue.SyncRoot)
			{
				mPacketQueue.Enqueue(new CQueueItem(packet, timeout, userData));
			}

			// This writes the packet at once only if the port is IDLE. Otherwise it waits in FIFO
			// order until ProcessQueue is called again.
			ProcessQueue();

			return true;
		}


		/// <summary>
		/// Overloads fill in defaults: no user data, and for the single-argument form the 10-tick
		/// DEFAULT_TIMEOUT.
		/// </summary>
		private bool AddToPacketQueue(byte[] packet, int timeout)
		{
			return AddToPacketQueue(packet, timeout, null);
		}

		private bool AddToPacketQueue(byte[] packet)
		{
			return AddToPacketQueue(packet, DEFAULT_TIMEOUT, null);
		}

		// Write next packet to serial port
		private void ProcessQueue()
		{
			// Only one packet is in flight at a time. The state changes to WAIT_REPLY before the
			// dequeue, so a nested call made through AddToPacketQueue returns here instead of
			// sending a second packet.
			if(PacketQueueLength == 0 || mPortState != PortState.IDLE)
				return;

			// wait until reply has been received
			mPortState = PortState.WAIT_REPLY;

			CQueueItem itm = null;

			lock(mPacketQueue.SyncRoot)
			{
				itm = (CQueueItem)(mPacketQueue.Dequeue());
			}

			try
			{
				// Rebuilds the 16-bit command code from the two header bytes. For example, bytes
				// 0x02 and 0x21 give mCurPacketId 0x0221.
				mCurPacketId = (ushort)(	((itm.PacketData[POS_CMD]&0xFF) << 8) |
					(itm.PacketData[POS_SUBCMD]&0xFF));

				// Heartbeats mess up the output to the console, so only they are not logged
				if( (itm.PacketData[POS_CMD]) != 0 ||
					(itm.PacketData[POS_SUBCMD]) != 1)
					Console.WriteLine("Sending Packet: 0x{0:X4}, 0x{1:X4}, 0x{2:X4}, 0x{3:X4}, ", itm.PacketData[POS_ERROR_FLAGS], itm.PacketData[POS_SEQNO], itm.PacketData[POS_CMD], itm.PacketData[POS_SUBCMD]);

				// Set before the write, as the reply can be handled before the write returns.
				mTimeout = itm.Timeout;
				// Timeout and user data describe the packet now on the wire. The next dequeue
				// overwrites them.
				mUserData = itm.UserData;

				mComPort.Write(itm.PacketData, 0, itm.PacketData.GetLength(0));
		
				// A timeout of 0 marks a packet that expects no reply. The port goes to DELAY with
				// a 10-tick timeout instead of staying in WAIT_REPLY. Both factory-default sends
				// use this.
				if(mTimeout == 0)
				{
					mPortState = PortState.DELAY;
					mTimeout = DEFAULT_TIMEOUT;
				}
			}
			catch(System.IO.IOException)
			{
				// Both handlers close the port and clear the queue, discarding every waiting
				// packet along with the one just dequeued. They differ only in the argument passed
				// to CloseSerialPort.
				Console.WriteLine("Process Queue IO");
				CloseSerialPort(true);
				mPacketQueue.Clear();
			}
			catch(Exception) // This can happen if the serial port is removed without a USB disconnect being detected
			{
				Console.WriteLine("Process Queue Other");
				CloseSerialPort();
				mPacketQueue.Clear();
			}
		}

		// Add static component of packet
		private void BuildPacketStart(int packetName)
		{
			// Only the header fields set below are written. Bytes at and beyond _pktPos are left
			// from earlier builds, but BuildPacketSendData copies nothing past _pktPos.
			_packetBuffer[0] = PACKET_SYNC_1;
			_packetBuffer[1] = PACKET_SYNC_2;
			_packetBuffer[2] = PACKET_SYNC_3;

			_packetBuffer[POS_VER] = VER_NO;
			_packetBuffer[POS_TTL] = TIME_TO_LIVE;

			// Fills all six destination address bytes with 0xFF.
			for(int i=0; i<6; i++)
				_packetBuffer[POS_DEST_ADDR+i] = 0xFF;

			_packetBuffer[POS_ERROR_FLAGS] = 0;
			// Delivery flags byte is always 50.
			_packetBuffer[POS_DELIVERY_FLAGS] = 50;

			// mSeqNo is stored into a byte without a cast, so it is a byte. The increment below
			// wraps it from 255 to 0, giving each consecutive packet a sequence number modulo 256.
			_packetBuffer[POS_SEQNO] = mSeqNo;
			_packetBuffer[POS_LENHI] = 0;
			_packetBuffer[POS_LENLO] = 0;

			// Splits the command code as described for the constants. The cast keeps only bits
			// 8–15, so codes above 0xFFFF would lose their top bits.
			_packetBuffer[POS_CMD] = (byte)(packetName >> 8);
			_packetBuffer[POS_SUBCMD] = (byte)packetName;

			mSeqNo++;

			// HACK
			_packetBuffer[0] = PACKET_SYNC_1;
			_packetBuffer[1] = PACKET_SYNC_2;
			_packetBuffer[2] = PACKET_SYNC_3;

			_packetBuffer[POS_CMD] = (byte)(packetName >> 8);
			_packetBuffer[POS_SUBCMD] = (byte)packetName;

			// _pktPos is set to 24, so the first appended payload byte lands just after the
			// subcommand.
			_pktPos = PACKET_HEAD_SIZE;
		}

		// Add length and crc, add to packet queue
		private void BuildPacketSend()
		{
			BuildPacketSendData(null, DEFAULT_TIMEOUT);
		}

		private void BuildPacketSendWithTimeout(int timeout)
		{
			BuildPacketSendData(null, timeout);
		}

		private void BuildPacketSendWithUserData(object userData)
		{
			BuildPacketSendData(userData, DEFAULT_TIMEOUT);
		}

		private void BuildPacketSendData(object userData, int timeout)
		{
			// Length counts everything from the command byte up to the current write position. A
			// heartbeat leaves _pktPos at 26, so datalen is 4, giving LENHI 0 and LENLO 4.
			int datalen = _pktPos - POS_PAYLOAD;

			_packetBuffer[POS_LENHI] = (byte)(datalen >> 8);
			_packetBuffer[POS_LENLO] = (byte)datalen;

			// The CRC skips the three sync bytes and covers the version byte through the last
			// payload byte. For a heartbeat nstart is 3 and nlen is 23.
			int nstart = POS_VER;			// calc crc from version byte onwards
			int nlen = _pktPos - POS_VER;	// up to end of packet

			// The 16-bit CRC is appended high byte first after the payload, so a heartbeat packet
			// is 28 bytes on the wire. The CRC is not included in the length field.
			ushort crc = CRC16.Make(ref _packetBuffer, nstart, nlen);

			// append crc to the end of the packet
			_packetBuffer[_pktPos++] = (byte)(crc >> 8);
			_packetBuffer[_pktPos++] = (byte)(crc&0xFF);

			// The bytes are copied into a new array because _packetBuffer is reused by the next
			// BuildPacketStart while this packet may still be waiting in the queue.
			byte[] packet = new byte[_pktPos];

			for(int i=0; i<_pktPos; i++)
				packet[i] = _packetBuffer[i];

			// The Send methods return void, so with a closed port the packet is simply not queued
			// and the caller gets no result.
			AddToPacketQueue(packet, timeout, userData);
		}

		// Date/Times
		// Convert Windows DateTime to WinCE DateTime and add it
		private void BuildPacketAddDateTime(DateTime dt)
		{
			// Encodes the time as whole seconds since 1970-01-01 00:00, written as four big-endian
			// bytes. dt is used as given, with no time-zone conversion.
			DateTime winceStart = new DateTime(1970,1,1,0,0,0,0);

			// Math.Abs on the next line makes earlier dates positive: 1969-12-31 00:00 encodes the
			// same as 1970-01-02 00:00 (86400). Convert.ToUInt32 rounds the double to the nearest
			// whole number and throws OverflowException for values above uint.MaxValue.
			TimeSpan elapsed = dt - winceStart;

			// Use ABS just in case DateTime give Seconds ahead of WinCE
			uint data = Convert.ToUInt32(Math.Abs(elapsed.TotalSeconds));
			
			// Most significant byte first. For example, 0x12345678 is written as 12 34 56 78.
			_packetBuffer[_pktPos++] = (byte)(data>>24);
			_packetBuffer[_pktPos++] = (byte)(data>>16);
			_packetBuffer[_pktPos++] = (byte)(data>>8);
			_packetBuffer[_pktPos++] = (byte)data;
		}

		private void BuildPacketAddUInt64(ulong lValue)
		{
			// All eight bytes are written most significant first, advancing _pktPos by 8.
			_packetBuffer[_pktPos++] = (byte)(lValue>>56);
			_packetBuffer[_pktPos++] = (byte)(lValue>>48);
			_packetBuffer[_pktPos++] = (byte)(lValue>>40);
			_packetBuffer[_pktPos++] = (byte)(lValue>>32);
			
			_packetBuffer[_pktPos++] = (byte)(lValue>>24);
			_packetBuffer[_pktPos++] = (byte)(lValue>>16);
			_packetBuffer[_pktPos++] = (byte)(lValue>>8);
			_packetBuffer[_pktPos++] = (byte)lValue;
		}

		private void BuildPacketAddUInt32(uint lValue)
		{
			_packetBuffer[_pktPos++] = (byte)(lValue>>24);
			_packetBuffer[_pktPos++] = (byte)(lValue>>16);
			_packetBuffer[_pktPos++] = (byte)(lValue>>8);
			_packetBuffer[_pktPos++] = (byte)lValue;
		}

		/// <summary>
		/// Same byte order as the unsigned form. Negative values go out in two's complement, so -1
		/// becomes FF FF FF FF.
		/// </summary>
		private void BuildPacketAddInt32(int lValue)
		{
			_packetBuffer[_pktPos++] = (byte)(lValue>>24);
			_packetBuffer[_pktPos++] = (byte)(lValue>>16);
			_packetBuffer[_pktPos++] = (byte)(lValue>>8);
			_packetBuffer[_pktPos++] = (byte)lValue;
		}

		private void BuildPacketAddUInt16(ushort sValue)
		{
			_packetBuffer[_pktPos++] = (byte)(sValue>>8);
			_packetBuffer[_pktPos++] = (byte)sValue;
		}

		/// <summary>
		/// Two bytes, high byte first. For example, -2 becomes FF FE.
		/// </summary>
		private void BuildPacketAddInt16(short sValue)
		{
			_packetBuffer[_pktPos++] = (byte)(sValue>>8);
			_packetBuffer[_pktPos++] = (byte)sValue;
		}

		private void BuildPacketAddString(string str, int MaxLen)
		{
			// Always writes exactly MaxLen bytes. Shorter strings are zero-padded, longer strings
			// are cut at MaxLen, and a string of MaxLen or more characters has no terminating
			// zero. Each char keeps only its low 8 bits, and a null str throws
			// NullReferenceException.
			for(int i=0; i<MaxLen; i++)
			{
				if(i<str.Length)
					_packetBuffer[_pktPos++] = (byte)(str[i]);
				else
					_packetBuffer[_pktPos++] = 0;
			}
		}

		private void BuildPacketAddStringBCD(string str)
		{
			// Writes an 8-byte packed-digit field, two characters per byte with the first
			// character in the high nibble. Bytes not written by the digits stay 0xFF. For
			// example, "12345" gives 12 34 5F FF FF FF FF FF. Inputs of up to 16 characters fit
			// the field.
			int pos = _pktPos;	// save starting point

			// Fill packet with 0xFF
			_packetBuffer[pos++] = 0xFF;
			_packetBuffer[pos++] = 0xFF;
			_packetBuffer[pos++] = 0xFF;
			_packetBuffer[pos++] = 0xFF;
			_packetBuffer[pos++] = 0xFF;
			_packetBuffer[pos++] = 0xFF;
			_packetBuffer[pos++] = 0xFF;
			_packetBuffer[pos++] = 0xFF;

			char c;
			bool	partial = false;
			string	octetStr = "";

			int	bcdValue = 0;

			int bytesLeft = 8;

			// Pack higher and lower nibbles into BCD
			for(int i=0; i<str.Length; i++)
			{
				c = str[i];
				// partial is set for every character and cleared only when a byte is completed, so
				// after the loop it is true exactly when the string length is odd.
				partial = true;

				if(Char.IsNumber(c))
					octetStr += str[i];
				else
				{
					switch(c)
					{
						case '+':
							octetStr += 'A';
							break;

						case '.':
							octetStr += 'B';
							break;

						default:
							octetStr += '0';
							break;
					}
				}
			
				// A byte is emitted after every second character. The two nibble characters are
				// parsed as one hexadecimal value, so "A1" (from "+1") becomes 0xA1.
				if( (i+1) % 2 == 0)
				{
					bcdValue = int.Parse(octetStr, System.Globalization.NumberStyles.HexNumber);
					partial = false;
					_packetBuffer[_pktPos++] = (byte)bcdValue;
					octetStr = "";
					bytesLeft--;
				}
			}

			// Round off odd length numbers to CCITT spec of including 0xF
			if(partial)
			{
				// An odd final digit is padded with F in the low nibble. With "5" left over, "5F"
				// becomes 0x5F.
				octetStr += 'F';
				bcdValue = int.Parse(octetStr, System.Globalization.NumberStyles.HexNumber);
				_packetBuffer[_pktPos++] = (byte)bcdValue;
				bytesLeft--;
			}

			// Skips the prefilled 0xFF bytes the digits did not use. For "12345", three bytes are
			// written and bytesLeft is 5, so _pktPos advances 8 in total.
			_pktPos += bytesLeft;
		}

		// Convert from .NET.System.DayOfWeek value to Microsoft SMS Protocol
		// DayOfWeek enumeration starts with Sunday = 0 whilst Microsoft uses Sunday = 7
		private int GetDayOfWeek(DateTime dt)
		{
			// Monday to Saturday keep their .NET values 1 to 6, and only Sunday changes, from 0 to
			// 7.
			if(dt.DayOfWeek == DayOfWeek.Sunday)
				return 0x07;
			else
				return (int)(dt.DayOfWeek);
		}

		// Given a DateTime, what week is it in the Month
		private WeekNumber GetWeekNumFromDay(DateTime dt)
		{
			// Counts 7-day blocks from day 1, so the 15th gives 3. If the same weekday 7 days
			// later falls in the next month, the day is the last such weekday and Last is used
			// instead. A computed 5 (day 29–31) always becomes Last, and in a 28-day February day
			// 22 also does.
			WeekNumber wn = (WeekNumber)(((dt.Day - 1) / 7) + 1);

			DateTime nextWeek = dt.AddDays(7);

			if(dt.Month != nextWeek.Month)
				wn = WeekNumber.Last;

			return wn ;
		}

		// Build & Add Hello packet
		public void SendHello()
		{
			BuildPacketStart(SYS_CMD_HELLO);
			BuildPacketSend();
		}
		
		// Build & Add Heartbeat
		// Each flag is 1 if set, 0 if not set
		// Currently only flags are 16 bits long
		// Bit 0:	Activate Tx LED when set
		// Bit 1:	Activate Rx LED when set
		// Bit 2:	Activate Power LED when set
		public void SendHeartbeat(byte Flags)
		{
			// The payload is a 16-bit flag word carrying the caller's flags.
			BuildPacketStart(SYS_CMD_HEARTBEAT);
			// The Flags byte is widened to 16 bits, so the high byte sent is always 0. For
			// example, 0x05 goes out as 00 05.
			BuildPacketAddUInt16(Flags);
			BuildPacketSend();
		}

		// Build & Add Set RTC
		public void SendSetRTC(bool bUseDLS)
		{
			// Payload is 11 bytes: 4-byte time, a flags byte, then month, day of week and week
			// number for the DST start, and the same three for the DST end.
			BuildPacketStart(SYS_CMD_SET_RTC);
			DateTime dt = DateTime.Now;
			BuildPacketAddDateTime(dt);

			// DateTime.Now is read once, so the encoded time and the DST flag (bit 1) describe the
			// same instant. Bit 0 carries bUseDLS.
			bool	bIsDst	= TimeZone.CurrentTimeZone.IsDaylightSavingTime(dt);

			byte flags = 0;

			if(bUseDLS)		flags |= 0x01;
			if(bIsDst)		flags |= 0x02;

			// Add Flags
			_packetBuffer[_pktPos++] = flags;

			// The DST start and end rules are taken from the local time zone's changes for dt's
			// year.
			DaylightTime time = TimeZone.CurrentTimeZone.GetDaylightChanges(dt.Year);

			// We are trying to convert .NET's Daylight savings time to the protocol's DST options.

			// Try convert Daylight Saving time start time to protocol format
			_packetBuffer[_pktPos++] = (byte)time.Start.Month;
			_packetBuffer[_pktPos++] = (byte)GetDayOfWeek(time.Start);
			_packetBuffer[_pktPos++] = (byte)GetWeekNumFromDay(time.Start);

			// Try convert Daylight Saving time end time to protocol format
			_packetBuffer[_pktPos++] = (byte)time.End.Month;
			_packetBuffer[_pktPos++] = (byte)GetDayOfWeek(time.End);
			_packetBuffer[_pktPos++] = (byte)GetWeekNumFromDay(time.End);

			BuildPacketSend();
		}

		// Build & Add Set Name
		public void SendSetRTUName(string sRTUName)
		{
			BuildPacketStart(SYS_CMD_SET_RTUNAME);
			// The name is sent as a fixed 50-byte field, zero-padded or cut to fit.
			BuildPacketAddString(sRTUName, MAX_RTUNAME);
			BuildPacketSend();
		}

		// Build & Add Fixed System request
		public void SendGetFixedSystem()
		{
			BuildPacketStart(SYS_CMD_FIXED_SYSTEM);
			BuildPacketSend();
		}

		// Build & Add Factory Defaults
		public void SendUserFactoryDefaults()
		{
			BuildPacketStart(SYS_CMD_USER_DEFAULTS);
			// Timeout 0 means no reply is expected, so ProcessQueue puts the port into DELAY after
			// writing this packet.
			BuildPacketSendWithTimeout(0);
		}

		// Build & Add Factory Defaults (Workshop)
		public void SendWorkshopFactoryDefaults(eApplicationType applicationType)
		{
			BuildPacketStart(WSYS_CMD_WKS_DEFAULTS);
			// The application type is sent as a single byte, so only the enum's low 8 bits are
			// kept.
			_packetBuffer[_pktPos++] = (byte)applicationType;
			BuildPacketSendWithTimeout(0);
		}

		// Clear the Error Log
		public void SendClearErrorLog()
		{
			BuildPacketStart(WSYS_CMD_CLEAR_ERRLOG);
			BuildPacketSend();
		}

		// Read segment - Valid segment numbers  0,1,2
		public void SendReadErrorLog(byte segmentNumber)
		{
			BuildPacketStart(WSYS_CMD_READ_ERRLOG);
			// The segment number is sent as given. This method does not check it against the 0–2
			// range noted above.
			_packetBuffer[_pktPos++] = segmentNumber;
			BuildPacketSend();
		}

		public void SendSetRuntimeHours(TimeSpan rtHours)
		{
			// Converts the span to tenths of an hour, with the integer division dropping leftover
			// minutes and ignoring seconds. For 1 day, 2 hours and 45 minutes: 7 + 20 + 240 = 267,
			// meaning 26.7 hours.
			long hours = rtHours.Minutes / 6;
			hours += rtHours.Hours * 10;
			hours += rtHours.Days * 240;

			BuildPacketStart(WSYS_CMD_SET_RUN_HRS);
			BuildPacketAddUInt32((uint)hours);
			BuildPacketSend();
		}

		public void SendGetRuntimeHours()
		{
			BuildPacketStart(WSYS_CMD_GET_RUN_HRS);
			BuildPacketSend();
		}

		public void SendSetRTCCalibration(byte adjustDir, uint adjustPeriod)
		{
			BuildPacketStart(WSYS_CMD_WRITE_RTC_CAL);
			// Payload is one direction byte followed by the 32-bit period, big-endian.
			_packetBuffer[_pktPos++] = adjustDir;
			BuildPacketAddUInt32(adjustPeriod);

			BuildPacketSend();
		}

	}
}
