/*
 * Builds and sends one command packet per public method, covering workshop diagnostics, IO point
 * values and settings, calibration, data logging, peripheral and radio settings, link layer and
 * serial protocol configuration. Every method follows the same three steps. BuildPacketStart is
 * called with a command code, then payload bytes are written into the shared _packetBuffer at
 * _pktPos, which each write advances. Finally BuildPacketSend or BuildPacketSendWithTimeout is
 * called. Field order in each method is the order on the wire, and because _packetBuffer and
 * _pktPos are shared fields, one packet must reach its send call before the next BuildPacketStart.
 * No method here reads a reply.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Timers;

/* Packet Handling */

namespace PelnoNor
{
    public partial class PacketHandler
    {
        /* Workshop system commands */

        public void SendGetRTCCalibration()
        {
            // Carries no payload. The command code placed by BuildPacketStart is the whole
            // request, and every other parameterless Send method here uses the same two-call
            // shape.
            BuildPacketStart(WSYS_CMD_READ_RTC_CAL);
            BuildPacketSend();
        }

        public void SendWorkshopGetDiags()
        {
            // The command code alone selects the diagnostics request, so the payload is empty, as
            // in the RTC calibration read above.
            BuildPacketStart(WSYS_CMD_GET_DIAGS);
            BuildPacketSend();
        }

        /* IO Configuration commands */

        public void SendReadIOConfig()
        {
            BuildPacketStart(IO_CMD_READ_IO_CFG);
            BuildPacketSend();
        }

        /// <summary>
        /// Two count bytes follow the command, totalAI first and then totalAO. Each is a raw byte,
        /// so counts range from 0 to 255 with no further checks here.
        /// </summary>
        public void SendWriteIOConfig(byte totalAI, byte totalAO)
        {
            BuildPacketStart(IO_CMD_WRITE_IO_CFG);
            _packetBuffer[_pktPos++] = totalAI;
            _packetBuffer[_pktPos++] = totalAO;
            BuildPacketSend();
        }

        /* Transaction Functions - Digital Input related */

        public void SendReadDigitalInputValues(byte flags, byte startPoint, byte endPoint)
        {
            // The range bytes go before flags even though flags is the first parameter, so the
            // wire order is startPoint, endPoint, flags. The DO, AI and AO value reads below use
            // the same three-byte layout.
            BuildPacketStart(IO_CMD_READ_DI_VALUES);
            _packetBuffer[_pktPos++] = startPoint;
            _packetBuffer[_pktPos++] = endPoint;
            _packetBuffer[_pktPos++] = flags;
            
            BuildPacketSend();
        }

        public void SendReadDigitalInputProperties(byte pointId)
        {
            // A single pointId byte selects the point. The read-properties, read-name,
            // read-logging-config and read-calibration requests for every point type share this
            // one-byte payload.
            BuildPacketStart(IO_CMD_READ_DI_PROPS);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        /// <summary>
        /// The payload is three bytes in parameter order. debounceMS is a single byte, so the
        /// debounce value sent can only be 0 to 255.
        /// </summary>
        public void SendWriteDigitalInputProperties(byte pointId, byte flags, byte debounceMS)
        {
            BuildPacketStart(IO_CMD_WRITE_DI_PROPS);
            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = flags;
            _packetBuffer[_pktPos++] = debounceMS;
                        
            BuildPacketSend();
        }

        public void SendReadDigitalInputName(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_DI_NAME);
            _packetBuffer[_pktPos++] = pointId;

            BuildPacketSend();
        }

        public void SendWriteDigitalInputName(byte pointId, string pointName)
        {
            BuildPacketStart(IO_CMD_WRITE_DI_NAME);
            _packetBuffer[_pktPos++] = pointId;
            
            // The name follows the point id and is appended through BuildPacketAddString with
            // MAX_POINTNAME as its bound. The DO name write uses the same layout and bound.
            BuildPacketAddString(pointName, MAX_POINTNAME);

            BuildPacketSend();
        }

        public void SendReadDigitalInputLoggingConfig(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_DI_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWriteDigitalInputLoggingConfig(byte pointId, uint intervalMS, byte eventFlags)
        {
            BuildPacketStart(IO_CMD_WRITE_DI_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;

            // intervalMS goes through the 32-bit helper, so the packet holds pointId, then the
            // interval, then the eventFlags byte last. The DO logging write repeats this layout.
            BuildPacketAddUInt32(intervalMS);
            
            _packetBuffer[_pktPos++] = eventFlags;
                        
            BuildPacketSend();
        }

        /* Transaction Functions - Digital Output related */

        public void SendReadDigitalOutputValues(byte flags, byte startPoint, byte endPoint)
        {
            BuildPacketStart(IO_CMD_READ_DO_VALUES);
            _packetBuffer[_pktPos++] = startPoint;
            _packetBuffer[_pktPos++] = endPoint;
            _packetBuffer[_pktPos++] = flags;
            
            BuildPacketSend();
        }

        /// <summary>
        /// Packs pointData into bits and sends them after the same start, end and flags header used
        /// by the value reads. The first array element lands in bit 0 of the first byte, the ninth
        /// in bit 0 of the second, and so on.
        /// </summary>
        public void SendWriteDigitalOutputValues(byte flags, byte startPoint, byte endPoint, bool[] pointData)
        {
            // Create byte array to represent bits.
            byte[] bytes = new byte[(pointData.GetLength(0) / 8) + 1];
            // The byte array holds Length / 8 + 1 entries. Ten points give 2 bytes, and eight
            // points also give 2 bytes with the second left at zero. An empty array still yields
            // one zero byte. bitMultiplier is the value of the current bit and walks 1, 2, 4 up to
            // 128.
            int byteIndex = 0, bitMultiplier = 1;

            // Set all to zero, initially
            bytes[0] = 0;

            // For each bool, add a bit.
            for (int i = 0; i < pointData.GetLength(0); i++)
            {

                // Adding the bit value acts like OR because each bit position in a byte is visited
                // once. For pointData {true, false, true} the first byte ends as 1 + 4 = 5.
                if (pointData[i])
                    bytes[byteIndex] += (byte)bitMultiplier;

                // Next bit
                bitMultiplier *= 2;

                // See if reached end of byte.
                if (bitMultiplier == 256)
                {
                    // Next byte.
                    bitMultiplier = 1;
                    // After eight bits the index moves to the next byte. The bound check keeps the
                    // zeroing write inside the array.
                    byteIndex++;
                    if (byteIndex < bytes.GetLength(0))
                        bytes[byteIndex] = 0;
                }
            }

            BuildPacketStart(IO_CMD_WRITE_DO_VALUES);
            _packetBuffer[_pktPos++] = startPoint;
            _packetBuffer[_pktPos++] = endPoint;
            _packetBuffer[_pktPos++] = flags;

            // Every packed byte is appended, including a trailing zero byte when the count is a
            // multiple of eight. The number of data bytes therefore depends only on pointData's
            // length, not on startPoint or endPoint.
            for (int i = 0; i < bytes.GetLength(0); i++)
                _packetBuffer[_pktPos++] = bytes[i];

            BuildPacketSend();
        }

        public void SendReadDigitalOutputProperties(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_DO_PROPS);
            _packetBuffer[_pktPos++] = pointId;
                        
            BuildPacketSend();
        }

        public void SendWriteDigitalOutputProperties(byte pointId, byte flags,
            uint pulseOnMS, uint pulseOffMS, byte repeatCount)
        {
            BuildPacketStart(IO_CMD_WRITE_DO_PROPS);
            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = flags;

            // The two 32-bit pulse times sit between the flags byte and the one-byte repeatCount,
            // on time before off time. repeatCount is a byte, so it ranges from 0 to 255.
            BuildPacketAddUInt32(pulseOnMS);
            BuildPacketAddUInt32(pulseOffMS);

            _packetBuffer[_pktPos++] = repeatCount;

            BuildPacketSend();
        }

        public void SendReadDigitalOutputName(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_DO_NAME);
            _packetBuffer[_pktPos++] = pointId;

            BuildPacketSend();
        }

        public void SendWriteDigitalOutputName(byte pointId, string pointName)
        {
            BuildPacketStart(IO_CMD_WRITE_DO_NAME);
            _packetBuffer[_pktPos++] = pointId;
            
            BuildPacketAddString(pointName, MAX_POINTNAME);

            BuildPacketSend();
        }

        public void SendReadDigitalOutputLoggingConfig(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_DO_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWriteDigitalOutputLoggingConfig(byte pointId, uint intervalMS, byte eventFlags)
        {
            BuildPacketStart(IO_CMD_WRITE_DO_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;

            BuildPacketAddUInt32(intervalMS);

            _packetBuffer[_pktPos++] = eventFlags;
                                    
            BuildPacketSend();
        }
        
        /* Transaction Functions - Analogue Input related */

        public void SendReadAnalogueInputValues(byte flags, byte startPoint, byte endPoint)
        {
            BuildPacketStart(IO_CMD_READ_AI_VALUES);
            _packetBuffer[_pktPos++] = startPoint;
            _packetBuffer[_pktPos++] = endPoint;
            _packetBuffer[_pktPos++] = flags;
            
            BuildPacketSend();
        }

        public void SendReadAnalogueInputProperties(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_AI_PROPS);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWriteAnalogueInputProperties(byte pointId, 
            byte flags, uint scaleMin, uint scaleMax, eAnalogMode inputMode,
            byte averagingWindowLength)
        {
            BuildPacketStart(IO_CMD_WRITE_AI_PROPS);

            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = flags;
            // scaleMin and scaleMax are unsigned here. SendWriteAnalogueInputSignProperties below
            // sends the same command with the same field order but with signed limits.
            BuildPacketAddUInt32(scaleMin);
            BuildPacketAddUInt32(scaleMax);
            // The enum is cast to a byte, so only its low eight bits reach the device. The
            // averaging window length follows as one more byte.
            _packetBuffer[_pktPos++] = (byte)inputMode;
            _packetBuffer[_pktPos++] = averagingWindowLength;
                        
            BuildPacketSend();
        }

        public void SendWriteAnalogueInputSignProperties(byte pointId, 
            byte flags, int scaleMinSign, int scaleMaxSign, eAnalogMode inputMode,
            byte averagingWindowLength)
        {
            // Uses IO_CMD_WRITE_AI_PROPS, the same code as the unsigned variant, so the device
            // sees an identical layout. The only difference is that the scale limits go through
            // BuildPacketAddInt32 and may be negative, for example -100 to 100.
            BuildPacketStart(IO_CMD_WRITE_AI_PROPS);

            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = flags;
            BuildPacketAddInt32(scaleMinSign);
            BuildPacketAddInt32(scaleMaxSign);
            _packetBuffer[_pktPos++] = (byte)inputMode;
            _packetBuffer[_pktPos++] = averagingWindowLength;
                        
            BuildPacketSend();
        }
        
        public void SendReadAnalogueInputName(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_AI_NAME);
            _packetBuffer[_pktPos++] = pointId;

            BuildPacketSend();
        }

        public void SendWriteAnalogueInputName(byte pointId, string pointName, string scaleUnits)
        {
            BuildPacketStart(IO_CMD_WRITE_AI_NAME);
            _packetBuffer[_pktPos++] = pointId;
            
            BuildPacketAddString(pointName, MAX_POINTNAME);
            // The units string follows the name, and each has its own bound, MAX_POINTNAME then
            // MAX_SCALEUNITSNAME. The AO name write below uses the same two-string layout.
            BuildPacketAddString(scaleUnits, MAX_SCALEUNITSNAME);

            BuildPacketSend();
        }

        public void SendReadAnalogueInputLoggingConfig(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_AI_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWriteAnalogueInputLoggingConfig(byte pointId, uint intervalMS, 
            uint triggerA, uint triggerB, uint triggerC, byte eventFlags)
        {
            BuildPacketStart(IO_CMD_WRITE_AI_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;

            // The interval and the three triggers are appended in this fixed order as 32-bit
            // unsigned values, between the point id and the trailing eventFlags byte. The AO
            // logging write uses the same sequence.
            BuildPacketAddUInt32(intervalMS);
            BuildPacketAddUInt32(triggerA);
            BuildPacketAddUInt32(triggerB);
            BuildPacketAddUInt32(triggerC);

            _packetBuffer[_pktPos++] = eventFlags;

            BuildPacketSend();
        }

        /* Transaction Functions - Analogue Output related */

        public void SendReadAnalogueOutputValues(byte flags, byte startPoint, byte endPoint)
        {
            BuildPacketStart(IO_CMD_READ_AO_VALUES);
            _packetBuffer[_pktPos++] = startPoint;
            _packetBuffer[_pktPos++] = endPoint;
            _packetBuffer[_pktPos++] = flags;

            BuildPacketSend();
        }

        public void SendWriteAnalogueOutputValues(byte flags, byte startPoint, byte endPoint, uint[] pointData)
        {
            BuildPacketStart(IO_CMD_WRITE_AO_VALUES);

            _packetBuffer[_pktPos++] = startPoint;
            _packetBuffer[_pktPos++] = endPoint;
            _packetBuffer[_pktPos++] = flags;

            // One 32-bit value is appended per array element. The array length, not the
            // start-to-end range, sets how many values follow: a range of 0 to 3 with a
            // two-element array sends two values.
            for (int i = 0; i < pointData.GetLength(0); i++)
                BuildPacketAddUInt32(pointData[i]);
        
            BuildPacketSend();
        }

        public void SendReadAnalogueOutputProperties(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_AO_PROPS);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWriteAnalogueOutputProperties(byte pointId,
            byte flags, uint scaleMin, uint scaleMax, eAnalogMode outputMode)
        {
            BuildPacketStart(IO_CMD_WRITE_AO_PROPS);
            
            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = flags;
            BuildPacketAddUInt32(scaleMin);
            BuildPacketAddUInt32(scaleMax);
            _packetBuffer[_pktPos++] = (byte)outputMode;

            BuildPacketSend();
        }


        public void SendWriteAnalogueOutputSignProperties(byte pointId,
            byte flags, int scaleMinSign, int scaleMaxSign, eAnalogMode outputMode)
        {
            // Shares IO_CMD_WRITE_AO_PROPS with the unsigned variant above. The scale limits go
            // through the signed 32-bit helper, and the mode byte follows as before.
            BuildPacketStart(IO_CMD_WRITE_AO_PROPS);

            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = flags;
            BuildPacketAddInt32(scaleMinSign);
            BuildPacketAddInt32(scaleMaxSign);
            _packetBuffer[_pktPos++] = (byte)outputMode;

            BuildPacketSend();
        }

        public void SendReadAnalogueOutputName(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_AO_NAME);
            _packetBuffer[_pktPos++] = pointId;

            BuildPacketSend();
        }

        public void SendWriteAnalogueOutputName(byte pointId, string pointName, string scaleUnits)
        {
            BuildPacketStart(IO_CMD_WRITE_AO_NAME);
            _packetBuffer[_pktPos++] = pointId;
            
            BuildPacketAddString(pointName, MAX_POINTNAME);
            BuildPacketAddString(scaleUnits, MAX_SCALEUNITSNAME);
                                    
            BuildPacketSend();
        }
        
        public void SendReadAnalogueOutputLoggingConfig(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_AO_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWriteAnalogueOutputLoggingConfig(byte pointId, uint intervalMS, 
            uint triggerA, uint triggerB, uint triggerC, byte eventFlags)
        {
            BuildPacketStart(IO_CMD_WRITE_AO_LOGGING_CONF);
            
            _packetBuffer[_pktPos++] = pointId;
            BuildPacketAddUInt32(intervalMS);
            BuildPacketAddUInt32(triggerA);
            BuildPacketAddUInt32(triggerB);
            BuildPacketAddUInt32(triggerC);
            _packetBuffer[_pktPos++] = eventFlags;
                                    
            BuildPacketSend();
        }

        /* Transaction Functions - Pulse Count related */

        public void SendReadPulseCountValues(byte startPointId, byte endPointId)
        {
            BuildPacketStart(IO_CMD_READ_PULSE_COUNT);
            _packetBuffer[_pktPos++] = startPointId;
            _packetBuffer[_pktPos++] = endPointId;
                        
            BuildPacketSend();
        }

        public void SendWritePulseCountValues(byte startPointId, byte endPointId, uint[] values)
        {
            BuildPacketStart(IO_CMD_WRITE_PULSE_COUNT);
            _packetBuffer[_pktPos++] = startPointId;
            _packetBuffer[_pktPos++] = endPointId;

            // As with the AO value write, the array's length alone decides how many 32-bit counts
            // follow the two range bytes. An empty array sends only the range.
            for (int i = 0; i < values.Length; i++)
                BuildPacketAddUInt32(values[i]);
        
            BuildPacketSend();
        }

        public void SendReadAnalogueInputCalibration(byte pointId)
        {
            // Uses the WIO_ command set for calibration, with the same one-byte point id payload
            // as the IO_ reads.
            BuildPacketStart(WIO_CMD_READ_AI_CAL);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendReadAnalogueOutputCalibration(byte pointId)
        {
            BuildPacketStart(WIO_CMD_READ_AO_CAL);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWriteAnalogueInputCalibration(byte pointId, uint gain, sbyte offset)
        {
            BuildPacketStart(WIO_CMD_WRITE_AI_CAL);
            _packetBuffer[_pktPos++] = pointId;
            BuildPacketAddUInt32(gain);
            // The signed offset is cast to byte. In C#'s default unchecked context this keeps the
            // two's-complement bits, so -1 is sent as 255, -128 as 128, and 5 stays 5.
            _packetBuffer[_pktPos++] = (byte)offset;
                                    
            BuildPacketSend();
        }

        public void SendWriteAnalogueOutputCalibration(byte pointId, uint gain, sbyte offset)
        {
            BuildPacketStart(WIO_CMD_WRITE_AO_CAL);
            _packetBuffer[_pktPos++] = pointId;
            // Gain goes out as a 32-bit unsigned value and is followed by the single offset byte,
            // the same layout as the AI calibration write.
            BuildPacketAddUInt32(gain);
            _packetBuffer[_pktPos++] = (byte)offset;
                                    
            BuildPacketSend();
        }

        public void SendReadPulseCountingLoggingConfig(byte pointId)
        {
            BuildPacketStart(IO_CMD_READ_PC_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;
                                    
            BuildPacketSend();
        }

        public void SendWritePulseCountingLoggingConfig(byte pointId, uint intervalMS, uint eventTrigger, byte flags)
        {
            BuildPacketStart(IO_CMD_WRITE_PC_LOGGING_CONF);
            _packetBuffer[_pktPos++] = pointId;

            BuildPacketAddUInt32(intervalMS);
            // Pulse counting has one 32-bit event trigger, not the three triggers of the analogue
            // logging writes. The flags byte comes last.
            BuildPacketAddUInt32(eventTrigger);
            
            _packetBuffer[_pktPos++] = flags;
                                    
            BuildPacketSend();
        }

        /* Transaction Functions - Data Logging related */

        public void SendClearDataLoggingRecords()
        {
            BuildPacketStart(IO_CMD_CLEAR_DATALOG_RECORDS);
            BuildPacketSend();
        }

        public void SendClearDataLoggingConfiguration()
        {
            BuildPacketStart(IO_CMD_CLEAR_DATALOG_CONF);
            BuildPacketSend();
        }

        public void SendReadDataLoggingByPeriod(uint startTimestamp, uint endTimestamp)
        {
            BuildPacketStart(IO_CMD_READ_DATALOG_BY_PERIOD);
            // The start timestamp is written before the end timestamp, each through the 32-bit
            // unsigned helper.
            BuildPacketAddUInt32(startTimestamp);
            BuildPacketAddUInt32(endTimestamp);
            BuildPacketSend();
        }

        public void SendReadDataLoggingContinue()
        {
            BuildPacketStart(IO_CMD_READ_DATALOG_CONTINUE);
            BuildPacketSend();
        }

        /* Transaction Functions - User Peripheral related */

        public void SendUserPeripheralReadConfig()
        {
            BuildPacketStart(PRP_CMD_READ_CFG);
            BuildPacketSend();
        }

        public void SendUserPeripheralWriteConfig(byte UART, uint baudRate)
        {
            BuildPacketStart(PRP_CMD_WRITE_CFG);

            _packetBuffer[_pktPos++] = UART;
            // The UART selector byte comes first. The baud rate is sent as a full 32-bit value, so
            // rates above 65535, such as 115200, fit without truncation.
            BuildPacketAddUInt32(baudRate);
            
            BuildPacketSend();
        }


        public void SendReadHopeConfig()
        {
            BuildPacketStart(PRP_CMD_HP_READ_CFG);

            // May contain the system name, which must be read from flash.  As flash write enable/erase is required for this
            // operation, it can introduce a delay of around 50 to 100 ms.

            BuildPacketSendWithTimeout(EXTENDED_TIMEOUT);
        }

        public void SendWriteHopeConfig( byte Power, byte Sequence,
            byte RSSITrig, byte SiteNum, byte RadioNum)
        {
            BuildPacketStart(PRP_CMD_HP_WRITE_CFG);

            // Five single-byte settings are written in parameter order. The packet is sent with
            // EXTENDED_TIMEOUT, like the Hope config read above.
            _packetBuffer[_pktPos++] = Power;
            _packetBuffer[_pktPos++] = Sequence;
            _packetBuffer[_pktPos++] = RSSITrig;
            _packetBuffer[_pktPos++] = SiteNum;
            _packetBuffer[_pktPos++] = RadioNum;

            BuildPacketSendWithTimeout(EXTENDED_TIMEOUT);
        }

        /* Transaction Functions - Peripheral Forwarding */

        public void SendWritePeripheralForwardCommand(int delayMS, byte[] hexData)
        {
            BuildPacketStart(WPRP_CMD_FORWARD);
            // delayMS is cast to ushort, so values above 65535 wrap: 70000 becomes 4464 on the
            // wire.
            BuildPacketAddUInt16( (ushort)delayMS);

            int strLength = hexData.GetLength(0);

            // hexData is copied byte for byte after the delay field. No length field is written
            // here, so the bytes simply run to the end of the payload.
            for (int i = 0; i < strLength; i++)
                _packetBuffer[_pktPos++] = hexData[i];

            // The timeout grows with the delay through integer division. For example, 2500 gives
            // 2500 / 100 + 1 = 26, and any delay below 100 gives 1. It uses the int parameter
            // rather than the wrapped ushort, so 70000 gives 701 even though 4464 is sent.
            BuildPacketSendWithTimeout(delayMS / 100 + 1);
        }

        /* Transaction Functions - Spark Box Configuration Commands */

        public void SendReadSBConfig()
        {
            BuildPacketStart(WPRP_CMD_SC_READ_CFG);
            BuildPacketSend();
        }
        public void SendWriteSBConfig(byte mode)
        {
            // Masking keeps only the low two bits, so the byte sent is 0 to 3. For example, 5
            // becomes 1, 4 becomes 0, and 7 becomes 3.
            byte validmode = (byte)(mode & 0x03);
            
            // Masking with 0x03 keeps the mode parameter valid - or reverts it to 0 if a rogue value supplied
            BuildPacketStart(WPRP_CMD_SC_WRITE_CFG);
            _packetBuffer[_pktPos++] = validmode;

            BuildPacketSend();
        }

        /* Transaction Functions - Spread Spectrum Specific Commands */

        public void SendReadHopeCust()
        {
           BuildPacketStart(WPRP_CMD_HP_READ_CUST);
           // Sent with the same extended timeout as the other radio configuration
           // commands.
           BuildPacketSendWithTimeout(EXTENDED_TIMEOUT);
        }

        public void SendWriteHopeCust(byte CustNum)
        {
            BuildPacketStart(WPRP_CMD_HP_WRITE_CUST);
            // The single customer number byte is the whole payload. It is sent with
            // EXTENDED_TIMEOUT to match the other radio configuration commands.
            _packetBuffer[_pktPos++] = CustNum;
            BuildPacketSendWithTimeout(EXTENDED_TIMEOUT); 
        }

        /* Transaction Functions - Link Layer related */

        public void SendLinkLayerReadConfig()
        {
            BuildPacketStart(LL_CMD_READ_CFG);
            BuildPacketSend();
        }

        public void SendLinkLayerWriteConfig(byte UART, byte llConfig)
        {
            BuildPacketStart(LL_CMD_WRITE_CFG);

            _packetBuffer[_pktPos++] = UART;
            // The UART byte selects which port the link layer settings apply to, and llConfig
            // follows as one byte.
            _packetBuffer[_pktPos++] = llConfig;
                                    
            BuildPacketSend();
        }

        public void SendLinkLayerReadGPRSConfig(byte UART)
        {
            BuildPacketStart(LL_CMD_READ_GPRS_CFG);

            // Only the UART byte is sent, so GPRS settings are read for one port per request.
            _packetBuffer[_pktPos++] = UART;

            BuildPacketSend();
        }

        public void SendLinkLayerWriteGPRSConfig(byte UART,
                                                    byte IP1, byte IP2, byte IP3, byte IP4, 
                                                    ushort TCPPort,
                                                    byte pdpAuthMode,
                                                    string pdpAddress,
                                                    string username,
                                                    string password)
        {
            BuildPacketStart(LL_CMD_WRITE_GPRS_CFG);

            _packetBuffer[_pktPos++] = UART;
            _packetBuffer[_pktPos++] = IP1;
            _packetBuffer[_pktPos++] = IP2;
            _packetBuffer[_pktPos++] = IP3;
            _packetBuffer[_pktPos++] = IP4;

            // The 16-bit port follows the address, then the single auth-mode byte, ahead of the
            // three bounded strings.
            BuildPacketAddUInt16(TCPPort);
            _packetBuffer[_pktPos++] = pdpAuthMode;

            // The PDP address is limited to 32, and the username and password are each limited
            // to 20.
            BuildPacketAddString(pdpAddress, 32);
            BuildPacketAddString(username, 20);
            BuildPacketAddString(password, 20);

            BuildPacketSend();
        }

        public void SendLinkLayerReadSMSConfig(byte UART)
        {
            BuildPacketStart(LL_CMD_READ_SMS_CFG);

            _packetBuffer[_pktPos++] = UART;

            BuildPacketSend();
        }

        public void SendLinkLayerWriteSMSConfig(byte UART, byte provider,
                                                string callCentre, 
                                                string balanceMsg, 
                                                string balanceNumber)
        {
            BuildPacketStart(LL_CMD_WRITE_SMS_CFG);

            _packetBuffer[_pktPos++] = UART;
            _packetBuffer[_pktPos++] = provider;

            // Convert to BCD
            ulong bcdCC = 0;
            // The call-centre number is encoded from the string by BuildPacketAddStringBCD. It is
            // not passed through bcdCC.
            BuildPacketAddStringBCD(callCentre);
                        
            // Unused balance check required to prevent IO
            // issue causing 12-byte string to be passed.
            if (balanceMsg == "Unused")
                balanceMsg = "";

            // The balance message takes a 10-byte field.
            BuildPacketAddString(balanceMsg, 10);

            bcdCC = 0;
            // The balance number is sent only when a balance message remains, so "Unused" or an
            // empty message sends 0. TryParse reads plain decimal and yields 0 on failure or null.
            // For example, "0412345678" gives 412345678, and "12-34" gives 0.
            if (balanceMsg.Length > 0)
                UInt64.TryParse(balanceNumber, out bcdCC);

            // The 64-bit field is always appended, so the packet keeps the same layout whether or
            // not a balance number was parsed.
            BuildPacketAddUInt64(bcdCC);
            
            BuildPacketSend();
        }

        /* Transaction Functions - Serial Protocol related */

        public void SendReadProtocolConfiguration()
        {
            BuildPacketStart(PRT_CMD_READ_CFG);
            BuildPacketSend();
        }

        public void SendWriteProtocolConfiguration(byte UART, byte Protocol)
        {
            BuildPacketStart(PRT_CMD_WRITE_CFG);

            _packetBuffer[_pktPos++] = UART;
            // The UART byte is followed by one protocol selector byte.
            _packetBuffer[_pktPos++] = Protocol;

            BuildPacketSend();
        }

        public void SendReadP2PConfiguration()
        {
            BuildPacketStart(PRT_CMD_READ_P2P_CFG);
            BuildPacketSend();
        }

        public void SendWriteP2PConfiguration(byte flags, byte failsafeOutputs, ushort maxRetries,
                                              ushort pollInterval)
        {
            BuildPacketStart(PRT_CMD_WRITE_P2P_CFG);

            _packetBuffer[_pktPos++] = flags;
            _packetBuffer[_pktPos++] = failsafeOutputs;
            // The two 16-bit values follow the two single bytes, maxRetries before pollInterval.
            // Each is limited to 0 to 65535 by its ushort type.
            BuildPacketAddUInt16(maxRetries);
            BuildPacketAddUInt16(pollInterval);

            BuildPacketSend();
        }

        public void SendReadLegacySerialBoardAddress()
        {
            BuildPacketStart(PRT_CMD_READ_LEGACY);

            BuildPacketSend();
        }

        public void SendWriteLegacySerialBoardAddress(byte Address)
        {
            BuildPacketStart(PRT_CMD_WRITE_LEGACY);

            // The board address is one byte, so 0 to 255.
            _packetBuffer[_pktPos++] = Address;

            BuildPacketSend();

        }
        //20150519 Added for workshop
        public void SendReadProtocolMask()
        {
            BuildPacketStart(WPRT_CMD_READ_MASK);

            BuildPacketSend();
        }

        public void SendWriteProtocolMask(ushort Mask)
        {
            BuildPacketStart(WPRT_CMD_WRITE_MASK);

            // The mask is written as one 16-bit value, and no other payload follows.
            BuildPacketAddUInt16(Mask);

            BuildPacketSend();
        }
        
        public void SendReadECANConfig()
        {
            BuildPacketStart(WAPP_CMD_READ_ECAN_CFG);

            BuildPacketSend();
        }
        
        public void SendWriteECANConfig(ushort wellLevel, ushort maxWaterPressure, ushort minWaterPressure)
        {
            BuildPacketStart(WAPP_CMD_WRITE_ECAN_CFG);

            // The three 16-bit values go in the order wellLevel, maxWaterPressure,
            // minWaterPressure. No check here compares the maximum with the minimum.
            BuildPacketAddUInt16(wellLevel);
            BuildPacketAddUInt16(maxWaterPressure);
            BuildPacketAddUInt16(minWaterPressure);

            BuildPacketSend();
        }
        
        /* Transaction Functions - System Full Address Book related */
        public void SendReadAddressBook()
        {
            // Like the other plain reads, only the command code is sent, and the request uses the
            // default send rather than the extended timeout.
            BuildPacketStart(APP_CMD_READ_ADDRESS_BOOK);

            BuildPacketSend();
        }
    }
}
