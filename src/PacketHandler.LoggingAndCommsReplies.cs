using System;

namespace PelnoNor
{
    public partial class PacketHandler
    {
        /// <summary>
        /// Handle Read AI Calibration Packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadAICalib(byte[] packet)
        {
            //58 06 05 ff FF 0b FE FD 08 80 02 00 00 00 00 10 05 FC
            //first bytes after command: CH FLAG

            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            byte flags = packet[bptr++];
            uint CalibrationData = 0;
            byte CalibrationTime = 0;

            // A zero flags byte means a successful read, and only then do the 32-bit calibration
            // value and time byte follow. Otherwise both are reported as 0.
            if (flags == 0)  //read 
            {
                CalibrationData = PacketExtractUInt32(ref packet, ref bptr);
                CalibrationTime = packet[bptr++];
            }

            RaiseEvent(PacketReadAICalibrationReply, new object[] { flags, channel, CalibrationData, CalibrationTime });

        }
        /// <summary>
        /// Handle Read AO Calibration Packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadAOCalib(byte[] packet)
        {
            //58 06 09 ff FF 0f FE FD 0c 80 02 00 00 00 00 00 00 06 FA
            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            byte flags = packet[bptr++];
            uint CalibrationData = 0;
            byte CalibrationTime = 0;

            // The layout matches the AI calibration reply. Only the event raised is different.
            if (flags == 0)  //read 
            {
                CalibrationData = PacketExtractUInt32(ref packet, ref bptr);
                CalibrationTime = packet[bptr++];
            }

            RaiseEvent(PacketReadAOCalibrationReply, new object[] { flags, channel, CalibrationData, CalibrationTime });

        }

        /// <summary>
        /// Handle Write AI Calibration Packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteAICalib(byte[] packet)
        {
            //58 06 06 ff ff 0f fe fd 09 80 02 00 ff 00 09
            //first bytes after command: CH FLAGS
            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            byte flags = packet[bptr++];

            RaiseEvent(PacketWriteAICalibrationReply, new object[] { flags, channel });
        }
        /// <summary>
        /// Handle Write AO Calibration Packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteAOCalib(byte[] packet)
        {
            //58 06 06 ff FF 10 FE FD 0a 80 02 00 ff 00 05 
            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            byte flags = packet[bptr++];

            RaiseEvent(PacketWriteAOCalibrationReply, new object[] { flags, channel });

        }

        private void Internal_ReadPCLoggingConf(byte[] packet)
        {
            //58 06 0b ff FF 3A FE FD 0e 80 fe 00 00 00 00 00 00 00 00 53 00 00 36 FC 
            //58 06 07 ff FF 29 FE FD 0a 80 03 FF 74 
            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            byte flags = packet[bptr++];
            uint Period = 0;
            uint Profiles = 0;
            byte logType = 0;

            // A zero flags byte means period, profiles and log type follow. Otherwise they are
            // reported as 0.
            if (flags == 0)  //read 
            {
                Period = PacketExtractUInt32(ref packet, ref bptr);
                Profiles = PacketExtractUInt32(ref packet, ref bptr);
                logType = packet[bptr++];
            }

            RaiseEvent(this.PacketReadPCLoggingConfigReply, new object[] { flags, channel, Period, Profiles, logType });
        }

        private void Internal_WritePCLoggingConf(byte[] packet)
        {
            //58 06 07 ff FF 3B FE FD 0e 80 03 00 b4 
            int bptr = POS_MSG_START;
            byte channel = packet[bptr++];
            byte flags = packet[bptr++];

            RaiseEvent(this.PacketWritePCLoggingConfigReply, new object[] { flags, channel });
        }

        /// <summary>
        /// Handle Clear PC Datalogging
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ClearDataLoggingRecords(byte[] packet)
        {
            //58 06 06 ff FF 3B FE FD 0F 85 01 FF 98
            RaiseEvent(this.PacketClearDataLoggingRecords, null);
        }
        /// <summary>
        /// Handle Clear PC Confiuration
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ClearDataLoggingConfig(byte[] packet)
        {
            //58 06 06 ff FF 3B FE FD 0F 86 01 FF 97
            RaiseEvent(this.PacketClearDataLoggingConfiguration, null);
        }

        /// <summary>
        /// Shortens a length taken from the packet header so that copying from start never reads
        /// past the end of the buffer. Example: a 30-byte packet with start 25 and length 10 gives
        /// 5. A start at or beyond the end gives 0.
        /// </summary>
        private static int ClampToPacket(byte[] packet, int start, int length)
        {
            // Negative when start is already past the end of the packet; the final check then
            // turns the result into 0, so callers can size an array from it without further
            // guards.
            int available = packet.Length - start;
            if (length > available)
                length = available;
            return length < 0 ? 0 : length;
        }

        /// <summary>
        /// Decodes a data-logging read by period. When a channel is returned, the reply holds the
        /// channel, a 32-bit last period and the raw logged bytes.
        /// </summary>
        private void Internal_ReadDataLoggingByPeriod(byte[] packet)
        {
            //58 06 37 ff FF 3C FE FD 34 83 05 FF 04 6C BF 01 00 00 02 00 12 00 00 00 02 00 07 00 00 00 00 00 0E 00 00 C9 D3 00 00 00 02 00 19 00 00 D9 7A 06 00 FF 00 CF 
            int dataLength = packet[POS_LENHI] * 256 + packet[POS_LENLO];

            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            uint lastPeriod = 0;
            byte[] data = new byte[0];
            // A channel of 0x80 or above carries no period or data. The event then reports
            // lastPeriod as 0 and an empty array, never null.
            if (channel < 0x80)
            {
                lastPeriod = PacketExtractUInt32(ref packet, ref bptr);
                // The header length counts from a point 7 bytes earlier than the data start, so 7
                // is subtracted. Example: a header length of 0x34 (52) leaves 45 data bytes.
                dataLength -= 7;  //header is 7 bytes shorter (ch and period added, 1 byte removed (flags)
                // Clamped so a short or truncated packet yields fewer data bytes instead of an
                // index-out-of-range exception.
                dataLength = ClampToPacket(packet, bptr, dataLength);
                data = new byte[dataLength];
                for (int i = 0; i < dataLength; i++)
                    data[i] = packet[bptr++];
            }

            RaiseEvent(PacketReadDataLoggingByPeriod, new object[] { channel, lastPeriod, data });
        }


        /// <summary>
        /// Handle Continue Data Logging type packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadDataLoggingContinue(byte[] packet)
        {
            //58 06 37 ff 05 0f fe fd 34 86 05 ff 1f 6c bf 01 00 00 02 00 0a 00 00 00 02 00 07 00 00 00 00 00 00 00 00 d9 7a fb 29 00 00 00 00 00 00 00 00 2e 6e 06 00 00 ab 
            int dataLength = packet[POS_LENHI] * 256 + packet[POS_LENLO]; 

            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            uint lastPeriod = 0;
            byte[] data = new byte[0];
            if (channel < 0x80)
            {
                lastPeriod = PacketExtractUInt32(ref packet, ref bptr);
                // Uses the same 7-byte header adjustment as the read-by-period reply; the two
                // handlers must keep the same layout.
                dataLength -= 7;  //header is 7 bytes shorter (ch and period added, 1 byte removed (flags)
                dataLength = ClampToPacket(packet, bptr, dataLength);
                data = new byte[dataLength];
                for (int i = 0; i < dataLength; i++)
                    data[i] = packet[bptr++];
            }

            RaiseEvent(PacketReadDataLoggingContinue, new object[] { channel, lastPeriod, data });
        }

        /// <summary>
        /// Delegate to handle peripheral user port Read
        /// </summary>
        public event PacketUserPeripheralReadReplyDelegate PacketUserPeripheralReadReply;

        /// <summary>
        /// Delegate to handle peripheral user port Write
        /// </summary>
        public event PacketUserPeripheralWriteReplyDelegate PacketUserPeripheralWriteReply;

        /// <summary>
        /// Delegate to handle Read of Hope router port Configuration
        /// </summary>
        public event PacketUserPeripheralReadHopeConfigDelegate PacketUserPeripheralReadHopeConfigReply;

        /// <summary>
        /// Delegate to handle Write of Hope router port Configuration
        /// </summary>
        public event PacketUserPeripheralWriteHopeConfigDelegate PacketUserPeripheralWriteHopeConfigReply;

        /// <summary>
        /// Handle Peripheral Read Port Configuration reply
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadPeripheralConfig(byte[] packet)
        {
            //58 06 0B 00 F6 05 FE FD 08 91 00 84 00 00 21 3D CA 
            int ports = ClampToPacket(packet, POS_MSG_START, packet[POS_LENLO] - 2) / 4;  
            UInt32[] data = new UInt32[0];
            // When no whole word is present, the event carries an empty array rather than null.
            if (ports > 0)
            {
                int bptr = POS_MSG_START;
                data = new UInt32[ports];
                for (int i = 0; i < ports; i++)
                    data[i] = PacketExtractUInt32(ref packet, ref bptr);
            }
            

            RaiseEvent(PacketUserPeripheralReadReply, new object[] { data });

        }

        /// <summary>
        /// Handle Peripheral Write Port Configuration reply
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WritePeripheralConfig(byte[] packet)
        {
            //58 06 0A 00 F7 05 FE FD 07 92 00 00 BE 67 00
            byte ports = packet[POS_MSG_START];
            RaiseEvent(PacketUserPeripheralWriteReply, new object[] { ports });

        }

        /// <summary>
        /// Handle reply of Read Hope port configuration
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadHopeConfig(byte[] packet)
        {
            //58 06 0E FF FF 1F FE FD 0B 97 00  C6  80   00 0E  2E   C0 00
            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];

            byte powerMode = 0;
            bool encOut = false;
            byte retries = 0;
            byte farPrep = 0;
            byte farPost = 0;
            byte bandwidth = 0;


            // A non-zero status byte means the read failed. All fields are then reported as 0 or
            // false.
            if (channel == 0)  //read 
            {
                powerMode = packet[bptr++];
                // The top bit of the power-mode byte is a separate encryption-output flag. It is
                // read before masking, because the masking below clears it.
                encOut = ((powerMode & 0x80) != 0);
                retries = packet[bptr++];
                farPrep = packet[bptr++];
                farPost = packet[bptr++];
                bandwidth = packet[bptr++];

                // Removes the encryption bit so that powerMode holds only the 7-bit mode. Example:
                // 0xC6 gives encOut true and powerMode 0x46.
                powerMode = (byte)(powerMode & 0x7f);
            }


            RaiseEvent(PacketUserPeripheralReadHopeConfigReply, new object[] { channel, powerMode, encOut, retries, farPrep, farPost, bandwidth });
        }

        /// <summary>
        /// Handle reply of Write Hope port configuration
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteHopeConfig(byte[] packet)
        {
            //58 06 0A FF FF 20 FE FD 0C 98 00 F3 48 BF 00

            byte channel = packet[POS_MSG_START];
            RaiseEvent(PacketUserPeripheralWriteHopeConfigReply, new object[] { channel});

        }

        /// <summary>
        /// Delegate to handle Peripheral configuration reply
        /// </summary>
        public event PacketPeripheralSendHexPacketDelegate PacketPeripheralSendHexPacketReply;

        /// <summary>
        /// Delegate to handle Read serial board Configuration
        /// </summary>
        public event PacketPeripheralReadSerialBoardConfigDelegate PacketPeripheralReadSerialBoardConfigReply;

        /// <summary>
        /// Delegate to handle reply of Read Hope custom frame
        /// </summary>
        public event PacketPeripheralReadHopeCustDelegate PacketPeripheralReadHopeCustReply;

        /// <summary>
        /// Delegate to handle Write Hope custom frame Configuration
        /// </summary>
        public event PacketPeripheralWriteHopeCustDelegate PacketPeripheralWriteHopeCustReply;

        /// <summary>
        /// Delegate to handle Write Serial Board Configuration
        /// </summary>
        public event PacketPeripheralWriteSerialBoardConfigDelegate PacketPeripheralWriteSerialBoardConfigReply;

        /// <summary>
        /// Handle Peripheral configuration reply type packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_PeripheralForward(byte[] packet)
        {
            int bptr = POS_MSG_START;

            byte channelFlags = packet[bptr++];
            byte[] hexPacket = new byte[0];
            // A non-zero channel/flags byte means no forwarded data is present, and the event
            // carries an empty array.
            if (channelFlags == 0)  //read 
            {
                int packetLength = packet[POS_LENHI] * 256 + packet[POS_LENLO];
                // The payload length is taken over the 3 bytes that come before the forwarded
                // data. What remains is clamped to the bytes actually received.
                int peripheralLength = ClampToPacket(packet, bptr, packetLength - 3);  //flags and addr removed
                hexPacket = new byte[peripheralLength];
                for (int i = 0; i < peripheralLength; i++)
                    hexPacket[i] = packet[bptr++];
            }

            RaiseEvent(PacketPeripheralSendHexPacketReply, new object[] { channelFlags, hexPacket });
        }

        /// <summary>
        /// Handle Read Serial Board Configuration packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadSerialBoardConfig(byte[] packet)  
        {
            //58 06 08 00 0F 09 FE FD 05 90 00 00 00 44 0B 
            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
 
            byte flags = 0;
            if (channel == 0)  // read 
            {
                byte data = packet[bptr++];
                // Only the two low bits of the configuration byte are kept. Example: 0x07 gives
                // flags 3.
                flags = (byte)(data & 0x03);   
            }

            RaiseEvent(PacketPeripheralReadSerialBoardConfigReply, new object[] { channel, flags });
        }

        /// <summary>
        /// Handle Write Serial Board Configuration reply
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteSerialBoardConfig(byte[] packet)
        {
            //58 06 0A 01 F 11 FE FD 07 92 00 00 BE 67 00
            int bptr = POS_MSG_START;

            byte channel = packet[bptr++];
            RaiseEvent(PacketPeripheralWriteSerialBoardConfigReply, new object[] { channel });

        }

        /// <summary>
        /// Handle Read Hope Custom Frame
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadHopeCust(byte[] packet)
        {
            //58 06 08 FF 0F 27 FE FD 05 a0 00 7f 44 53 
            int bptr = POS_MSG_START;


            byte channel = packet[bptr++];

            byte frame = 0;
            if (channel == 0)  // read 
            {
                // A zero status byte means a single frame byte follows.
                frame = packet[bptr++]   ;
            }

            RaiseEvent(PacketPeripheralReadHopeCustReply, new object[] { channel, frame });        
        }

        /// <summary>
        /// Handle Write Hope Custom Frame
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteHopeCust(byte[] packet)
        {
            //58 06 0A FF 10 29 FE FD 07 a1 00 00 c5 41 
            byte channel = packet[POS_MSG_START];
            RaiseEvent(PacketPeripheralWriteHopeCustReply, new object[] { channel});

        }

        /// <summary>
        /// Delegate to handle LInk Layer Read Config ReplyPacket
        /// </summary>
        public event PacketLinkLayerReadConfigReplyDelegate PacketLinkLayerReadConfigReply;

        /// <summary>
        /// Delegate to handle LInk Layer Write Config ReplyPacket
        /// </summary>
        public event PacketLinkLayerWriteConfigReplyDelegate PacketLinkLayerWriteConfigReply;

        /// <summary>
        /// Delegate to handle LInk Layer Read GPRS Config Reply Packet
        /// </summary>
        public event PacketLinkLayerReadGPRSConfigReplyDelegate PacketLinkLayerReadGPRSConfigReply;

        /// <summary>
        /// Delegate to handle Link Layer Write GPRS Config Reply Packet
        /// </summary>
        public event PacketLinkLayerWriteGPRSConfigReplyDelegate PacketLinkLayerWriteGPRSConfigReply;

        /// <summary>
        /// Delegate to handle LInk Layer Read SMS Config Reply Packet
        /// </summary>
        public event PacketLinkLayerReadSMSConfigReplyDelegate PacketLinkLayerReadSMSConfigReply;

        /// <summary>
        /// Delegate to handle Link Layer Write SMS Config Reply packet
        /// </summary>
        public event PacketLinkLayerWriteSMSConfigReplyDelegate PacketLinkLayerWriteSMSConfigReply;


        /// <summary>
        /// Handle Link Layer Configuration Packets returned by Controller
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_LinkLayerReadConfig(byte[] packet)
        {
            // The 2 header bytes are excluded from the low length byte. The remaining
            // configuration block is passed on raw for the subscriber to decode.
            int dataLength = ClampToPacket(packet, POS_MSG_START, packet[POS_LENLO] - 2);

            byte[] newData = new byte[0];
            if (dataLength > 0)
            {
                newData = new byte[dataLength];
                for (int i = 0; i < dataLength; i++)
                    newData[i] = packet[POS_MSG_START + i];
            }

            RaiseEvent(PacketLinkLayerReadConfigReply, new object[] { newData });

        }

        /// <summary>
        /// Handle reply from write link layer config
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_LinkLayerWriteConfig(byte[] packet)
        {
            int bptr = POS_MSG_START;

            byte mode = packet[bptr++];
          
            RaiseEvent(PacketLinkLayerWriteConfigReply, new object[] { mode});

        }


        /// <summary>
        /// Handle Link Layer GPRS Configuration packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_LinkLayerReadGPRSConfig(byte[] packet)
        {
            //58 06 76 00 05 2b fe fd 71 a9 00 00 05 c0 07 d0 03 

            int bptr = POS_MSG_START;
            byte mode = packet[bptr++];
            byte info = 0;
            byte period = 0;
            byte mInt = 0;
            byte mAck = 0;
            ushort upTime = 0;
            byte barring = 0;
            byte roam = 0;


            string apn = "";
            string apnUser = "";
            string apnPwd = "";

            if (mode == 0)
            {
                info = packet[bptr++];
                period = packet[bptr++];
                mInt = packet[bptr++];
                mAck = packet[bptr++];
                // The 16-bit upTime is read through the shared helper, which moves bptr past both
                // bytes.
                upTime = PacketExtractUInt16(ref packet, ref bptr);

                // Older replies end after upTime. Extra bytes beyond the 2 trailing bytes mark the
                // extended layout that carries barring, roaming and the APN credentials. When
                // these are absent, the APN strings stay empty and barring and roam stay 0.
                if (packet.GetLength(0) - 2 > bptr)  //extended packet
                {
                    barring = packet[bptr++];
                    roam = packet[bptr++];
                    // The fields must be read in this order: APN, then user, then password, each
                    // with its own maximum width, because each read advances bptr.
                    apn = PacketExtractString(ref packet, ref bptr, 32);
                    apnUser = PacketExtractString(ref packet, ref bptr, 20);
                    apnPwd = PacketExtractString(ref packet, ref bptr, 20);
                }
            }



            RaiseEvent(PacketLinkLayerReadGPRSConfigReply, new object[] { mode, info, period, mInt, mAck, upTime, barring, roam, apn, apnUser, apnPwd });




      }

        /// <summary>
        /// Handle reply from write GPRS config
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_LinkLayerWriteGPRSConfig(byte[] packet)
        {
            int bptr = POS_MSG_START;

            byte mode = packet[bptr++];
            RaiseEvent(PacketLinkLayerWriteGPRSConfigReply, new object[] { mode });
        }


        /// <summary>
        /// Handle Link Layer SMS Configuration packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_LinkLayerReadSMSConfig(byte[] packet)
        {
            int bptr = POS_MSG_START;
            byte mode = packet[bptr++];
            byte numbers = 0;
            byte action = 0;
            string number = "";
            string name1 = "Unused";
            string accnt1 = "Unused";

            if (mode == 0)
            {
                numbers = packet[bptr++];
                action = packet[bptr++];
                number = PacketExtractStringBCD(ref packet, ref bptr);
                // The address-book name and account appear only in longer replies. Shorter packets
                // keep the "Unused" defaults.
                if (packet.Length > 37)
                {
                    name1 = PacketExtractString(ref packet, ref bptr, 10);
                    // The 64-bit account number is passed on as decimal text, so the event
                    // delivers strings in both the entry and the placeholder case.
                    accnt1 = PacketExtractUInt64(ref packet, ref bptr).ToString();
                    // An empty name marks an unused entry, so the account is replaced as well.
                    // This gives subscribers a single placeholder to test for.
                    if (name1.Length == 0)
                    {
                        name1 = "Unused";
                        accnt1 = "Unused";
                    }
                }
            }

            RaiseEvent(PacketLinkLayerReadSMSConfigReply, new object[] { mode, numbers, action, number, name1, accnt1 });
        }

        /// <summary>
        /// Handle reply from Write SMS configuration
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_LinkLayerWriteSMSConfig(byte[] packet)
        {
            int bptr = POS_MSG_START;

            byte mode = packet[bptr++];
            RaiseEvent(PacketLinkLayerWriteSMSConfigReply, new object[] { mode });

        }

        /// <summary>
        /// Delegate to handle protocol read configuration reply
        /// </summary>
        public event PacketProtocolReadConfigurationDelegate PacketProtocolReadConfigurationReply;

        /// <summary>
        /// Delegate to handle protocol write configuration reply
        /// </summary>
        public event PacketProtocolWriteConfigurationDelegate PacketProtocolWriteConfigurationReply;

        /// <summary>
        /// Delegate to handle read of peer to peer configuration reply
        /// </summary>
        public event PacketProtocolReadP2PConfigurationDelegate PacketProtocolReadP2PConfigurationReply;

        /// <summary>
        /// Delegate to handle write of peer to peer configuration reply
        /// </summary>
        public event PacketProtocolWriteP2PConfigurationDelegate PacketProtocolWriteP2PConfigurationReply;

        /// <summary>
        /// Delegate to handle protocol read legacy communications address reply
        /// </summary>
        public event PacketProtocolReadLegacyCommsAddressDelegate PacketProtocolReadLegacyCommsAddressReply;

        /// <summary>
        /// Delegate to handle protocol write legacy communications address reply
        /// </summary>
        public event PacketProtocolWriteLegacyCommsAddressDelegate PacketProtocolWriteLegacyCommsAddressReply;

        /// <summary>
        /// Handle Protocol Configuration packets
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadProtocolConfiguration(byte[] packet)
        {
            // Works the same way as the link-layer read: the 2 header bytes are dropped, the
            // length is clamped to the received bytes, and the block is forwarded raw.
            int fixupData = ClampToPacket(packet, POS_MSG_START, packet[POS_LENLO] - 2);

            byte[] newData = new byte[0];
            if (fixupData > 0)
            {
                newData = new byte[fixupData];
                for (int i = 0; i < fixupData; i++)
                    newData[i] = packet[POS_MSG_START + i];
            }

            RaiseEvent(PacketProtocolReadConfigurationReply, new object[] { newData });


        }

        /// <summary>
        /// Handle reply from write protocol config
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteProtocolConfiguration(byte[] packet)
        {
            //58 06 06 00 F5 05 FE FD 03 82 00 4E A0
            int bptr = POS_MSG_START;

            byte mode = packet[bptr++];

            RaiseEvent(PacketProtocolWriteConfigurationReply, new object[] { mode});

        }

        /// <summary>
        /// Handle Read P2P Configuration reply
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadP2PConfiguration(byte[] packet)
        {
            //58 06 78 00 50 36 FE FD 6D A7 00 00 05 00 06 00 03 00 01 01 01 01 00 4D D2 AF 
            int bptr = POS_MSG_START;
            byte mode = packet[bptr++];
            byte option = 0;
            ushort interval = 0;
            ushort timeout = 0;
            byte route = 0;
            byte target = 0;
            byte controlpin = 0;
            byte enable = 0;
            byte useAlarms = 0;
            byte alarmThirty = 0;

            // The fields follow the mode byte in fixed order: the option, two 16-bit values, then
            // six single bytes. A non-zero mode leaves them all at 0.
            if (mode == 0)
            {
                option = packet[bptr++];
                interval = PacketExtractUInt16(ref packet, ref bptr);
                timeout = PacketExtractUInt16(ref packet, ref bptr);
                route = packet[bptr++];
                target = packet[bptr++];
                controlpin = packet[bptr++];
                enable = packet[bptr++];
                useAlarms = packet[bptr++];
                alarmThirty = packet[bptr++];
            }

            RaiseEvent(PacketProtocolReadP2PConfigurationReply, new object[] { mode, option, interval, timeout, route, target, controlpin, enable, useAlarms, alarmThirty });


        }

        /// <summary>
        /// Handle reply from write P2P configuration
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteP2PConfiguration(byte[] packet)
        {
            //58 06 07 00 B9 37 FE FD 04 A4 00 00 DF 08 00 
            int bptr = POS_MSG_START;

            byte mode = packet[bptr++];
 
            RaiseEvent(PacketProtocolWriteP2PConfigurationReply, new object[] { mode});

        }



        /// <summary>
        /// Handle Legacy Serial Board Address replies
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadLegacySerialBoardAddress(byte[] packet)
        {
            //58 06 11 00 01 00 01 FE FD 0E 88 00 0A 00 FE 00 ED 00 FD 00 7E 02 01 F6 C4 
            int bptr = POS_MSG_START;

            byte addr = packet[bptr++];
            RaiseEvent(PacketProtocolReadLegacyCommsAddressReply, new object[] { addr });
        }


        /// <summary>
        /// Handle Write ACK to Legacy Serial Board Addresses
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteLegacySerialBoardAddress(byte[] packet)
        {
            RaiseEvent(PacketProtocolWriteLegacyCommsAddressReply, null);

        }

        /// <summary>
        /// Delegate to handle read of mask reply
        /// </summary>
        public event PacketProtocolReadMaskDelegate PacketProtocolReadMaskReply;

        /// <summary>
        /// Delegate to handle write of mask reply
        /// </summary>
        public event PacketProtocolWriteMaskDelegate PacketProtocolWriteMaskReply;



        /// <summary>
        /// Handle Protocol Mask reply packet
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_ReadProtocolMask(byte[] packet)
        {
            //58 06 0A FF 10 00 FE FD 07 C6 00 04 00 E9 35 

            int bptr = 25;
            int extracted;

            // The status byte comes first, then the mask, big-endian, with the high byte first.
            // Example: bytes 00 04 00 give 0x0400 (1024).
            extracted = packet[bptr] * 256 + packet[bptr + 1];

            UInt16 mask = (UInt16)(extracted);

            RaiseEvent(PacketProtocolReadMaskReply, new object[]{mask});


        }

        /// <summary>
        /// Handle write of mask reply
        /// </summary>
        /// <param name="packet"></param>
        private void Internal_WriteProtocolMask(byte[] packet)
        {
            RaiseEvent(PacketProtocolWriteMaskReply, null);


        }

        /// <summary>
        /// Delegate to handle ReadECAN Config reply
        /// </summary>
        public event PacketApplicationReadECANConfigReplyDelegate PacketApplicationReadECANConfigReply;

        /// <summary>
        /// Delegate to handle Write ECAN Config Reply
        /// </summary>
        public event PacketApplicationWriteECANConfigReplyDelegate PacketApplicationWriteECANConfigReply;

        /// <summary>
        /// Delegate to handle read address book reply
        /// </summary>
        public event PacketApplicationReadAddressBookDelegate PacketApplicationReadAddressBook;

        /// <summary>
        /// Delegate to handle Write Address Book Reply
        /// </summary>
        public event PacketApplicationWriteAddressBookDelegate PacketApplicationWriteAddressBook;

        /// <summary>
        /// Delegate to handle test address book reply
        /// </summary>
        public event PacketApplicationTestAddressBookDelegate PacketApplicationTestAddressBook;

        /// <summary>
        /// Delegate to handle read of digital input reply
        /// </summary>
        public event PacketApplicationReadDigitalInputAlarmsDelegate PacketApplicationReadDigitalInputAlarms;

        /// <summary>
        /// Delegate to handle Write Digital Input alarm Reply
        /// </summary>
        public event PacketApplicationWriteDigitalInputAlarmsDelegate PacketApplicationWriteDigitalInputAlarms;

        /// <summary>
        /// Delegate to handle read of Digital Input alarm states reply
        /// </summary>
        public event PacketApplicationReadDigitalInputAlarmStatesDelegate PacketApplicationReadDigitalInputAlarmStates;

        /// <summary>
        /// Delegate to handle reply from read of digital control options
        /// </summary>
        public event PacketApplicationReadDigitalControlOptionsDelegate PacketApplicationReadDigitalControlOptions;

        /// <summary>
        /// Delegate to handle Write Digital Control option reply
        /// </summary>
        public event PacketApplicationWriteDigitalControlOptionsDelegate PacketApplicationWriteDigitalControlOptions;

        /// <summary>
        /// Delegate to handle read of analog input reply
        /// </summary>
        public event PacketApplicationReadAnalogueInputAlarmsDelegate PacketApplicationReadAnalogueInputAlarms;

        /// <summary>
        /// Delegate to handle Write analog input alarm Reply
        /// </summary>
        public event PacketApplicationWriteAnalogueInputAlarmsDelegate PacketApplicationWriteAnalogueInputAlarms;

        /// <summary>
        /// Delegate to handle read of analog input alarm states reply
        /// </summary>
        public event PacketApplicationReadAnalogueInputAlarmStatesDelegate PacketApplicationReadAnalogueInputAlarmStates;

        /// <summary>
        /// Delegate to handle reply from read of analog control options
        /// </summary>
        public event PacketApplicationReadAnalogueControlOptionsDelegate PacketApplicationReadAnalogueControlOptions;

        /// <summary>
        /// Delegate to handle Write analog control option reply
        /// </summary>
        public event PacketApplicationWriteAnalogueControlOptionsDelegate PacketApplicationWriteAnalogueControlOptions;

        /// <summary>
        /// Delegate to handle read of pulse count alarm reply
        /// </summary>
        public event PacketApplicationReadPulseCountAlarmsDelegate PacketApplicationReadPulseCountAlarms;

        /// <summary>
        /// Delegate to handle Write pulse count alarm Reply
        /// </summary>
        public event PacketApplicationWritePulseCountAlarmsDelegate PacketApplicationWritePulseCountAlarms;

        /// <summary>
        /// Delegate to handle read of pulse count alarm states reply
        /// </summary>
        public event PacketApplicationReadPulseCountAlarmStatesDelegate PacketApplicationReadPulseCountAlarmStates;

        /// <summary>
        /// Delegate to handle read of control program name reply
        /// </summary>
        public event PacketApplicationReadControlProgramNameDelegate PacketApplicationReadControlProgramName;

        /// <summary>
        /// Delegate to handle write of control program name reply
        /// </summary>
        public event PacketApplicationWriteControlProgramNameDelegate PacketApplicationWriteControlProgramName;

        /// <summary>
        /// Delegate to handle read of control program configuration reply
        /// </summary>
        public event PacketApplicationReadControlProgramConfigDelegate PacketApplicationReadControlProgramConfig;

        /// <summary>
        /// Delegate to handle read of control program states reply
        /// </summary>
        public event PacketApplicationReadControlProgramStatesDelegate PacketApplicationReadControlProgramStates;

        /// <summary>
        /// Delegate to handle write of control program configuration reply
        /// </summary>
        public event PacketApplicationWriteControlProgramConfigDelegate PacketApplicationWriteControlProgramConfig;

        /// <summary>
        /// Delegate to handle read of P2P mode configuration reply
        /// </summary>
        public event PacketApplicationReadP2PModeConfigurationDelegate PacketApplicationReadP2PModeConfigurationReply;

    }

}
