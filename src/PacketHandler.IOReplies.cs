/*
 * Decodes reply packets for I/O requests (I/O configuration, digital inputs and outputs, analog
 * inputs and outputs, pulse counters) and republishes their fields through the public events
 * declared at the top. Every handler starts reading at POS_MSG_START, takes a port or point byte
 * and then a result byte, and in most cases parses the rest of the payload only when that result
 * is zero. When the result is not zero, the payload variables keep their zero, empty or Off
 * defaults, and the event still fires. Decoded fields are packed into an object array in a fixed
 * order and passed to RaiseEvent. Analog value and property reads fire two events from one packet,
 * the unsigned one first and then the signed one.
 */
using System;

namespace PelnoNor
{
    public partial class PacketHandler
    {
        #region IO Delegates handlers
        /// <summary>
        /// Each digital output reply below builds its argument array as result, port and then any
        /// decoded fields, so a subscriber's parameters follow that order.
        /// </summary>
        public event PacketWriteDOValuesReplyDelegate PacketWriteDOValuesReply;
        public event PacketReadDOPropsReplyDelegate PacketReadDOPropsReply;
        public event PacketWriteDOPropsReplyDelegate PacketWriteDOPropsReply;
        public event PacketReadDONameReplyDelegate PacketReadDONameReply;
        public event PacketWriteDONameDelegate PacketWriteDONameReply;
        public event PacketReadDOLoggingConfigReplyDelegate PacketReadDOLoggingConfigReply;
        public event PacketWriteDOLoggingConfigReplyDelegate PacketWriteDOLoggingConfigReply;

        /// <summary>
        /// Analog input reads come in pairs. The unsigned event gets each Int32 reinterpreted as
        /// UInt32, and the signed event gets the same numbers as Int32, both decoded from one
        /// packet.
        /// </summary>
        public event PacketReadAIValuesReplyDelegate PacketReadAIValuesReply;
        public event PacketReadAISignValuesReplyDelegate PacketReadAISignValuesReply;
        public event PacketReadAIPropsReplyDelegate PacketReadAIPropsReply;
        public event PacketReadAISignPropsReplyDelegate PacketReadAISignPropsReply;
        public event PacketWriteAIPropsReplyDelegate PacketWriteAIPropsReply;
        public event PacketReadAINameReplyDelegate PacketReadAINameReply;
        public event PacketWriteAINameDelegate PacketWriteAINameReply;
        public event PacketReadAILoggingConfigReplyDelegate PacketReadAILoggingConfigReply;
        public event PacketWriteAILoggingConfigReplyDelegate PacketWriteAILoggingConfigReply;

        /// <summary>
        /// Analog output reads use the same unsigned and signed pairing as the analog inputs, with
        /// the unsigned event raised first.
        /// </summary>
        public event PacketReadAOValuesReplyDelegate PacketReadAOValuesReply;
        public event PacketReadAOSignValuesReplyDelegate PacketReadAOSignValuesReply;
        public event PacketWriteAOValuesReplyDelegate PacketWriteAOValuesReply;
        public event PacketReadAOPropsReplyDelegate PacketReadAOPropsReply;
        public event PacketReadAOSignPropsReplyDelegate PacketReadAOSignPropsReply;
        public event PacketWriteAOPropsReplyDelegate PacketWriteAOPropsReply;
        public event PacketReadAONameReplyDelegate PacketReadAONameReply;
        public event PacketWriteAONameDelegate PacketWriteAONameReply;
        public event PacketReadAOLoggingConfigReplyDelegate PacketReadAOLoggingConfigReply;
        public event PacketWriteAOLoggingConfigReplyDelegate PacketWriteAOLoggingConfigReply;

        public event PacketReadPCLoggingConfigReplyDelegate PacketReadPCLoggingConfigReply;
        public event PacketWritePCLoggingConfigReplyDelegate PacketWritePCLoggingConfigReply;

        public event PacketReadAICalibrationDelegate PacketReadAICalibrationReply;
        public event PacketReadAOCalibrationDelegate PacketReadAOCalibrationReply;
        public event PacketWriteAICalibrationDelegate PacketWriteAICalibrationReply;
        public event PacketWriteAOCalibrationDelegate PacketWriteAOCalibrationReply;

        public event PacketClearDataLoggingRecordsDelegate PacketClearDataLoggingRecords;
        public event PacketClearDataLoggingConfigurationDelegate PacketClearDataLoggingConfiguration;
        public event PacketReadDataLoggingByPeriodDelegate PacketReadDataLoggingByPeriod;
        public event PacketReadDataLoggingContinueDelegate PacketReadDataLoggingContinue;

        public event PacketReadPulseCountersReplyDelegate PacketReadPulseCountersReply;
        public event PacketWritePulseCountersReplyDelegate PacketWritePulseCountersReply;
        #endregion

        #region IO Packet Reply Handlers
        /// <summary>
        /// Reads seven consecutive bytes from the message start with no result check, and hands all
        /// of them to listeners in wire order.
        /// </summary>
        private void Internal_ReadIOConfig(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte slot = packet[index++];
            Byte cardtype = packet[index++];
            Byte diportcnt = packet[index++];
            Byte aiportcnt = packet[index++];
            Byte aoportcnt = packet[index++];
            Byte dopportcnt = packet[index++];
            Byte expslotcnt = packet[index++];

            RaiseEvent(PacketReadIOConfigReply, new object[] { slot, cardtype, diportcnt, aiportcnt, aoportcnt, dopportcnt, expslotcnt });
        }

        private void Internal_WriteIOConfig(Byte[] packet)
        {
            int index = POS_MSG_START;

            // The slot byte comes before the result, so it has to be consumed first for index to
            // land on the result.
            Byte slot = packet[index++];
            // The event carries the result byte as its error flags, so listeners are told whether
            // the write worked.
            Byte result = packet[index++];
            Byte cardtype = packet[index++];

            RaiseEvent(PacketWriteIOConfigReply, new object[] { result });
        }

        private void Internal_ReadDIValues(Byte[] packet)
        {
            // The start point comes from the message start, but the end point, result and packed
            // flags are taken from the fixed positions 25, 26 and 27.
            Byte startpoint = packet[POS_MSG_START];
            Byte endpoint = packet[25];
            Byte result = packet[26];
            int index = 27;
            int bv = 1;

            // The range is inclusive, so start 3 and end 12 give 10 flags. If the end is below the
            // start (start 5, end 2 gives -2), the count is floored at one, so one flag is still
            // produced.
            int cnt = (endpoint - startpoint) + 1;
            if (cnt < 1)
                cnt = 1;

            // The array is sized before the result is checked, so on a failed read listeners still
            // get cnt flags, all false.
            bool[] values = new bool[cnt];

            if (result == 0)
            {
                // With 10 flags, flags 0 to 7 come from bits 0 to 7 of byte 27, and flags 8 and 9
                // come from bits 0 and 1 of byte 28.
                for (int loop = 0; loop < cnt; loop++)
                {
                    values[loop] = ((packet[index] & bv) != 0);
                    bv *= 2;
                    // Bits are read least significant first, one flag per bit; when the mask
                    // passes the top bit it returns to one and reading moves to the next packet
                    // byte.
                    if (bv == 0x100)
                    {
                        bv = 1;
                        index++;
                    }
                }
            }

            RaiseEvent(PacketReadDIValuesReply, new object[] { result, startpoint, values });
        }

        private void Internal_ReadDIProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            // Port and result come first. Polarity and filter follow only on success and otherwise
            // stay zero.
            Byte port = packet[index++];
            Byte result = packet[index++];
            Byte polarity = 0;
            Byte digfilt = 0;

            if (result == 0)
            {
                polarity = packet[index++];
                digfilt = packet[index++];
            }

            RaiseEvent(PacketReadDIPropsReply, new object[] { result, port, polarity, digfilt });
        }

        private void Internal_WriteDIProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];

            // Write acknowledgements carry only result and port, and nothing after the result byte
            // is read. The other write-reply handlers in this file follow the same shape.
            RaiseEvent(PacketWriteDIPropsReply, new object[] { result, port });
        }

        private void Internal_ReadDIName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];
            string name = string.Empty;

            if (result == 0)
            {
                // The name field is copied byte by byte until the first zero byte or until
                // MAX_POINTNAME bytes have been read. Each byte is widened straight to a char, so
                // 0x41 becomes 'A' and bytes above 0x7F become the chars U+0080 to U+00FF.
                for (int loop = 0; loop < MAX_POINTNAME; loop++)
                {
                    if (packet[index + loop] == 0)
                        break;

                    name += (char)packet[index + loop];
                }

                // The "Unused" placeholder applies only to a successful read with an empty name. A
                // failed read leaves the name as the empty string.
                if (name.Length == 0)
                    name = "Unused";
            }

            RaiseEvent(PacketReadDINameReply, new object[] { result, port, name });
        }

        private void Internal_WriteDIName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteDINameReply, new object[] { result, port });
        }

        private void Internal_ReadDILoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];
            UInt32 rate = 0;
            Byte logcount = 0;

            if (result == 0)
            {
                // On success the payload is a 32-bit rate followed by a one-byte log count. On
                // failure both reach the event as zero.
                rate = PacketExtractUInt32(ref packet, ref index);
                logcount = packet[index++];
            }

            RaiseEvent(PacketReadDILoggingConfigReply, new object[] { result, port, rate, logcount });
        }

        private void Internal_WriteDILoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteDILoggingConfigReply, new object[] { result, port });
        }

        private void Internal_ReadDOValues(Byte[] packet)
        {
            int index = POS_MSG_START;
            // Port, the range end and the result sit in three consecutive bytes, and the packed
            // flags start right after the result.
            Byte port = packet[index++];
            Byte ret = packet[index++];
            Byte result = packet[index++];
            // The inclusive range works as for the inputs: port 0 to 15 gives 16 flags packed into
            // two bytes, and a reversed range is floored to one flag.
            int cnt = ret - port + 1;
            if (cnt < 1)
                cnt = 1;

            bool[] values = new bool[cnt];
            int ptr = 0;
            int bv = 1;

            if (result == 0)
            {
                // The count is decremented down to zero as flags are read, but values keeps its
                // full length, so listeners see one flag per point.
                while (cnt > 0)
                {
                    values[ptr] = ((packet[index] & bv) != 0);
                    ptr++;
                    cnt--;
                    bv *= 2;
                    // Same bit walk as the input reader: lowest bit first, next byte once the mask
                    // passes the top bit.
                    if (bv == 0x100)
                    {
                        bv = 1;
                        index++;
                    }
                }
            }

            RaiseEvent(PacketReadDOValuesReply, new object[] { result, port, values });
        }

        private void Internal_WriteDOValues(Byte[] packet)
        {
            int index = POS_MSG_START;
            Byte port = packet[index++];
            Byte ret = packet[index++];
            Byte result = packet[index++];

            // The reply echoes the range end as well as the port, so listeners can tell which
            // block of outputs the write covered.
            RaiseEvent(PacketWriteDOValuesReply, new object[] { result, port, ret });
        }

        private void Internal_ReadDOProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];
            Byte type = 0;
            UInt32 ontime = 0;
            UInt32 offtime = 0;
            Byte control = 0;

            // A successful payload is type (1 byte), on time (4), off time (4) and control (1),
            // ten bytes after the result in that order.
            if (result == 0)
            {
                type = packet[index++];
                ontime = PacketExtractUInt32(ref packet, ref index);
                offtime = PacketExtractUInt32(ref packet, ref index);
                control = packet[index++];

            }

            RaiseEvent(PacketReadDOPropsReply, new object[] { result, port, type, ontime, offtime, control });
        }

        private void Internal_WriteDOProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteDOPropsReply, new object[] { result, port });
        }

        private void Internal_ReadDOName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];
            string name = string.Empty;

            if (result == 0)
            {
                // Same zero-terminated, length-capped byte-to-char copy as the digital input name
                // reader, with the same "Unused" placeholder on success only.
                for (int loop = 0; loop < MAX_POINTNAME; loop++)
                {
                    if (packet[index + loop] == 0)
                        break;

                    name += (char)packet[index + loop];
                }

                if (name.Length == 0)
                    name = "Unused";
            }

            RaiseEvent(PacketReadDONameReply, new object[] { result, port, name });
        }

        private void Internal_WriteDOName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteDONameReply, new object[] { result, port });
        }

        private void Internal_ReadDOLoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];
            UInt32 rate = 0;
            Byte logcount = 0;

            if (result == 0)
            {
                // Same layout as the digital input logging reply: a 32-bit rate, then a one-byte
                // count, both zero on failure.
                rate = PacketExtractUInt32(ref packet, ref index);
                logcount = packet[index++];
            }

            RaiseEvent(PacketReadDOLoggingConfigReply, new object[] { result, port, rate, logcount });
        }

        private void Internal_WriteDOLoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte port = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteDOLoggingConfigReply, new object[] { result, port });
        }

        private void Internal_ReadAIValues(Byte[] packet)
        {
            // Like the digital input values, end point and result come from positions 25 and 26,
            // and the values start at 27.
            Byte startpoint = packet[POS_MSG_START];
            Byte endpoint = packet[25];
            Byte result = packet[26];
            int index = 27;

            // Each point takes four bytes, so start 0 and end 3 give 4 values read from bytes 27
            // to 42. A reversed range still reads one value.
            int cnt = (endpoint - startpoint + 1);
            if (cnt < 1)
                cnt = 1;
            UInt32[] uintvalues = new UInt32[cnt];
            int[] intvalues = new int[cnt];
            int ptr = 0;
            if (result == 0)
            {
                while (cnt > 0)
                {
                    intvalues[ptr] = PacketExtractInt32(ref packet, ref index);
                    // The cast keeps the bit pattern in an unchecked context, so a reading of -1
                    // reaches the unsigned event as 4294967295.
                    uintvalues[ptr] = (UInt32)intvalues[ptr];
                    ptr++;
                    cnt--;
                }
            }
            // Both events get the same result and start point. On failure both receive arrays of
            // cnt zeros.
            RaiseEvent(PacketReadAIValuesReply, new object[] { result, startpoint, uintvalues });
            RaiseEvent(PacketReadAISignValuesReply, new object[] { result, startpoint, intvalues });
        }

        private void Internal_ReadAIProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            Byte type = 0;
            UInt32 upscale = 0;
            UInt32 downscale = 0;
            int Iupscale = 0;
            int Idownscale = 0;
            eAnalogMode mode = eAnalogMode.Off;

            Byte process_scaling = 0;
            // A successful payload is type (1 byte), upscale (4), downscale (4), mode (1) and
            // process scaling (1). The unsigned copies are made inside this branch, and on failure
            // they stay zero like the signed ones.
            if (result == 0)
            {
                type = packet[index++];
                Iupscale = PacketExtractInt32(ref packet, ref index);
                Idownscale = PacketExtractInt32(ref packet, ref index);

                // The mode byte is cast straight to eAnalogMode, and a failed read leaves it at
                // Off.
                mode = (eAnalogMode)packet[index++];
                process_scaling = packet[index++];
                upscale = (UInt32)Iupscale;
                downscale = (UInt32)Idownscale;
            }
            // The unsigned properties event fires before the signed one. Apart from the scale
            // values, both carry the same fields in the same order.
            RaiseEvent(PacketReadAIPropsReply, new object[] { result, point, type, upscale, downscale, mode, process_scaling });
            RaiseEvent(PacketReadAISignPropsReply, new object[] { result, point, type, Iupscale, Idownscale, mode, process_scaling });

        }

        private void Internal_WriteAIProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteAIPropsReply, new object[] { result, point });
        }

        private void Internal_ReadAIName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];
            string name = string.Empty;
            string units = string.Empty;
            if (result == 0)
            {
                // The name is read like the digital names, but the capped copy means the name
                // field always spans MAX_POINTNAME bytes in the packet.
                for (int loop = 0; loop < MAX_POINTNAME; loop++)
                {
                    if (packet[index + loop] == 0)
                        break;

                    name += (char)packet[index + loop];
                }

                if (name.Length == 0)
                    name = "Unused";

                // Index is moved by the full field width, not by the name length, so the units
                // field starts at a fixed offset whatever length the name has.
                index += MAX_POINTNAME;

                for (int loop = 0; loop < MAX_SCALEUNITSNAME; loop++)
                {
                    if (packet[index + loop] == 0)
                        break;

                    units += (char)packet[index + loop];
                }

                // Empty units become "Units" only on a successful read. A failed read sends two
                // empty strings.
                if (units.Length == 0)
                    units = "Units";

                index += MAX_SCALEUNITSNAME;
            }
            RaiseEvent(PacketReadAINameReply, new object[] { result, point, name, units });
        }

        private void Internal_WriteAIName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteAINameReply, new object[] { result, point });
        }

        private void Internal_ReadAILoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];
            UInt32 rate = 0;
            UInt32 deadband = 0;
            UInt32 low = 0;
            UInt32 high = 0;
            Byte logcount = 0;

            if (result == 0)
            {
                // On success four 32-bit fields (rate, deadband, low, high) are followed by a
                // one-byte log count, 17 bytes in all. Every field is zero on failure.
                rate = PacketExtractUInt32(ref packet, ref index);
                deadband = PacketExtractUInt32(ref packet, ref index);
                low = PacketExtractUInt32(ref packet, ref index);
                high = PacketExtractUInt32(ref packet, ref index);
                logcount = packet[index++];
            }

            RaiseEvent(PacketReadAILoggingConfigReply, new object[] { result, point, rate, deadband, low, high, logcount });
        }

        private void Internal_WriteAILoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteAILoggingConfigReply, new object[] { result, point });
        }

        private void Internal_ReadAOValues(Byte[] packet)
        {
            int index = POS_MSG_START;

            // Unlike the analog input reader, the range end and result are read from the bytes
            // right after the message start, and the four-byte values follow immediately.
            Byte point = packet[index++];
            Byte ret = packet[index++];
            Byte result = packet[index++];
            // The inclusive range is floored at one as for the other readers. Point 2 to 5 gives 4
            // values, 16 bytes after the result.
            int cnt = (ret - point + 1);
            if (cnt < 1)
                cnt = 1;
            UInt32[] uintvalues = new UInt32[cnt];
            int[] intvalues = new int[cnt];
            int ptr = 0;
            if (result == 0)
            {
                while (cnt > 0)
                {
                    // Each value is decoded once as Int32, and the unsigned array holds the same
                    // bits reinterpreted.
                    intvalues[ptr] = PacketExtractInt32(ref packet, ref index);
                    uintvalues[ptr] = (UInt32)intvalues[ptr];
                    ptr++;
                    cnt--;
                }
            }
            RaiseEvent(PacketReadAOValuesReply, new object[] { result, point, uintvalues });
            RaiseEvent(PacketReadAOSignValuesReply, new object[] { result, point, intvalues });
        }

        private void Internal_WriteAOValues(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte ret = packet[index++];
            Byte result = packet[index++];

            // As with the digital output write, the reply carries the range end after the point so
            // listeners know the span that was written.
            RaiseEvent(PacketWriteAOValuesReply, new object[] { result, point, ret });
        }

        private void Internal_ReadAOProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            Byte type = 0;
            UInt32 upscale = 0;
            UInt32 downscale = 0;
            eAnalogMode mode = eAnalogMode.Off;
            int Iupscale = 0;
            int Idownscale = 0;
            // Analog output properties have type, upscale, downscale and mode but no process
            // scaling byte, so the payload is ten bytes.
            if (result == 0)
            {
                type = packet[index++];
                Iupscale = PacketExtractInt32(ref packet, ref index);
                Idownscale = PacketExtractInt32(ref packet, ref index);

                mode = (eAnalogMode)packet[index++];

            }
            // The unsigned conversion runs after the branch. On failure the signed values are
            // still zero, so both events get zero scales.
            upscale = (UInt32)Iupscale;
            downscale = (UInt32)Idownscale;

            RaiseEvent(PacketReadAOPropsReply, new object[] { result, point, type, upscale, downscale, mode });
            RaiseEvent(PacketReadAOSignPropsReply, new object[] { result, point, type, Iupscale, Idownscale, mode });
        }

        private void Internal_WriteAOProps(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteAOPropsReply, new object[] { result, point });
        }

        private void Internal_ReadAOName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];
            string name = string.Empty;
            string units = string.Empty;
            if (result == 0)
            {
                // The shared string helper gets index by reference with the same field widths the
                // analog input reader walks by hand, so the units read starts where the helper
                // leaves index.
                name = PacketExtractString(ref packet, ref index, MAX_POINTNAME);
                // Placeholder names apply only on success, as in the other name readers.
                if (name.Length == 0)
                    name = "Unused";
                units = PacketExtractString(ref packet, ref index, MAX_SCALEUNITSNAME);
                if (units.Length == 0)
                    units = "Units";
            }
            RaiseEvent(PacketReadAONameReply, new object[] { result, point, name, units });
        }

        private void Internal_WriteAOName(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteAONameReply, new object[] { result, point });
        }
        private void Internal_ReadAOLoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];
            UInt32 rate = 0;
            UInt32 deadband = 0;
            UInt32 low = 0;
            UInt32 high = 0;
            Byte logcount = 0;

            if (result == 0)
            {
                // Same 17-byte logging layout as the analog inputs: four 32-bit fields, then the
                // log count.
                rate = PacketExtractUInt32(ref packet, ref index);
                deadband = PacketExtractUInt32(ref packet, ref index);
                low = PacketExtractUInt32(ref packet, ref index);
                high = PacketExtractUInt32(ref packet, ref index);
                logcount = packet[index++];
            }

            RaiseEvent(PacketReadAOLoggingConfigReply, new object[] { result, point, rate, deadband, low, high, logcount });
        }

        private void Internal_WriteAOLoggingConf(Byte[] packet)
        {
            int index = POS_MSG_START;

            Byte point = packet[index++];
            Byte result = packet[index++];

            RaiseEvent(PacketWriteAOLoggingConfigReply, new object[] { result, point });
        }

        private void Internal_ReadPulseCounters(Byte[] packet)
        {
            int index = POS_MSG_START;
            // Port, the range end and the result come first, followed by one unsigned 32-bit
            // counter per point in the inclusive range.
            Byte port = packet[index++];
            Byte ret = packet[index++];
            Byte result = packet[index++];
            // Port 0 to 3 gives 4 counters (16 bytes). A reversed range is floored to a single
            // counter.
            int cnt = ret - port + 1;
            if (cnt < 1)
                cnt = 1;

            UInt32[] values = new UInt32[cnt];
            int ptr = 0;
            if (result == 0)
            {
                while (cnt > 0)
                {
                    values[ptr] = PacketExtractUInt32(ref packet, ref index);
                    ptr++;
                    cnt--;
                }
            }
            // Unlike the analog readers, only an unsigned event fires, and it also carries the
            // range end so listeners can match the counters to their ports.
            RaiseEvent(PacketReadPulseCountersReply, new object[] { result, port, ret, values });
        }

        private void Internal_WritePulseCounters(Byte[] packet)
        {
            int index = POS_MSG_START;
            Byte port = packet[index++];
            Byte ret = packet[index++];
            Byte result = packet[index++];

            // The write reply echoes port and range end after the result, in the same order as the
            // other range-based write replies.
            RaiseEvent(PacketWritePulseCountersReply, new object[] { result, port, ret });
        }
        #endregion
    }
}
