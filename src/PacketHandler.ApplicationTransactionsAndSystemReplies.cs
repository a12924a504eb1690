/*
 * Builds outgoing request packets for address book, SMS alarm, control program and P2P settings,
 * and decodes several system replies into events. Each Send method calls BuildPacketStart with a
 * command constant and then appends fields, either directly into _packetBuffer at _pktPos or
 * through the BuildPacketAdd helpers. Every direct write advances _pktPos, so the byte layout is
 * purely positional: field order and count must stay exactly as written. Each method then finishes
 * with BuildPacketSend, or with BuildPacketSendWithUserData given the point or program id. Reply
 * handlers start at POS_MSG_START and read with the PacketExtract helpers, which decode big-endian
 * values and advance a shared ref position. They then hand the decoded values to RaiseEvent.
 */
using System;
using System.Windows.Forms;

namespace PelnoNor
{
    public partial class PacketHandler
    {
        /// <summary>
        /// Always writes exactly MAX_ADDRESSBOOK_ENTRIES records, so the payload length never
        /// depends on how many users are passed. userNumbers and userFlags are read at the same
        /// index as userNames, so both must be at least as long as userNames or an
        /// IndexOutOfRangeException is thrown. Names beyond MAX_ADDRESSBOOK_ENTRIES are ignored.
        /// </summary>
        public void SendWriteAddressBook(string[] userNames, string[] userNumbers, byte[] userFlags)
        {
            BuildPacketStart(APP_CMD_WRITE_ADDRESS_BOOK);

            for (int userIndex = 0; userIndex < MAX_ADDRESSBOOK_ENTRIES; userIndex++)
            {
                // For a one-dimensional array GetLength(0) equals Length; slots past the supplied
                // names fall to the else branch and are padded with a blank record of the same
                // size.
                if (userIndex < userNames.GetLength(0)) {
                    // Add username string (NULL-terminated - MAX MAX_USERNAME)
                    BuildPacketAddString(userNames[userIndex], MAX_USERNAME);

                    // Add phone number (8 byte big-endian - BCD format)
                    BuildPacketAddStringBCD(userNumbers[userIndex]);

                    // Add user flags
                    _packetBuffer[_pktPos++] = userFlags[userIndex];
                }
                else {
                    // Otherwise blank the remaining values
                    // Add empty username string (NULL-terminated - MAX MAX_USERNAME)
                    BuildPacketAddString("", MAX_USERNAME);

                    // Add blank phone number (8 byte big-endian - BCD format)
                    BuildPacketAddUInt64(0);

                    // Add user flags
                    _packetBuffer[_pktPos++] = 0;
                }
            }
            
            BuildPacketSend();
        }

        /// <summary>
        /// The payload is just the one-byte address book slot index after the command header.
        /// </summary>
        public void SendTestAddressBook(byte userIndex)
        {
            BuildPacketStart(APP_CMD_TEST_ADDRESS_BOOK);

            _packetBuffer[_pktPos++] = userIndex;
            BuildPacketSend();
        }

        /// <summary>
        /// The point id is both written into the payload and passed to BuildPacketSendWithUserData.
        /// </summary>
        public void SendReadDigitalInputAlarmConfig(byte pointId)
        {
            BuildPacketStart(APP_CMD_SMS_READ_DIGITAL_ALARM_CONFIG);

            _packetBuffer[_pktPos++] = pointId;
            BuildPacketSendWithUserData(pointId);
        }

        /// <summary>
        /// Payload layout: point id, config flags, MAX_ESCALATIONS records of five bytes each
        /// (two-byte delay, user id, action, output id), then ack action and ack point. With n
        /// escalations that is 2 + 5n + 2 bytes. escInfo must hold at least MAX_ESCALATIONS
        /// entries.
        /// </summary>
        public void SendWriteDigitalInputAlarmConfig(byte pointId, byte configFlags,
                    Escalation[] escInfo, byte ackAction, byte ackPoint)
        {
            BuildPacketStart(APP_CMD_SMS_WRITE_DIGITAL_ALARM_CONFIG);

            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = configFlags;

            // Write escalation config settings
            for (int escIndex = 0; escIndex < MAX_ESCALATIONS; escIndex++)
            {
                // Wr 16 bit time delay (MSB/LSB)
                BuildPacketAddUInt16(escInfo[escIndex].timeDelayS);

                _packetBuffer[_pktPos++] = escInfo[escIndex].userId;
                _packetBuffer[_pktPos++] = escInfo[escIndex].RTUAction;
                _packetBuffer[_pktPos++] = escInfo[escIndex].RTUDigitalOutputId;
            }

            _packetBuffer[_pktPos++] = ackAction;
            _packetBuffer[_pktPos++] = ackPoint;

            BuildPacketSend();
        }

        /// <summary>
        /// No payload follows the command header.
        /// </summary>
        public void SendReadDigitalInputAlarmStates()
        {
            BuildPacketStart(APP_CMD_SMS_READ_DIGITAL_ALARM_STATES);
            BuildPacketSend();
        }
        
        public void SendReadDigitalControlOptions(byte pointId)
        {
            BuildPacketStart(APP_CMD_SMS_READ_DIGITAL_CONTROL_OPTIONS);

            _packetBuffer[_pktPos++] = pointId;
            BuildPacketSendWithUserData(pointId);
        }

        /// <summary>
        /// Writes two bytes, point id then config flags, and passes the point id on to
        /// BuildPacketSendWithUserData.
        /// </summary>
        public void SendWriteDigitalControlOptions(byte pointId, byte configFlags)
        {
            BuildPacketStart(APP_CMD_SMS_WRITE_DIGITAL_CONTROL_OPTIONS);

            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = configFlags;
            BuildPacketSendWithUserData(pointId);
        }
        
        public void SendReadAnalogueInputAlarmConfig(byte pointId)
        {
            BuildPacketStart(APP_CMD_SMS_READ_ANALOG_ALARM_CONFIG);

            _packetBuffer[_pktPos++] = pointId;
            BuildPacketSendWithUserData(pointId);
        }

        /// <summary>
        /// For each of MAX_ANALOGALARMS alarms this writes flags, trigger type, two signed 16-bit
        /// triggers and MAX_ESCALATIONS five-byte escalations, then the ack action and ack point
        /// id. With n escalations each alarm takes 6 + 5n + 2 bytes. Five periodic-alarm bytes
        /// follow all the alarms. analogAlarmInfo and each alarm's escInfo must be at least that
        /// long.
        /// </summary>
        public void SendWriteAnalogueInputAlarmConfig(byte pointId, AnalogAlarm[] analogAlarmInfo, PeriodicAlarm periodicAlarmInfo)
        {
            BuildPacketStart(APP_CMD_SMS_WRITE_ANALOG_ALARM_CONFIG);

            _packetBuffer[_pktPos++] = pointId;

            for (int anaAlaNum = 0; anaAlaNum < MAX_ANALOGALARMS; anaAlaNum++) {
                _packetBuffer[_pktPos++] = analogAlarmInfo[anaAlaNum].controlFlags;
                _packetBuffer[_pktPos++] = analogAlarmInfo[anaAlaNum].triggerType;
                // Analogue triggers are written as signed Int16 values, unlike the single-byte
                // triggers of the periodic block below.
                BuildPacketAddInt16(analogAlarmInfo[anaAlaNum].trigger1);
                BuildPacketAddInt16(analogAlarmInfo[anaAlaNum].trigger2);

                // Write escalation config settings
                for (int escNum = 0; escNum < MAX_ESCALATIONS; escNum++) {
                    // Wr 16 bit time delay (MSB/LSB)
                    BuildPacketAddUInt16(analogAlarmInfo[anaAlaNum].escInfo[escNum].timeDelayS);

                    _packetBuffer[_pktPos++] = analogAlarmInfo[anaAlaNum].escInfo[escNum].userId;
                    _packetBuffer[_pktPos++] = analogAlarmInfo[anaAlaNum].escInfo[escNum].RTUAction;
                    _packetBuffer[_pktPos++] = analogAlarmInfo[anaAlaNum].escInfo[escNum].RTUDigitalOutputId;
                }

                _packetBuffer[_pktPos++] = analogAlarmInfo[anaAlaNum].ackAction;
                _packetBuffer[_pktPos++] = analogAlarmInfo[anaAlaNum].ackPointId;
            }

            // The periodic block is five single bytes written once after all alarms, not once per
            // alarm.
            _packetBuffer[_pktPos++] = periodicAlarmInfo.controlFlags;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.userId;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.frequency;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.trigger1;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.trigger2;

            BuildPacketSendWithUserData(pointId);
        }

        public void SendReadAnalogueInputAlarmStates()
        {
            BuildPacketStart(APP_CMD_SMS_READ_ANALOG_ALARM_STATES);
            BuildPacketSend();
        }

        public void SendReadAnalogueControlOptions(byte pointId)
        {
            BuildPacketStart(APP_CMD_SMS_READ_ANALOG_CONTROL_OPTIONS);

            _packetBuffer[_pktPos++] = pointId;
            BuildPacketSendWithUserData(pointId);
        }

        public void SendWriteAnalogueControlOptions(byte pointId, byte configFlags)
        {
            BuildPacketStart(APP_CMD_SMS_WRITE_ANALOG_CONTROL_OPTIONS);

            _packetBuffer[_pktPos++] = pointId;
            _packetBuffer[_pktPos++] = configFlags;
            BuildPacketSendWithUserData(pointId);
        }

        public void SendReadPulseCounterAlarmConfig(byte pointId)
        {
            BuildPacketStart(APP_CMD_SMS_READ_PULSECOUNT_ALARM_CONFIG);

            _packetBuffer[_pktPos++] = pointId;
            BuildPacketSendWithUserData(pointId);
        }

        /// <summary>
        /// Same shape as the analogue writer except that each alarm carries a flags byte and one
        /// unsigned 32-bit trigger value instead of trigger type and two 16-bit triggers. The reset
        /// flags byte goes last, after the periodic block.
        /// </summary>
        public void SendWritePulseCounterAlarmConfig(byte pointId, PulseCounterAlarm[] pcAlarmInfo, PeriodicAlarm periodicAlarmInfo, byte resetFlags)
        {
            BuildPacketStart(APP_CMD_SMS_WRITE_PULSECOUNT_ALARM_CONFIG);

            _packetBuffer[_pktPos++] = pointId;

            for (int pcAlaNum = 0; pcAlaNum < MAX_PULSEALARMS; pcAlaNum++)
            {
                _packetBuffer[_pktPos++] = pcAlarmInfo[pcAlaNum].controlFlags;
                BuildPacketAddUInt32(pcAlarmInfo[pcAlaNum].triggerValue);

                // Write escalation config settings
                for (int escNum = 0; escNum < MAX_ESCALATIONS; escNum++)
                {
                    // Wr 16 bit time delay (MSB/LSB)
                    BuildPacketAddUInt16(pcAlarmInfo[pcAlaNum].escInfo[escNum].timeDelayS);

                    _packetBuffer[_pktPos++] = pcAlarmInfo[pcAlaNum].escInfo[escNum].userId;
                    _packetBuffer[_pktPos++] = pcAlarmInfo[pcAlaNum].escInfo[escNum].RTUAction;
                    _packetBuffer[_pktPos++] = pcAlarmInfo[pcAlaNum].escInfo[escNum].RTUDigitalOutputId;
                }

                _packetBuffer[_pktPos++] = pcAlarmInfo[pcAlaNum].ackAction;
                _packetBuffer[_pktPos++] = pcAlarmInfo[pcAlaNum].ackPointId;
            }

            _packetBuffer[_pktPos++] = periodicAlarmInfo.controlFlags;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.userId;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.frequency;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.trigger1;
            _packetBuffer[_pktPos++] = periodicAlarmInfo.trigger2;

            // resetFlags is the final payload byte, after the five periodic-alarm bytes.
            _packetBuffer[_pktPos++] = resetFlags;

            BuildPacketSendWithUserData(pointId);
        }

        public void SendReadPulseCounterAlarmStates()
        {
            BuildPacketStart(APP_CMD_SMS_READ_PULSECOUNT_ALARM_STATES);
            BuildPacketSend();
        }
        
        /// <summary>
        /// Writes the one-byte program id and sends with BuildPacketSend, so no user data
        /// accompanies it.
        /// </summary>
        public void SendReadControlProgramName(byte ProgramId)
        {
            BuildPacketStart(APP_CMD_SMS_READ_CONTROL_PROGRAM_NAME);

            _packetBuffer[_pktPos++] = ProgramId;
            BuildPacketSend();
        }

        public void SendWriteControlProgramName(byte ProgramId, string ProgramName)
        {
            BuildPacketStart(APP_CMD_SMS_WRITE_CONTROL_PROGRAM_NAME);

            _packetBuffer[_pktPos++] = ProgramId;
            // The name goes through BuildPacketAddString with MAX_POINTNAME as its field size.
            BuildPacketAddString(ProgramName, MAX_POINTNAME);

            BuildPacketSend();
        }

        public void SendReadControlProgramStates()
        {
            BuildPacketStart(APP_CMD_SMS_READ_CONTROL_PROGRAM_STATES);
            BuildPacketSend();
        }

        public void SendReadControlProgramConfiguration(byte ProgramId)
        {
            BuildPacketStart(APP_CMD_SMS_READ_CONTROL_PROGRAM_CONFIG);

            _packetBuffer[_pktPos++] = ProgramId;
            BuildPacketSendWithUserData(ProgramId);
        }

        /// <summary>
        /// Unlike the alarm writers, every loop here is bounded by the lengths of ctrlProgram's own
        /// arrays, so the payload size follows those arrays. Layout: program id, flags, every
        /// condition's RawArray bytes copied verbatim, two bytes per level-1 gate, one level-2 gate
        /// byte, then five bytes per escalation.
        /// </summary>
        public void SendWriteControlProgramConfiguration(byte ProgramId, ControlProgram ctrlProgram)
        {
            BuildPacketStart(APP_CMD_SMS_WRITE_CONTROL_PROGRAM_CONFIG);

            _packetBuffer[_pktPos++] = ProgramId;
            _packetBuffer[_pktPos++] = ctrlProgram.flags;

            // write all the conditions
            for (int condNum = 0; condNum < ctrlProgram.Conditions.GetLength(0); condNum++)
            {
                // Conditions are copied byte for byte as RawArray returns them, so their length
                // and byte order come entirely from that array.
                byte[] byArray = ctrlProgram.Conditions[condNum].RawArray;

                for (int bNum = 0; bNum < byArray.GetLength(0); bNum++)
                    _packetBuffer[_pktPos++] = byArray[bNum];
            }

            // write the level 1 gates
            for (int gateNum = 0; gateNum < ctrlProgram.Level1Gates.GetLength(0); gateNum++)
            {
                // The cast keeps only the low 8 bits of GateType, so a value above 255 would be
                // truncated when sent.
                _packetBuffer[_pktPos++] = (byte)ctrlProgram.Level1Gates[gateNum].GateType;
                _packetBuffer[_pktPos++] = ctrlProgram.Level1Gates[gateNum].GateBitmap;
            }

            // A single byte for the level-2 gate sits between the level-1 gates and the
            // escalations.
            _packetBuffer[_pktPos++] = (byte)ctrlProgram.Level2Gate;

            // write all the escalations
            for (int escNum = 0; escNum < ctrlProgram.EscInfo.GetLength(0); escNum++)
            {
                // Wr 16 bit time delay (MSB/LSB)
                BuildPacketAddUInt16(ctrlProgram.EscInfo[escNum].timeDelayS);
                _packetBuffer[_pktPos++] = ctrlProgram.EscInfo[escNum].userId;
                _packetBuffer[_pktPos++] = ctrlProgram.EscInfo[escNum].RTUAction;
                _packetBuffer[_pktPos++] = ctrlProgram.EscInfo[escNum].RTUDigitalOutputId;
            }

            BuildPacketSendWithUserData(ProgramId);
        }

        /// <summary>
        /// No payload follows the command header.
        /// </summary>
        public void SendReadP2PModeConfiguration()
        {
            BuildPacketStart(APP_CMD_READ_P2PMODE_CONFIGURATION);
            BuildPacketSend();
        }

        /// <summary>
        /// Payload is 12 bytes: p2p enable, polling enable, 32-bit polling time in ms, timeout
        /// enable, 32-bit timeout in ms, then the timeout digital output id.
        /// </summary>
        public void SendWriteP2PModeConfiguration(byte p2pEnabled, byte pollingEnabled, uint pollingOnMS,
                    byte timeoutEnabled, uint timeoutOnMS, byte timeoutDO)
        {
            BuildPacketStart(APP_CMD_WRITE_P2PMODE_CONFIGURATION);

            _packetBuffer[_pktPos++] = p2pEnabled;
            _packetBuffer[_pktPos++] = pollingEnabled;
            BuildPacketAddUInt32(pollingOnMS);
            _packetBuffer[_pktPos++] = timeoutEnabled;
            BuildPacketAddUInt32(timeoutOnMS);
            _packetBuffer[_pktPos++] = timeoutDO;

            BuildPacketSend();
        }

        /// <summary>
        /// Reads at most MaxSize bytes and stops early at a zero byte or the end of the buffer;
        /// each byte becomes the char with the same code (U+0000 to U+00FF). pktPos always advances
        /// by the full MaxSize, so the following field is found after the fixed-width slot.
        /// Example: MaxSize 16 with bytes 'A','B',0 gives "AB" and pktPos += 16.
        /// </summary>
        private string PacketExtractString(ref byte[] packet, ref int pktPos, int MaxSize)
        {
            string extractedString = string.Empty;

            for (int strPos = 0; strPos < MaxSize && pktPos + strPos < packet.Length && packet[pktPos + strPos] != 0; strPos++)
                extractedString += (char)packet[pktPos + strPos];
            
            pktPos += MaxSize;
            return extractedString;
        }
        
        /// <summary>
        /// Decodes a fixed 8-byte BCD number, two nibbles per byte, and always advances pktPos by
        /// 8. Each byte is formatted as uppercase hex and each hex digit goes through
        /// GetStringFromBCD. Example: 0x12 gives "12", 0x0A gives "0+", and 0x4F gives "4".
        /// </summary>
        private string PacketExtractStringBCD(ref byte[] packet, ref int pktPos)
        {
            string extractedString = string.Empty;

            int byteRead = 0;
            string bcdString = "";
            char charRead;
            // No bounds check here, so pktPos + 8 must lie within the packet or an
            // IndexOutOfRangeException is thrown.
            for (int strLoc = 0; strLoc < 8; strLoc++)
            {
                byteRead = packet[pktPos + strLoc];
                bcdString = String.Format("{0:X}", byteRead);

                // Check for leading 0's ("0X" only parses as "X")
                if (bcdString.Length == 1)
                {
                    // "{0:X}" drops the leading zero for bytes below 0x10, so the high nibble "0"
                    // is added back here to keep two characters per byte.
                    extractedString += "0";
                    charRead = bcdString[0];
                    extractedString += GetStringFromBCD(charRead);
                }
                else
                {
                    // Add first BCD char
                    extractedString += GetStringFromBCD(bcdString[0]);

                    // Add second BCD char
                    extractedString += GetStringFromBCD(bcdString[1]);
                }
            }

            pktPos += (8);
            return extractedString;
        }

        /// <summary>
        /// Input comes only from hex formatting, so it is one of 0 to 9 or A to F. Digits pass
        /// through unchanged, 'A' becomes '+', and B to F produce an empty string and so vanish
        /// from the number.
        /// </summary>
        private string GetStringFromBCD(char readChar)
        {
            string output = "";
            if (Char.IsNumber(readChar))
            {
                output += readChar;
            }
            else
            {
                if(readChar == 'A')
                    output += '+';
            }

            return output;
        }

        private DateTime PacketExtractDateTime(ref byte[] packet, ref int pktPos)
        {
            // The four bytes form a big-endian unsigned count of seconds since 1 Jan 1970, worked
            // out as long so that times from 2038 on stay positive. The result has
            // DateTimeKind.Unspecified.
            long secondsSince1Jan1970 = (packet[pktPos++] * 0x1000000L) +
                                        (packet[pktPos++] * 0x10000) +
                                        (packet[pktPos++] * 0x100) +
                                        (packet[pktPos++]);

            return (new DateTime(1970, 1, 1)).AddSeconds(secondsSince1Jan1970);
        }

        /// <summary>
        /// Big-endian: each byte shifts the total left by 8 before adding, so the first byte ends
        /// up most significant. Example: 00 00 00 00 00 00 01 02 gives 0x0102 = 258. Advances
        /// pktPos by 8.
        /// </summary>
        private UInt64 PacketExtractUInt64(ref byte[] packet, ref int pktPos)
        {
            UInt64 value = 0;

            for (int i = 0; i < 8; i++)
            {
                value = value << 8;
                value = value + packet[pktPos++];
            }

            return value;
        }

        /// <summary>
        /// Same big-endian accumulation over four bytes; advances pktPos by 4.
        /// </summary>
        private UInt32 PacketExtractUInt32(ref byte[] packet, ref int pktPos)
        {
            UInt32 value = 0;
            
            for (int i = 0; i < 4; i++)
            {
                value = value << 8;
                value = value + packet[pktPos++];
            }

            return value;
        }

        /// <summary>
        /// When the first byte is 0x80 or more, the shift moves it into the sign bit and the result
        /// is negative, so FF FF FF FE gives -2. The low 8 bits are zero after each shift, so
        /// adding the next byte never carries.
        /// </summary>
        private Int32 PacketExtractInt32(ref byte[] packet, ref int pktPos)
        {
            Int32 value = 0;

            for (int i = 0; i < 4; i++)
            {
                value = value << 8;
                value = value + packet[pktPos++];
            }

            return value;
        }

        /// <summary>
        /// Bytes are combined as an int and then narrowed; 0x01 0x2C gives 300. pktPos advances by
        /// 2 after both reads.
        /// </summary>
        private UInt16 PacketExtractUInt16(ref byte[] packet, ref int pktPos)
        {
            UInt16 value = (UInt16)((packet[pktPos] << 8) + packet[pktPos + 1]);
            pktPos += 2;

            return value;
        }

        private Int16 PacketExtractInt16(ref byte[] packet, ref int pktPos)
        {
            // In an unchecked context (the C# default) the narrowing cast wraps sums of 0x8000 and
            // above to negative values, so 0xFF 0xFE gives -2.
            Int16 value = (Int16)((packet[pktPos] << 8) + packet[pktPos + 1]);
            pktPos += 2;

            return value;
        }

        #region HELLO REPLY
        public event PacketHelloReplyDelegate PacketHelloReply;

        /// <summary>
        /// The hello reply carries no fields, so the packet contents are not read.
        /// </summary>
        void Internal_HelloReply(byte[] packet)
        {
            RaiseEvent(PacketHelloReply);
        }
        #endregion

        #region HEARTBEAT
        public event PacketHeartbeatReplyDelegate PacketHeartbeatReply;

        /// <summary>
        /// Payload is a four-byte timestamp followed by one alarms byte. pktPos is not advanced
        /// past that byte because nothing else is read.
        /// </summary>
        private void Internal_HeartbeatReply(byte[] packet)
        {
            int pktPos = POS_MSG_START;
            DateTime eventTime = PacketExtractDateTime(ref packet, ref pktPos);

            byte Alarms = packet[pktPos];

            RaiseEvent(PacketHeartbeatReply, eventTime, Alarms);
        }
        #endregion

        #region SET CURRENT DATE/TIME
        public event PacketSetRTCReplyDelegate PacketSetRTCReply;

        private void Internal_SetRTCReply(byte[] packet)
        {
            RaiseEvent(PacketSetRTCReply);
        }
        #endregion

        #region SET RTU NAME
        public event PacketSetRTUNameReplyDelegate PacketSetRTUNameReply;

        private void Internal_SetRTUNameReply(byte[] packet)
        {
            RaiseEvent(PacketSetRTUNameReply);
        }
        #endregion

        #region "FIXED SYSTEM" SETTINGS
        public event PacketFixedSystemDelegate PacketFixedSystemReply;

        /// <summary>
        /// Reads a fixed sequence of bytes in order: firmware major and minor, hardware byte, three
        /// serial bytes, peripheral type, application type, then a MAX_RTUNAME-wide name. C#
        /// evaluates arguments left to right, so the pktPos++ reads inside each Format call happen
        /// in the order written.
        /// </summary>
        private void Internal_GetFixedSystemReply(byte[] packet)
        {
            int pktPos = POS_MSG_START;
            // The minor part is padded to two digits, so bytes 2 and 5 give "2.05".
            string firmwareVersion = string.Format("{0}.{1:00}",packet[pktPos++],packet[pktPos++]);
            // Lowercase hex after 'Q', so 0x1B gives "Q1b".
            string hardwareVersion = string.Format("Q{0:x}",packet[pktPos++]);
            // Three bytes form a big-endian 24-bit value shown as six uppercase hex digits; 01 02
            // 03 gives "010203".
            string serialNumber = string.Format("{0:X6}", 
                                    (packet[pktPos++] * 0x10000) +
                                    (packet[pktPos++] * 0x100) +
                                    (packet[pktPos++]));
            byte peripheralTypeId = packet[pktPos++];
            byte applicationTypeId = packet[pktPos++];
            string rtuName = PacketExtractString(ref packet, ref pktPos, MAX_RTUNAME);
            // An empty name, including one whose first byte is zero, is reported as "My RTU".
            if (rtuName.Length == 0) rtuName = "My RTU";
            
            // Enum casts do not validate, so ids with no matching member are passed on as their
            // raw numeric values.
            ePeripheralType peripheralType = (ePeripheralType)peripheralTypeId;
            eApplicationType applicationType = (eApplicationType)applicationTypeId;

            RaiseEvent(PacketFixedSystemReply, firmwareVersion, hardwareVersion,
                       serialNumber, peripheralType, applicationType, rtuName);
        }
        #endregion

        #region ERROR LOGGING
        public event PacketClearErrorLogReplyDelegate PacketClearErrorLogReply;
        public event PacketReadErrorLogReplyDelegate PacketReadErrorLogReply;

        private void Internal_ClearErrorLog(byte[] packet)
        {
            RaiseEvent(PacketClearErrorLogReply);
        }

        /// <summary>
        /// Only a report count of zero carries further data: one unread byte, a position byte, then
        /// the log items. Any other count is raised with position 0 and an empty items array.
        /// </summary>
        private void Internal_ReadErrorLog(byte[] packet)
        {
            int pktPos = POS_MSG_START;

            byte reportCount = packet[pktPos++];
            byte position = 0;
            Byte[] errorLogItems = new Byte[0];

            if (reportCount == 0)
            {
                // The byte after the count is skipped without being read.
                pktPos++;
                position = packet[pktPos++];

                // The length is read as two big-endian bytes, high byte at POS_LENHI. Items
                // are capped both by that length less 5 and by the bytes left in the buffer, and
                // floored at zero, so a short or inconsistent packet never reads past the end.
                int packetLength = (packet[POS_LENHI] * 0x100) + packet[POS_LENLO];
                int numItems = Math.Max(0, Math.Min(packetLength - 5, packet.Length - pktPos));
                errorLogItems = new Byte[numItems];
                // Store error log items
                for (int logNum = 0; logNum < numItems; logNum++)
                    errorLogItems[logNum] = packet[pktPos++];
            }

            RaiseEvent(PacketReadErrorLogReply, reportCount, position, errorLogItems);
        }
        #endregion

        #region RTC CALIBRATION
        public event PacketSetRTCCalibrationReplyDelegate PacketSetRTCCalibrationReply;
        public event PacketGetRTCCalibrationReplyDelegate PacketGetRTCCalibrationReply;

        private void Internal_SetRTCCalibReply(byte[] packet)
        {
            RaiseEvent(PacketSetRTCCalibrationReply);
        }

        /// <summary>
        /// Payload is a status byte followed by a big-endian 32-bit value, which is passed on as
        /// lowerWord.
        /// </summary>
        private void Internal_GetRTCCalibReply(byte[] packet)
        {
            int pktPos = POS_MSG_START;
            byte status = packet[pktPos++];

            UInt32 lowerWord = PacketExtractUInt32(ref packet, ref pktPos);

            RaiseEvent(PacketGetRTCCalibrationReply, status, lowerWord);
        }
        #endregion

        #region RUN TIMER
        public event PacketSetRuntimeHoursReplyDelegate PacketSetRuntimeHoursReply;
        public event PacketGetRuntimeHoursReplyDelegate PacketGetRuntimeHoursReply;

        private void Internal_SetRunHoursReply(byte[] packet)
        {
            RaiseEvent(PacketSetRuntimeHoursReply);
        }

        /// <summary>
        /// Each count is 6 minutes, so 10 counts make an hour and 240 make a day. The value held in
        /// hours is therefore whole days and the value held in days is the leftover hours. They are
        /// passed in that order to TimeSpan's (days, hours, minutes, seconds) constructor. Example:
        /// 2525 counts gives 10 days, 125 / 10 = 12 hours and 5 × 6 = 30 minutes, so 10.12:30:00.
        /// </summary>
        private void Internal_GetRunHoursReply(byte[] packet)
        {
            int pktPos = POS_MSG_START;
            UInt32 totalMinutes = PacketExtractUInt32(ref packet, ref pktPos);
            int hours = (int)(totalMinutes / 240);
            int days = (int)((totalMinutes % 240) / 10);
            int minutes = (int)(totalMinutes % 10) * 6; // 1 count = 6 minutes

            TimeSpan runTime = new TimeSpan(hours,days,minutes,0);

            RaiseEvent(PacketGetRuntimeHoursReply, runTime);
        }
        #endregion

        #region WORKSHOP / DIAGS
        public event PacketWorkshopGetDiagsDelegate PacketWorkshopGetDiags;
        
        /// <summary>
        /// Payload is a big-endian 16-bit length followed by the text. Characters are read up to
        /// that length, stopping early at a zero byte or the end of the buffer, so a length larger
        /// than the packet is cut off safely rather than throwing.
        /// </summary>
        private void Internal_WorkshopGetDiags(byte[] packet)
        {
            int pktPos = POS_MSG_START;

            // Get string length 
            UInt16 logLength = PacketExtractUInt16(ref packet,ref pktPos);

            // insert log packet
            string diagLog = string.Empty;

            for (int ch = 0; ch < logLength && pktPos + ch < packet.Length && packet[pktPos + ch] != 0; ch++)
                diagLog += (char)packet[pktPos + ch];

            RaiseEvent(PacketWorkshopGetDiags, diagLog);
        }
        #endregion

        #region IO CONFIGURATION
        #region READ I/O CONFIG REPLY
        public event PacketReadIOConfigReplyDelegate PacketReadIOConfigReply;
        #endregion

        #region WRITE IO CONFIG
        public event PacketWriteIOConfigReplyDelegate PacketWriteIOConfigReply;
        #endregion

        #region READ DIGITAL INPUT CURRENT VALUES
        public event PacketReadDIValuesReplyDelegate PacketReadDIValuesReply;
        #endregion

        #region READ DIGITAL INPUT PROPERTIES
        public event PacketReadDIPropsReplyDelegate PacketReadDIPropsReply;
        #endregion

        #region WRITE DIGITAL INPUT PROPERTIES
        public event PacketWriteDIPropsReplyDelegate PacketWriteDIPropsReply;
        #endregion

        #region READ DIGITAL INPUT NAMES
        public event PacketReadDINameReplyDelegate PacketReadDINameReply;
        #endregion

        #region WRITE DIGITAL INPUT NAMES
        public event PacketWriteDINameDelegate PacketWriteDINameReply;
        #endregion

        #region READ DIGITAL INPUT LOG CONFIG
        public event PacketReadDILoggingConfigReplyDelegate PacketReadDILoggingConfigReply;
        #endregion

        #region WRITE DIGITAL INPUT LOG CONFIG
        public event PacketWriteDILoggingConfigReplyDelegate PacketWriteDILoggingConfigReply;
        #endregion

        #region READ DIGITAL OUTPUT CURRENT VALUES
        public event PacketReadDOValuesReplyDelegate PacketReadDOValuesReply;
        #endregion
        #endregion
    }
}
