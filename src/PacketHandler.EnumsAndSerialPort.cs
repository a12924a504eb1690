/*
 * Defines the protocol and peripheral enumerations and runs the serial link of PacketHandler, from
 * opening and closing the port to framing received bytes and dispatching them by command code.
 * Bytes arrive on the serial port's event thread and collect in mRcvBuffer under mRcvBufferLock.
 * ProcessIncomingData cuts whole frames from that buffer, calls the matching handler from
 * mhtPacketHandlers, then sets the port to IDLE and calls ProcessQueue. A Windows Forms timer
 * ticking every 100 ms counts mTimeout down, turning an unanswered WAIT_REPLY into a failure event
 * and ending a DELAY, and it also polls for the port vanishing. Events reach listeners through
 * RaiseEvent, which posts them to the context captured when the handler was built, and the receive
 * path only starts once OpenSerialPort has attached its handler.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;

namespace PelnoNor
{
#region Enumeration types for protocol and peripherals

  public partial class PacketHandler
  {
    // Service providers
    public enum eServiceProvider
    {
      /// <summary>
      /// Each value is given explicitly, so reordering members does not change what they stand for.
      /// Other sits apart at 255 rather than following 4, so a range check on 0 to 4 would reject
      /// it.
      /// </summary>
      [Description("Vodafone")]Vodafone = 0,
      [Description("2-Degrees")]TwoDegrees = 1,
      [Description("Telecom")]Telecom = 2,
      [Description("Telstra")]Telstra = 3,
      [Description("Optus")]Optus = 4,
      [Description("Other")]Other = 255
    }

    // Modem types
    public enum eModemType
    {
      [Description("Telit GC864-Quad")]GC864Q = 1,
      [Description("Telit UC864-G")]UC864G = 2
    }

    // Authentication mode
    public enum ePDPAuthMode
    {
      [Description("None")]None = 0,
      [Description("PAP")]PAP = 1,
      [Description("CHAP")]CHAP = 2
    }

    //Link layer type
    public enum eLinkLayerType
    {
      [Description("Unused")]Unused = 0,
      [Description("SMS")]SMS = 1,
      [Description("GPRS")]GPRS = 2,
      [Description("Tait Data Radio")]TaitDataRadio = 3
    }

    // Peripheral Types
    public enum ePeripheralType
    {
      /// <summary>
      /// Values are written in hex and skip 0x01 and 0x02, so the members are not contiguous and
      /// cannot be stepped through by incrementing a number.
      /// </summary>
      [Description("None")]None = 0x00,
      [Description("TCP/IP")]TCPIP = 0x03,
      [Description("Serial RS232/RS485")]Serial = 0x04,
      [Description("Hope Radio")]Hope = 0x05,
      [Description("Telit Modem")]Telit = 0x06
    }

    // Application Types includes ECAN datalogger
    public enum eApplicationType
    {
      [Description("Generic Q48")]Generic = 0x00,
      [Description("ECAN Data Logger")]ECAN = 0x01,
      [Description("Legacy IPB")]LegacyIPB = 0x02,
      [Description("Point to Point")]Point2Point = 0x03,
      [Description("SMS Messenger")]SMSRTU = 0x04,
      [Description("Legacy QC_VellaZa RTU")]LegacyRTU = 0x05,
    }

    // Protocol types
    public enum eProtocolType
    {
      [Description("Unconfigured")]Unconfigured = 0,
      [Description("QUAC")]QUAC = 1,
      [Description("Point to Point")]PointToPoint = 2,
      [Description("Legacy IPB")]LegacyIPB = 3,
      [Description("Legacy DATRAN")]LegacyDATRAN = 4,
      [Description("Modbus")]Modbus = 5,
      [Description("DNP3")]DNP3 = 6,
    }

    /// <summary>
    /// Modes 1 to 4 are contiguous, but NoChange stands apart at 0x09 and falls outside any check
    /// on that range.
    /// </summary>
    public enum eAnalogMode
    {
      [Description("Off")]Off = 0,
      [Description("0 - 5V")]V05 = 1,
      [Description("0 - 10V")]V010 = 2,
      [Description("0 - 20mA")]mA020 = 3,
      [Description("4 - 20mA")]mA420 = 4,
      [Description("No Change")]NoChange = 0x09,
    }

    // Serial port states
    private enum PortState
    {
      /// <summary>
      /// OpenSerialPort moves from CLOSED to IDLE, and CloseSerialPort moves back. When the
      /// countdown expires, WAIT_REPLY raises a reply failure while DELAY returns to IDLE silently,
      /// and both then call ProcessQueue.
      /// </summary>
      CLOSED = 0,
      IDLE = 1,
      WAIT_REPLY = 2,
      DELAY = 3
    }

    private enum WeekNumber
    {
      /// <summary>
      /// Values start at 1, and Last takes 5 straight after Fourth.
      /// </summary>
      First = 1,
      Second = 2,
      Third = 3,
      Fourth = 4,
      Last = 5
    }
  }
#endregion

  public partial class PacketHandler
  {
    /// <summary>
    /// Non-generic queue that CloseSerialPort empties along with the receive buffer, so its items
    /// do not survive a close.
    /// </summary>
    private Queue mPacketQueue = new Queue();
    /// <summary>
    /// Appears in the timeout failure text as four hex digits, for example 0x2A is shown as 0x002A.
    /// </summary>
    private ushort mCurPacketId = 0;
    private byte[] _packetBuffer = new byte[MAX_PACKET_SIZE];
    private int _pktPos = 0;
    private string mPortName = String.Empty;
    private bool mfIssuedDisconnectEvent = false;

    /// <summary>
    /// Guards mRcvBuffer, which the serial receive thread appends to while CloseSerialPort may
    /// clear it from another thread.
    /// </summary>
    private object mRcvBufferLock = new object();
    private List<byte> mRcvBuffer = new List<byte>();
    private byte mSeqNo = 1;

    /// <summary>
    /// Starts CLOSED, and only OpenSerialPort leaves that state.
    /// </summary>
    private PortState mPortState = PortState.CLOSED;

    // Timeout timer
    private System.Windows.Forms.Timer tmrPacketTimeout = new System.Windows.Forms.Timer();
    /// <summary>
    /// Counted in 100 ms timer ticks: a value of 30 lapses after 30 ticks, about three seconds.
    /// Zero means no countdown is pending, and a handled reply sets it back to zero.
    /// </summary>
    private int mTimeout = 0;
    private object mUserData = null;

    /// <summary>
    /// Captures the synchronization context of the constructing thread, so RaiseEvent can run
    /// listeners there.
    /// </summary>
    private AsyncOperation mAsyncOperation = null;
    /// <summary>
    /// Maps (command &lt;&lt; 8) + subcommand to the handler for that reply. It is filled once in
    /// the constructor and only read afterwards.
    /// </summary>
    private Hashtable mhtPacketHandlers = null;

    /// <summary>
    /// Pairs packet bytes with a timeout and an optional caller object. The two-argument
    /// constructor leaves UserData null.
    /// </summary>
    private class CQueueItem
    {
      public int Timeout;
      public byte[] PacketData;
      public object UserData;

      public CQueueItem(byte[] data, int timeout)
      {
        Timeout = timeout;
        PacketData = data;
        UserData = null;
      }

      public CQueueItem(byte[] data, int timeout, object userData)
      {
        Timeout = timeout;
        PacketData = data;
        UserData = userData;
      }
    }

    /// <summary>
    /// The object should be built on the thread that is to receive events, since both the async
    /// operation and the timer are tied to the constructing thread.
    /// </summary>
    public PacketHandler()
    {
      // Create async operation object
      mAsyncOperation = AsyncOperationManager.CreateOperation(null);

      // Configure packet timeout timer
      tmrPacketTimeout.Interval = 100;
      // The timer runs from construction onward, even before a port is opened, and its countdown
      // is ignored while the port is closed.
      tmrPacketTimeout.Tick += new EventHandler(tmrPacketTimeout_Tick);
      tmrPacketTimeout.Enabled = true;

      mhtPacketHandlers = new Hashtable();
      // Hashtable.Add throws on a repeated key, so two entries sharing a code would make
      // construction fail. Each key must equal the value ProcessIncomingData builds from a reply's
      // command and subcommand bytes, for example 0x12 and 0x05 give 0x1205.
      mhtPacketHandlers.Add(SYS_CMD_HELLO, new PktHandler(Internal_HelloReply));
      // Workshop commands
      mhtPacketHandlers.Add(SYS_CMD_HEARTBEAT, new PktHandler(Internal_HeartbeatReply));
      mhtPacketHandlers.Add(SYS_CMD_FIXED_SYSTEM, new PktHandler(Internal_GetFixedSystemReply));
      mhtPacketHandlers.Add(SYS_CMD_SET_RTC, new PktHandler(Internal_SetRTCReply));
      mhtPacketHandlers.Add(SYS_CMD_SET_RTUNAME, new PktHandler(Internal_SetRTUNameReply));
      mhtPacketHandlers.Add(WSYS_CMD_SET_RUN_HRS, new PktHandler(Internal_SetRunHoursReply));
      mhtPacketHandlers.Add(WSYS_CMD_GET_RUN_HRS, new PktHandler(Internal_GetRunHoursReply));
      mhtPacketHandlers.Add(WSYS_CMD_CLEAR_ERRLOG, new PktHandler(Internal_ClearErrorLog));
      mhtPacketHandlers.Add(WSYS_CMD_READ_ERRLOG, new PktHandler(Internal_ReadErrorLog));
      mhtPacketHandlers.Add(WSYS_CMD_WRITE_RTC_CAL, new PktHandler(Internal_SetRTCCalibReply));
      mhtPacketHandlers.Add(WSYS_CMD_READ_RTC_CAL, new PktHandler(Internal_GetRTCCalibReply));
      mhtPacketHandlers.Add(WSYS_CMD_GET_DIAGS, new PktHandler(Internal_WorkshopGetDiags));
      // IO subsystem
      mhtPacketHandlers.Add(IO_CMD_READ_IO_CFG, new PktHandler(Internal_ReadIOConfig));
      mhtPacketHandlers.Add(IO_CMD_WRITE_IO_CFG, new PktHandler(Internal_WriteIOConfig));

      mhtPacketHandlers.Add(IO_CMD_READ_DI_VALUES, new PktHandler(Internal_ReadDIValues));
      mhtPacketHandlers.Add(IO_CMD_READ_DI_PROPS, new PktHandler(Internal_ReadDIProps));
      mhtPacketHandlers.Add(IO_CMD_WRITE_DI_PROPS, new PktHandler(Internal_WriteDIProps));
      mhtPacketHandlers.Add(IO_CMD_READ_DI_NAME, new PktHandler(Internal_ReadDIName));
      mhtPacketHandlers.Add(IO_CMD_WRITE_DI_NAME, new PktHandler(Internal_WriteDIName));
      mhtPacketHandlers.Add(IO_CMD_READ_DI_LOGGING_CONF, new PktHandler(Internal_ReadDILoggingConf));
      mhtPacketHandlers.Add(IO_CMD_WRITE_DI_LOGGING_CONF, new PktHandler(Internal_WriteDILoggingConf));
      mhtPacketHandlers.Add(IO_CMD_READ_DO_VALUES, new PktHandler(Internal_ReadDOValues));
      mhtPacketHandlers.Add(IO_CMD_WRITE_DO_VALUES, new PktHandler(Internal_WriteDOValues));
      mhtPacketHandlers.Add(IO_CMD_READ_DO_PROPS, new PktHandler(Internal_ReadDOProps));
      mhtPacketHandlers.Add(IO_CMD_WRITE_DO_PROPS, new PktHandler(Internal_WriteDOProps));
      mhtPacketHandlers.Add(IO_CMD_READ_DO_NAME, new PktHandler(Internal_ReadDOName));
      mhtPacketHandlers.Add(IO_CMD_WRITE_DO_NAME, new PktHandler(Internal_WriteDOName));
      mhtPacketHandlers.Add(IO_CMD_READ_DO_LOGGING_CONF, new PktHandler(Internal_ReadDOLoggingConf));
      mhtPacketHandlers.Add(IO_CMD_WRITE_DO_LOGGING_CONF, new PktHandler(Internal_WriteDOLoggingConf));
      mhtPacketHandlers.Add(IO_CMD_READ_AI_VALUES, new PktHandler(Internal_ReadAIValues));
      mhtPacketHandlers.Add(IO_CMD_READ_AI_PROPS, new PktHandler(Internal_ReadAIProps));
      mhtPacketHandlers.Add(IO_CMD_WRITE_AI_PROPS, new PktHandler(Internal_WriteAIProps));
      mhtPacketHandlers.Add(IO_CMD_READ_AI_NAME, new PktHandler(Internal_ReadAIName));
      mhtPacketHandlers.Add(IO_CMD_WRITE_AI_NAME, new PktHandler(Internal_WriteAIName));
      mhtPacketHandlers.Add(IO_CMD_READ_AI_LOGGING_CONF, new PktHandler(Internal_ReadAILoggingConf));
      mhtPacketHandlers.Add(IO_CMD_WRITE_AI_LOGGING_CONF, new PktHandler(Internal_WriteAILoggingConf));
      mhtPacketHandlers.Add(IO_CMD_READ_AO_VALUES, new PktHandler(Internal_ReadAOValues));
      mhtPacketHandlers.Add(IO_CMD_WRITE_AO_VALUES, new PktHandler(Internal_WriteAOValues));
      mhtPacketHandlers.Add(IO_CMD_READ_AO_PROPS, new PktHandler(Internal_ReadAOProps));
      mhtPacketHandlers.Add(IO_CMD_WRITE_AO_PROPS, new PktHandler(Internal_WriteAOProps));
      mhtPacketHandlers.Add(IO_CMD_READ_AO_NAME, new PktHandler(Internal_ReadAOName));
      mhtPacketHandlers.Add(IO_CMD_WRITE_AO_NAME, new PktHandler(Internal_WriteAOName));
      mhtPacketHandlers.Add(IO_CMD_READ_AO_LOGGING_CONF, new PktHandler(Internal_ReadAOLoggingConf));
      mhtPacketHandlers.Add(IO_CMD_WRITE_AO_LOGGING_CONF, new PktHandler(Internal_WriteAOLoggingConf));
      mhtPacketHandlers.Add(IO_CMD_READ_PC_LOGGING_CONF, new PktHandler(Internal_ReadPCLoggingConf));
      mhtPacketHandlers.Add(IO_CMD_WRITE_PC_LOGGING_CONF, new PktHandler(Internal_WritePCLoggingConf));
      mhtPacketHandlers.Add(IO_CMD_CLEAR_DATALOG_RECORDS, new PktHandler(Internal_ClearDataLoggingRecords));
      mhtPacketHandlers.Add(IO_CMD_CLEAR_DATALOG_CONF, new PktHandler(Internal_ClearDataLoggingConfig));
      mhtPacketHandlers.Add(IO_CMD_READ_DATALOG_BY_PERIOD, new PktHandler(Internal_ReadDataLoggingByPeriod));
      mhtPacketHandlers.Add(IO_CMD_READ_DATALOG_CONTINUE, new PktHandler(Internal_ReadDataLoggingContinue));
      mhtPacketHandlers.Add(IO_CMD_READ_PULSE_COUNT, new PktHandler(Internal_ReadPulseCounters));
      mhtPacketHandlers.Add(IO_CMD_WRITE_PULSE_COUNT, new PktHandler(Internal_WritePulseCounters));
      mhtPacketHandlers.Add(WIO_CMD_READ_AI_CAL, new PktHandler(Internal_ReadAICalib));
      mhtPacketHandlers.Add(WIO_CMD_WRITE_AI_CAL, new PktHandler(Internal_WriteAICalib));
      mhtPacketHandlers.Add(WIO_CMD_READ_AO_CAL, new PktHandler(Internal_ReadAOCalib));
      mhtPacketHandlers.Add(WIO_CMD_WRITE_AO_CAL, new PktHandler(Internal_WriteAOCalib));


      // Peripheral advanced commands
      mhtPacketHandlers.Add(PRP_CMD_READ_CFG, new PktHandler(Internal_ReadPeripheralConfig));
      mhtPacketHandlers.Add(PRP_CMD_WRITE_CFG, new PktHandler(Internal_WritePeripheralConfig));
      mhtPacketHandlers.Add(PRP_CMD_HP_READ_CFG, new PktHandler(Internal_ReadHopeConfig));
      mhtPacketHandlers.Add(PRP_CMD_HP_WRITE_CFG, new PktHandler(Internal_WriteHopeConfig));

      // Workshop peripheral commands
      mhtPacketHandlers.Add(WPRP_CMD_SC_READ_CFG, new PktHandler(Internal_ReadSerialBoardConfig));
      mhtPacketHandlers.Add(WPRP_CMD_SC_WRITE_CFG, new PktHandler(Internal_WriteSerialBoardConfig));
      mhtPacketHandlers.Add(WPRP_CMD_HP_READ_CUST, new PktHandler(Internal_ReadHopeCust));
      mhtPacketHandlers.Add(WPRP_CMD_HP_WRITE_CUST, new PktHandler(Internal_WriteHopeCust));
      mhtPacketHandlers.Add(WPRP_CMD_FORWARD, new PktHandler(Internal_PeripheralForward));

      // Link layer configuration
      mhtPacketHandlers.Add(LL_CMD_READ_CFG, new PktHandler(Internal_LinkLayerReadConfig));
      mhtPacketHandlers.Add(LL_CMD_WRITE_CFG, new PktHandler(Internal_LinkLayerWriteConfig));
      mhtPacketHandlers.Add(LL_CMD_READ_GPRS_CFG, new PktHandler(Internal_LinkLayerReadGPRSConfig));
      mhtPacketHandlers.Add(LL_CMD_WRITE_GPRS_CFG, new PktHandler(Internal_LinkLayerWriteGPRSConfig));
      mhtPacketHandlers.Add(LL_CMD_READ_SMS_CFG, new PktHandler(Internal_LinkLayerReadSMSConfig));
      mhtPacketHandlers.Add(LL_CMD_WRITE_SMS_CFG, new PktHandler(Internal_LinkLayerWriteSMSConfig));

      // Network protocol configuration
      mhtPacketHandlers.Add(PRT_CMD_READ_CFG, new PktHandler(Internal_ReadProtocolConfiguration));
      mhtPacketHandlers.Add(PRT_CMD_WRITE_CFG, new PktHandler(Internal_WriteProtocolConfiguration));
      mhtPacketHandlers.Add(PRT_CMD_READ_P2P_CFG, new PktHandler(Internal_ReadP2PConfiguration));
      mhtPacketHandlers.Add(PRT_CMD_WRITE_P2P_CFG, new PktHandler(Internal_WriteP2PConfiguration));
      mhtPacketHandlers.Add(PRT_CMD_READ_LEGACY, new PktHandler(Internal_ReadLegacySerialBoardAddress));
      mhtPacketHandlers.Add(PRT_CMD_WRITE_LEGACY, new PktHandler(Internal_WriteLegacySerialBoardAddress));

      // Workshop commands
      mhtPacketHandlers.Add(WPRT_CMD_READ_MASK, new PktHandler(Internal_ReadProtocolMask));
      mhtPacketHandlers.Add(WPRT_CMD_WRITE_MASK, new PktHandler(Internal_WriteProtocolMask));

      // ECAN datalogger commands
      mhtPacketHandlers.Add(WAPP_CMD_READ_ECAN_CFG, new PktHandler(Internal_ReadECANConfig));
      mhtPacketHandlers.Add(WAPP_CMD_WRITE_ECAN_CFG, new PktHandler(Internal_WriteECANConfig));

      // Application layer commands
      mhtPacketHandlers.Add(APP_CMD_READ_ADDRESS_BOOK, new PktHandler(Internal_ReadAddressBook));
      mhtPacketHandlers.Add(APP_CMD_WRITE_ADDRESS_BOOK, new PktHandler(Internal_WriteAddressBook));
      mhtPacketHandlers.Add(APP_CMD_TEST_ADDRESS_BOOK, new PktHandler(Internal_TestAddressBook));

      mhtPacketHandlers.Add(APP_CMD_SMS_READ_DIGITAL_ALARM_CONFIG, new PktHandler(Internal_ReadDigitalAlarmConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_WRITE_DIGITAL_ALARM_CONFIG, new PktHandler(Internal_WriteDigitalAlarmConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_READ_DIGITAL_ALARM_STATES, new PktHandler(Internal_ReadDigitalAlarmStates));
      mhtPacketHandlers.Add(APP_CMD_SMS_READ_DIGITAL_CONTROL_OPTIONS, new PktHandler(Internal_ReadDigitalControlOptions));
      mhtPacketHandlers.Add(APP_CMD_SMS_WRITE_DIGITAL_CONTROL_OPTIONS, new PktHandler(Internal_WriteDigitalControlOptions));


      mhtPacketHandlers.Add(APP_CMD_SMS_READ_ANALOG_ALARM_CONFIG, new PktHandler(Internal_ReadAnalogAlarmConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_WRITE_ANALOG_ALARM_CONFIG, new PktHandler(Internal_WriteAnalogAlarmConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_READ_ANALOG_ALARM_STATES, new PktHandler(Internal_ReadAnalogAlarmStates));
      mhtPacketHandlers.Add(APP_CMD_SMS_READ_ANALOG_CONTROL_OPTIONS, new PktHandler(Internal_ReadAnalogControlOptions));
      mhtPacketHandlers.Add(APP_CMD_SMS_WRITE_ANALOG_CONTROL_OPTIONS, new PktHandler(Internal_WriteAnalogControlOptions));

      mhtPacketHandlers.Add(APP_CMD_SMS_READ_PULSECOUNT_ALARM_CONFIG, new PktHandler(Internal_ReadPulseCountAlarmConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_WRITE_PULSECOUNT_ALARM_CONFIG, new PktHandler(Internal_WritePulseCountAlarmConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_READ_PULSECOUNT_ALARM_STATES, new PktHandler(Internal_ReadPulseCountAlarmStates));

      mhtPacketHandlers.Add(APP_CMD_SMS_READ_CONTROL_PROGRAM_NAME, new PktHandler(Internal_ReadControlProgramName));
      mhtPacketHandlers.Add(APP_CMD_SMS_WRITE_CONTROL_PROGRAM_NAME, new PktHandler(Internal_WriteControlProgramName));
      mhtPacketHandlers.Add(APP_CMD_SMS_READ_CONTROL_PROGRAM_CONFIG, new PktHandler(Internal_ReadControlProgramConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_WRITE_CONTROL_PROGRAM_CONFIG, new PktHandler(Internal_WriteControlProgramConfig));
      mhtPacketHandlers.Add(APP_CMD_SMS_READ_CONTROL_PROGRAM_STATES, new PktHandler(Internal_ReadControlProgramStates));

      mhtPacketHandlers.Add(APP_CMD_READ_P2PMODE_CONFIGURATION, new PktHandler(Internal_ReadP2PModeConfiguration));
      mhtPacketHandlers.Add(APP_CMD_WRITE_P2PMODE_CONFIGURATION, new PktHandler(Internal_WriteP2PModeConfiguration));
    }

    /// <summary>
    /// Returns true only when the port opened. Any exception raised while opening or pulsing the
    /// lines is swallowed and reported as false.
    /// </summary>
    public bool OpenSerialPort(string serialPort)
    {
      // An open port is closed first, which also drops its buffered bytes and queued items.
      if (mPortState != PortState.CLOSED)
        CloseSerialPort();

      // Fixed at 57600 baud, no parity, 8 data bits and one stop bit.
      mComPort = new FixedSerialPort(serialPort, 57600, Parity.None, 8, StopBits.One);
      try
      {
        mComPort.Open();
        if (mComPort.IsOpen)
        {
          // The receive handler is attached only after a successful open, and CloseSerialPort
          // detaches it again.
          mComPort.DataReceived += new SerialDataReceivedEventHandler(mComPort_DataReceived);
          mPortState = PortState.IDLE;
          mPortName = serialPort;
          // Re-arms CheckForUSBDisconnection, so a disappearance of this newly opened port is
          // reported again.
          mfIssuedDisconnectEvent = false;
          // Drives RTS and DTR high for 100 ms, then low, and waits a further 250 ms, blocking the
          // caller for about 350 ms before returning.
          mComPort.RtsEnable = true;
          mComPort.DtrEnable = true;
          System.Threading.Thread.Sleep(100);
          mComPort.RtsEnable = false;
          mComPort.DtrEnable = false;
          System.Threading.Thread.Sleep(250);
          return true;
        }
      }
      catch (Exception)
      {
      }

      return false;
    }

    /// <summary>
    /// Takes whatever follows the first three characters of the port name: "COM12" gives 12, while
    /// "COM", the empty name left after closing, or a non-numeric tail give 0.
    /// </summary>
    public int GetPortNumber()
    {
      string portName = mPortName;
      int portNumber = 0;
      if (portName.Length > 3)
        int.TryParse(portName.Substring(3), out portNumber);
      return portNumber;
    }

    public void CloseSerialPort()
    {
      CloseSerialPort(false);
    }

    /// <summary>
    /// With USBDied true it skips Close on a port that has already gone and raises the disconnect
    /// event after cleanup. With false it closes normally and raises nothing. It does nothing when
    /// already CLOSED.
    /// </summary>
    public void CloseSerialPort(bool USBDied)
    {
      if (mPortState != PortState.CLOSED)
      {
        if (USBDied == false)
        {
          Console.WriteLine("Close");
          mComPort.Close();
        }
        // Removing a newly built delegate works because delegates compare equal by target and
        // method.
        mComPort.DataReceived -= new SerialDataReceivedEventHandler(mComPort_DataReceived);
        mPortState = PortState.CLOSED;
        mPortName = String.Empty;
        // The buffer is cleared under its lock because the receive thread may still be appending
        // to it.
        lock (mRcvBufferLock)
          mRcvBuffer.Clear();
        mPacketQueue.Clear();
        if (USBDied)
          RaiseEvent(mUSBDisconnected, null);
      }
    }

    /// <summary>
    /// Reports the serial port's own open flag rather than mPortState, and false before any port
    /// has been created.
    /// </summary>
    public bool IsSerialPortOpen()
    {
      if (mComPort == null)
        return false;
      return mComPort.IsOpen;
    }
    // Event plumbing
    protected void RaiseEvent(Delegate eventDelegate, params object[] args)
    {
      // Posting hands delivery to the captured context, so listeners do not run on the serial
      // receive thread. A null delegate, meaning no subscribers, is skipped at delivery.
      mAsyncOperation.Post(delegate(object argobj) {
        if (eventDelegate != null) {
            eventDelegate.DynamicInvoke(argobj as object[]);
        }
       }, args);
    }

    void tmrPacketTimeout_Tick(object sender, EventArgs e)
    {
      // A vanished port closes the handler before any countdown is considered.
      if (CheckForUSBDisconnection())
      {
        CloseSerialPort();
        return;
      }
      // Counting pauses while mTimeout is zero or the port is shut. Expiry logic runs only on the
      // tick that takes the count from 1 to 0.
      if ((mTimeout > 0) && IsSerialPortOpen())
      {
        mTimeout--;
        if (mTimeout == 0)
        {
          // IDLE and CLOSED need no action on expiry.
          switch (mPortState)
          {
            case PortState.DELAY:
              mPortState = PortState.IDLE;
              ProcessQueue();
              break;
            case PortState.WAIT_REPLY:
              RaiseEvent(mPacketReplyFailure, new object[] { String.Format("Network Packet Timeout: 0x{0:X4}", mCurPacketId) });
              mPortState = PortState.IDLE;
              ProcessQueue();
              break;
          }
        }
      }
    }

    /// <summary>
    /// Returns true at most once per opened port. An empty name means no port is open, and
    /// mfIssuedDisconnectEvent stays set until OpenSerialPort clears it. The name must match a
    /// currently listed port exactly, including case.
    /// </summary>
    bool CheckForUSBDisconnection()
    {
      if (mPortName == String.Empty)
        return false;
      if (mfIssuedDisconnectEvent == true)
        return false;
      string[] portNames = SerialPort.GetPortNames();
      foreach (string portName in portNames)
      {
        if (portName.CompareTo(mPortName) == 0)
          return false;
      }
      mfIssuedDisconnectEvent = true;
      RaiseEvent(mUSBDisconnected, null);
      return true;
    }

    delegate void PktHandler(byte[] pkt);
    /// <summary>
    /// Runs on the serial port's event thread, so every packet handler dispatched from here runs on
    /// that thread too.
    /// </summary>
    private void mComPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      if (mComPort.IsOpen == false)
        return;

      // Reads exactly the number of bytes reported as waiting at this moment.
      byte[] packetBytes = new byte[mComPort.BytesToRead];
      mComPort.Read(packetBytes, 0, packetBytes.Length);
      lock(mRcvBufferLock)
        mRcvBuffer.AddRange(packetBytes);
      // Every whole frame in the buffer is handled, one after another.
      ProcessIncomingData();
    }

    /// <summary>
    /// Takes at most one frame per call, then calls itself for the next. It returns as soon as the
    /// buffer no longer holds a whole frame.
    /// </summary>
    private void ProcessIncomingData()
    {
      List<byte> pktList = null;
      int pktLen = 0;
      lock (mRcvBufferLock)
      {
        // Fewer than PACKET_HEAD_SIZE bytes cannot hold the sync bytes and length, so it waits for
        // more data.
        if (mRcvBuffer.Count < PACKET_HEAD_SIZE)
          return;
        // do validation as we go
        bool fDone = false;
        while (!fDone)
        {
          // Check if the preamble matches
          if ((mRcvBuffer[0] == PACKET_SYNC_1) &&
              (mRcvBuffer[1] == PACKET_SYNC_2) &&
              (mRcvBuffer[2] == PACKET_SYNC_3))
          {
            fDone = true;
            continue;
          }
          // Leading bytes that do not start the three-byte sync are dropped one at a time, until a
          // header lines up or too few bytes remain.
          mRcvBuffer.RemoveAt(0);
          if (mRcvBuffer.Count < PACKET_HEAD_SIZE)
            return;
        }
        // If the packet length is indicated
        int pktLength = mRcvBuffer[POS_LENHI] * 256 + mRcvBuffer[POS_LENLO];
        if (mRcvBuffer.Count < PACKET_HEAD_SIZE+pktLength)
          return;

        pktList = new List<byte>();
        pktLen = PACKET_HEAD_SIZE + pktLength;
        // The frame is copied out so its handler can run outside the lock while more bytes arrive.
        pktList.AddRange(ByteListHelper.SubByteList(mRcvBuffer, 0, pktLen));
      }
      // Builds the key in the same form used when registering handlers in the constructor.
      int subCmdCode = (pktList[POS_CMD] << 8) + pktList[POS_SUBCMD];
      PktHandler handler = mhtPacketHandlers[subCmdCode] as PktHandler;
      // A code with no registered handler is not dispatched and leaves mTimeout running, but its
      // frame is still removed below.
      if (handler != null)
      {
        handler(pktList.ToArray());
        // Clears any pending countdown, so the timer does not also report this request as failed.
        mTimeout = 0;
      }
      // Remove packet
      lock (mRcvBufferLock)
      {
        // The buffer can be shorter than the frame if CloseSerialPort cleared it while the handler
        // ran. In that case whatever remains is dropped.
        if (pktLen <= mRcvBuffer.Count)
        {
          mRcvBuffer.RemoveRange(0, pktLen);
        }
        else
        {
          // if we get here we have a buffer corruption problem
          // just clear the buffer.
          mRcvBuffer.Clear();
        }
        // Any complete frame, handled or not, ends a WAIT_REPLY or DELAY state here and lets
        // ProcessQueue continue while the port is open.
        if (IsSerialPortOpen())
        {
          // Move to idle state and try processing queue
          mPortState = PortState.IDLE;
          ProcessQueue();
        }
      }
      // A burst may hold another whole frame behind this one.
      ProcessIncomingData();
    }
  }
}
