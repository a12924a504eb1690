/*
 * Decodes application-level reply packets into event arguments. It covers ECAN config, the address
 * book, digital, analogue and pulse-count alarm configs and states, control programs and P2P mode,
 * and also declares three events whose subscriptions are synchronized. Each handler starts a
 * shared cursor at POS_MSG_START, reads the reply status byte, then reads the payload fields one
 * after another in a fixed order through the PacketExtract helpers, which advance the cursor by
 * ref. Most read handlers decode the payload only when the status is 0, and otherwise raise their
 * event with default-filled values. Several handlers also pass a logical device number, taken from
 * mUserData when it holds a byte.
 */
using System;
using System.Runtime.CompilerServices;

namespace PelnoNor
{
    public partial class PacketHandler
    {
        #region Events
        /// <summary>
        /// Backing delegate for the write-P2P-mode reply event. The custom accessors below combine
        /// handlers into it, and Internal_WriteP2PModeConfiguration hands it straight to
        /// RaiseEvent.
        /// </summary>
        private PacketApplicationWriteP2PModeConfigurationDelegate mPacketApplicationWriteP2PModeConfigurationReply;
        /// <summary>
        /// Backing delegate for PacketReplyFailure. Handlers are added and removed only through the
        /// synchronized accessors further down.
        /// </summary>
        private PacketReplyFailureDelegate mPacketReplyFailure;
        /// <summary>
        /// Backing delegate for USBDisconnected. Like the other two fields, it is changed only
        /// inside its event's synchronized accessors.
        /// </summary>
        private USBDisconnectedDelegate mUSBDisconnected;

        /// <summary>
        /// MethodImplOptions.Synchronized makes each accessor lock the PacketHandler instance. Two
        /// threads subscribing at once therefore can't interleave the read-combine-write of the
        /// delegate field and drop a handler.
        /// </summary>
        public event PacketApplicationWriteP2PModeConfigurationDelegate PacketApplicationWriteP2PModeConfigurationReply
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mPacketApplicationWriteP2PModeConfigurationReply += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mPacketApplicationWriteP2PModeConfigurationReply -= value; }
        }
        /// <summary>
        /// Turns a read-ECAN-config reply into four event values. When the status is non-zero, the
        /// three counts stay 0 but the event is still raised, so subscribers must check the status
        /// before using them.
        /// </summary>
        void Internal_ReadECANConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status				

            // If reply contains configuration information then extract
            int position = POS_MSG_START;
            // The status sits at POS_MSG_START, and the post-increment leaves position on the
            // first payload byte, which every later read in this method counts from.
            byte replyStatus = packet[position++];
            ushort dataSourceCount = 0;
            ushort commandDestCount = 0;
            ushort msTimeout = 0;
            // The three 16-bit values must be read in this order: data source count, command
            // destination count, then timeout. Each PacketExtractUInt16 call takes position by ref
            // and moves it on for the next.
            if (replyStatus == 0)
            {
                // Data source count
                dataSourceCount = PacketExtractUInt16(ref packet, ref position);

                // Command destination count
                commandDestCount = PacketExtractUInt16(ref packet, ref position);

                // Timeout
                msTimeout = PacketExtractUInt16(ref packet, ref position);
            }

            // The values go to RaiseEvent as an object array in this order and with these boxed
            // types (byte, then three ushorts), so the order must stay in step with the reply
            // event's parameters.
            RaiseEvent(PacketApplicationReadECANConfigReply, new object[] { replyStatus, dataSourceCount, commandDestCount, msTimeout });
        }
        /// <summary>
        /// A write reply carries nothing beyond the status byte, so only that is forwarded.
        /// </summary>
        void Internal_WriteECANConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status  
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];

            RaiseEvent(PacketApplicationWriteECANConfigReply, new object[] { replyStatus });
        }
        /// <summary>
        /// Reads a fixed table of MAX_ADDRESSBOOK_ENTRIES address-book entries. Each entry is a
        /// user name, a BCD-coded destination and one special-options byte.
        /// </summary>
        void Internal_ReadAddressBook(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            // The three arrays are always full length, even on a failed reply. In that case the
            // name and destination slots stay null and every options byte stays 0.
            string[] userName = new string[MAX_ADDRESSBOOK_ENTRIES];
            string[] destination = new string[MAX_ADDRESSBOOK_ENTRIES];
            byte[] supportsSpecialOptions = new byte[MAX_ADDRESSBOOK_ENTRIES];
            if (replyStatus == 0)
            {
                // Entries lie back to back, so entry i starts where entry i-1 ended. Because
                // PacketExtractStringBCD decides how many bytes a destination uses, an entry can't
                // be found by a fixed offset: every earlier entry has to be walked first.
                for (int i = 0; i < MAX_ADDRESSBOOK_ENTRIES; i++)
                {
                    // Extract user name
                    userName[i] = PacketExtractString(ref packet, ref position, MAX_USERNAME);

                    // Extract destination
                    destination[i] = PacketExtractStringBCD(ref packet, ref position);
                    // The options byte follows each destination directly. Reading it after the BCD
                    // string keeps the cursor aligned for the next entry's name.
                    supportsSpecialOptions[i] = packet[position++];
                }
            }

            RaiseEvent(PacketApplicationReadAddressBook, new object[] { replyStatus, userName, destination, supportsSpecialOptions });
        }
        /// <summary>
        /// Write reply with only a status byte. It is forwarded unchanged to the write-address-book
        /// event.
        /// </summary>
        void Internal_WriteAddressBook(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];

            RaiseEvent(PacketApplicationWriteAddressBook, new object[] { replyStatus });
        }
        /// <summary>
        /// Test reply with only a status byte. It is forwarded unchanged to the test-address-book
        /// event.
        /// </summary>
        void Internal_TestAddressBook(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];

            RaiseEvent(PacketApplicationTestAddressBook, new object[] { replyStatus });
        }
        /// <summary>
        /// Reads a digital input alarm config. The payload is a control flags byte, MAX_ESCALATIONS
        /// escalation records, then the snapshot user ID and the snapshot destination index.
        /// </summary>
        void Internal_ReadDigitalAlarmConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte controlFlags = 0;
            // The Escalation objects are created before the status check. A failed reply therefore
            // still delivers an array of default objects rather than null slots.
            Escalation[] escInfo = new Escalation[MAX_ESCALATIONS];
            int escIndex = 0;
            for (; escIndex < MAX_ESCALATIONS; escIndex++) escInfo[escIndex] = new Escalation();
            byte snapUserId = 0;
            byte snapDestIndex = 0;

            if (replyStatus == 0)
            {
                // Control Options
                controlFlags = packet[position++];

                // Escalations
                for (escIndex = 0; escIndex < MAX_ESCALATIONS; escIndex++)
                {
                    // Each escalation record is a 16-bit delay followed by three single bytes:
                    // user ID, RTU action and RTU digital output ID. The records follow each other
                    // with no padding.
                    escInfo[escIndex].timeDelayS = PacketExtractUInt16(ref packet, ref position);
                    escInfo[escIndex].userId = packet[position++];
                    escInfo[escIndex].RTUAction = packet[position++];
                    escInfo[escIndex].RTUDigitalOutputId = packet[position++];
                }

                // Snapshot user ID
                snapUserId = packet[position++];
                // A snapshot user ID above 3 is replaced by 0 before it reaches subscribers. For
                // example, a byte of 7 becomes 0, while 3 is passed through.
                if (snapUserId > 3) snapUserId = 0;

                // Snapshot destination index
                snapDestIndex = packet[position++];
            }

            // Only a boxed byte in mUserData counts as a logical device. A boxed int such as 2
            // fails the "is byte" test and leaves logicalDevice at 0.
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);
            // The event gets the logical device even when the status is non-zero. Every other
            // decoded value then keeps its default.
            RaiseEvent(PacketApplicationReadDigitalInputAlarms, new object[] { replyStatus, logicalDevice, controlFlags, escInfo, snapUserId, snapDestIndex });
        }
        /// <summary>
        /// Write reply with only a status byte, raised on the write-digital-alarm event.
        /// </summary>
        void Internal_WriteDigitalAlarmConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];

            RaiseEvent(PacketApplicationWriteDigitalInputAlarms, new object[] { replyStatus });
        }
        /// <summary>
        /// Reads digital alarm escalation states. Their number isn't sent and is worked out from
        /// how many bytes follow the status.
        /// </summary>
        void Internal_ReadDigitalAlarmStates(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            // Each state takes three bytes: a state byte plus a 16-bit time. For example, 10 bytes
            // after the status give 10/3 = 3 states, and the spare byte is ignored.
            int numStates = (packet.GetLength(0) - position)/3; // Calculate the number of states contained in the packet
            EscalationState[] escalationState = new EscalationState[numStates];
            int stateIndex = 0;
            // The array is sized and filled before the status is checked. On a failed reply,
            // subscribers still get numStates default entries.
            for (; stateIndex < numStates; stateIndex++) escalationState[stateIndex] = new EscalationState();

            if (replyStatus == 0)
            {
                // Escalation state and t/o
               
                for (stateIndex = 0; stateIndex < numStates; stateIndex++)
                {
                    // The state byte comes first and its 16-bit time second. This order matches
                    // the three-byte step used to work out numStates.
                    escalationState[stateIndex].escalationState = packet[position++];
                    escalationState[stateIndex].escalationTimeS = PacketExtractUInt16(ref packet, ref position);
                }
            }

            RaiseEvent(PacketApplicationReadDigitalInputAlarmStates, new object[] { replyStatus, escalationState });
        }
        /// <summary>
        /// Reads the digital control options, a single flags byte, and tags them with the logical
        /// device taken from mUserData.
        /// </summary>
        void Internal_ReadDigitalControlOptions(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte controlFlags = 0;
            // The flags byte exists only in a successful reply. Otherwise controlFlags stays 0 and
            // the cursor isn't moved.
            if (replyStatus == 0) controlFlags = packet[position++];
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationReadDigitalControlOptions, new object[] { replyStatus, logicalDevice, controlFlags });
        }
        /// <summary>
        /// Write reply for the digital control options. It forwards the status together with the
        /// logical device from mUserData.
        /// </summary>
        void Internal_WriteDigitalControlOptions(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationWriteDigitalControlOptions, new object[] { replyStatus, logicalDevice });
        }
        /// <summary>
        /// Reads MAX_ANALOGALARMS analogue alarm records, followed by one five-byte periodic alarm
        /// block. Each record holds flags, a trigger type, two signed 16-bit triggers,
        /// MAX_ESCALATIONS escalations, an ack action and an ack point ID.
        /// </summary>
        void Internal_ReadAnalogAlarmConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            AnalogAlarm[] alarm = new AnalogAlarm[MAX_ANALOGALARMS];
            int alarmIndex = 0;
            // The loop relies on every new AnalogAlarm already holding its escInfo entries. They
            // are written into below without being created here.
            for (; alarmIndex < MAX_ANALOGALARMS; alarmIndex++) {alarm[alarmIndex] = new AnalogAlarm();}
            PeriodicAlarm periodicAlarm = new PeriodicAlarm();
            if (replyStatus == 0)
            {
                // Alarm info
                for (alarmIndex = 0; alarmIndex < MAX_ANALOGALARMS; alarmIndex++)
                {
                    alarm[alarmIndex].controlFlags = packet[position++];
                    alarm[alarmIndex].triggerType = packet[position++];
                    // The triggers are read with the signed extractor, unlike the unsigned delays,
                    // so negative thresholds keep their sign.
                    alarm[alarmIndex].trigger1 = PacketExtractInt16(ref packet, ref position);
                    alarm[alarmIndex].trigger2 = PacketExtractInt16(ref packet, ref position);
                    // The escalations for each alarm are nested inside that alarm's record. The
                    // ack fields are read only after all MAX_ESCALATIONS escalations of the same
                    // alarm.
                    for (int escIndex = 0; escIndex < MAX_ESCALATIONS; escIndex++)
                    {
                        alarm[alarmIndex].escInfo[escIndex].timeDelayS = PacketExtractUInt16(ref packet, ref position);
                        alarm[alarmIndex].escInfo[escIndex].userId = packet[position++];
                        alarm[alarmIndex].escInfo[escIndex].RTUAction = packet[position++];
                        alarm[alarmIndex].escInfo[escIndex].RTUDigitalOutputId = packet[position++];
                    }
                    alarm[alarmIndex].ackAction = packet[position++];
                    alarm[alarmIndex].ackPointId = packet[position++];
                }

                // Periodic config
                periodicAlarm.controlFlags = packet[position++];
                periodicAlarm.userId = packet[position++];
                periodicAlarm.frequency = packet[position++];
                periodicAlarm.trigger1 = packet[position++];
                periodicAlarm.trigger2 = packet[position++];
            }
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationReadAnalogueInputAlarms, new object[] { replyStatus, logicalDevice, alarm, periodicAlarm });
            
        }
        /// <summary>
        /// Write reply for the analogue alarm config. It forwards the status and the logical device
        /// from mUserData.
        /// </summary>
        void Internal_WriteAnalogAlarmConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationWriteAnalogueInputAlarms, new object[] { replyStatus, logicalDevice });
        }
        /// <summary>
        /// Reads the analogue input states. The measurements of all MAX_ANALOGINPUTS inputs come
        /// first as one block, and the high and low escalation states of each input follow.
        /// </summary>
        void Internal_ReadAnalogAlarmStates(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            // The measurement array and both state arrays are full length whatever the status. On
            // a failed reply they hold zeros and default EscalationState objects.
            ushort[] measurement = new ushort[MAX_ANALOGINPUTS];
            EscalationState[] highState = new EscalationState[MAX_ANALOGINPUTS];
            int alarmIndex = 0;
            for (; alarmIndex < MAX_ANALOGINPUTS; alarmIndex++) highState[alarmIndex] = new EscalationState();
            EscalationState[] lowState = new EscalationState[MAX_ANALOGINPUTS];
            for (alarmIndex = 0; alarmIndex < MAX_ANALOGINPUTS; alarmIndex++) lowState[alarmIndex] = new EscalationState();
            if (replyStatus == 0)
            {
                // Measurement
                for (alarmIndex = 0; alarmIndex < MAX_ANALOGINPUTS; alarmIndex++) measurement[alarmIndex] = PacketExtractUInt16(ref packet, ref position);
               
                // Alarm states and t/o
                for (alarmIndex = 0; alarmIndex < MAX_ANALOGINPUTS; alarmIndex++)
                {
                    // For each input, the high state comes before the low one. Each is a state
                    // byte followed by a 16-bit time, making six bytes per input.
                    highState[alarmIndex].escalationState = packet[position++];
                    highState[alarmIndex].escalationTimeS = PacketExtractUInt16(ref packet, ref position);
                    lowState[alarmIndex].escalationState = packet[position++];
                    lowState[alarmIndex].escalationTimeS = PacketExtractUInt16(ref packet, ref position);
                }
            }

            // Unlike the config replies, no logical device is added to this state reply.
            RaiseEvent(PacketApplicationReadAnalogueInputAlarmStates, new object[] { replyStatus, measurement, highState, lowState });
        }
        /// <summary>
        /// Reads the analogue control options, one flags byte present only on success, and adds the
        /// logical device from mUserData.
        /// </summary>
        void Internal_ReadAnalogControlOptions(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte controlFlags = 0;
            if (replyStatus == 0) controlFlags = packet[position++];
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationReadAnalogueControlOptions, new object[] { replyStatus, logicalDevice, controlFlags });
        }
        /// <summary>
        /// Write reply for the analogue control options. It forwards the status and the logical
        /// device.
        /// </summary>
        void Internal_WriteAnalogControlOptions(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationWriteAnalogueControlOptions, new object[] { replyStatus, logicalDevice });
        }
        /// <summary>
        /// Reads MAX_PULSEALARMS pulse-counter alarm records, then the periodic block, then a
        /// debounce time index byte. Each record holds flags, an unsigned 32-bit trigger value, the
        /// escalations, an ack action and an ack point ID.
        /// </summary>
        void Internal_ReadPulseCountAlarmConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            PulseCounterAlarm[] alarm = new PulseCounterAlarm[MAX_PULSEALARMS];
            int alarmIndex = 0;
            // The loop relies on every new PulseCounterAlarm already holding its escInfo entries,
            // because the escalation loop below only assigns their fields.
            for (; alarmIndex < MAX_PULSEALARMS; alarmIndex++) alarm[alarmIndex] = new PulseCounterAlarm();
            PeriodicAlarm periodicAlarm = new PeriodicAlarm();
            byte debounceTimeMsIndex = 0;
            if (replyStatus == 0)
            {
                // Alarm config
                for (alarmIndex = 0; alarmIndex < MAX_PULSEALARMS; alarmIndex++)
                {
                    alarm[alarmIndex].controlFlags = packet[position++];
                    // A pulse-count trigger is a full unsigned 32-bit value, unlike the pair of
                    // 16-bit analogue triggers. This makes each pulse record differ in size from
                    // an analogue one.
                    alarm[alarmIndex].triggerValue = PacketExtractUInt32(ref packet, ref position);
                    for (int escIndex = 0; escIndex < MAX_ESCALATIONS; escIndex++)
                    {
                        alarm[alarmIndex].escInfo[escIndex].timeDelayS = PacketExtractUInt16(ref packet, ref position);
                        alarm[alarmIndex].escInfo[escIndex].userId = packet[position++];
                        alarm[alarmIndex].escInfo[escIndex].RTUAction = packet[position++];
                        alarm[alarmIndex].escInfo[escIndex].RTUDigitalOutputId = packet[position++];
                    }
                    alarm[alarmIndex].ackAction = packet[position++];
                    alarm[alarmIndex].ackPointId = packet[position++];
                }

                // Periodic config
                periodicAlarm.controlFlags = packet[position++];
                periodicAlarm.userId = packet[position++];
                periodicAlarm.frequency = packet[position++];
                periodicAlarm.trigger1 = packet[position++];
                periodicAlarm.trigger2 = packet[position++];

                // Debounce time
                debounceTimeMsIndex = packet[position++];
            }
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            // The debounce index is the last value in the argument array. It stays 0 when the
            // status is non-zero.
            RaiseEvent(PacketApplicationReadPulseCountAlarms, new object[] { replyStatus, logicalDevice, alarm, periodicAlarm, debounceTimeMsIndex});

        }
        /// <summary>
        /// Write reply for the pulse-count alarm config. It forwards the status and the logical
        /// device.
        /// </summary>
        void Internal_WritePulseCountAlarmConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationWritePulseCountAlarms, new object[] { replyStatus, logicalDevice });
        }

        /// <summary>
        /// Reads the per-counter state of MAX_PULSEINPUTS pulse inputs. Here the values are
        /// interleaved per counter, unlike the analogue state reply, which puts its measurements in
        /// a separate block.
        /// </summary>
        void Internal_ReadPulseCountAlarmStates(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            EscalationState[] highState = new EscalationState[MAX_PULSEINPUTS];
            int counterIndex = 0;
            for (; counterIndex < MAX_PULSEINPUTS; counterIndex++) highState[counterIndex] = new EscalationState();
            EscalationState[] lowState = new EscalationState[MAX_PULSEINPUTS];
            for (counterIndex = 0; counterIndex < MAX_PULSEINPUTS; counterIndex++) lowState[counterIndex] = new EscalationState();
            byte[] levelBitmap = new byte[MAX_PULSEINPUTS];
            uint[] count = new uint[MAX_PULSEINPUTS];
            if (replyStatus == 0)
            {
                // Alarm states, level bitmap and t/o
                for (counterIndex = 0; counterIndex < MAX_PULSEINPUTS; counterIndex++)
                {
                    // For each counter, the order is: level bitmap byte, 32-bit count, high state
                    // (byte plus 16-bit time), then low state (byte plus 16-bit time), 12 bytes in
                    // all.
                    levelBitmap[counterIndex] = packet[position++];
                    count[counterIndex] = PacketExtractUInt32(ref packet, ref position);
                    highState[counterIndex].escalationState = packet[position++];
                    highState[counterIndex].escalationTimeS = PacketExtractUInt16(ref packet, ref position);
                    lowState[counterIndex].escalationState = packet[position++];
                    lowState[counterIndex].escalationTimeS = PacketExtractUInt16(ref packet, ref position);
                }
            }

            RaiseEvent(PacketApplicationReadPulseCountAlarmStates, new object[] { replyStatus, levelBitmap, count, highState, lowState });
        }
        /// <summary>
        /// Reads a control program's name and the user ID it controls. On a failed reply, the name
        /// stays empty and the ID stays 0.
        /// </summary>
        void Internal_ReadControlProgramName(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            string name = String.Empty;
            byte controlledUserId = 0;
            if (replyStatus == 0)
            {
                // User ID
                controlledUserId = packet[position++];

                // Extract name
                name = PacketExtractString(ref packet, ref position, MAX_POINTNAME);
            }

            RaiseEvent(PacketApplicationReadControlProgramName, new object[] { replyStatus, controlledUserId, name});
        }
        /// <summary>
        /// Write reply for the control program name, with only a status byte.
        /// </summary>
        void Internal_WriteControlProgramName(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];

            RaiseEvent(PacketApplicationWriteControlProgramName, new object[] { replyStatus});
        }
        
        /// <summary>
        /// Reads a control program's config. It holds a flags byte, the raw conditions, the level 1
        /// gates, one level 2 gate and MAX_ESCALATIONS escalations, in that order.
        /// </summary>
        void Internal_ReadControlProgramConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            ControlProgram controlProgram = new ControlProgram();
            if (replyStatus == 0)
            {
                // Control flags
                controlProgram.flags = packet[position++];

                // Conditions
                for (int conditionIndex = 0; conditionIndex < controlProgram.Conditions.GetLength(0); conditionIndex++)
                {
                    // A new 5-byte buffer is made for each condition, so each RawArray gets its
                    // own copy. Reusing one buffer would leave every condition sharing the bytes
                    // of the last one. If fewer than 5 bytes remain, BlockCopy throws
                    // ArgumentException.
                    byte[] temp = new byte[5];
                    System.Buffer.BlockCopy(packet, position, temp, 0, 5);
                    controlProgram.Conditions[conditionIndex].RawArray = temp;
                    position += 5;
                }

                // Level 1 gates
                for (int gateIndex = 0; gateIndex < controlProgram.Level1Gates.GetLength(0); gateIndex++)
                {
                    // Each level 1 gate is a type byte followed by a bitmap byte. The cast to
                    // GATEVALUE doesn't check the value, so a byte with no matching enum member is
                    // kept as that number.
                    controlProgram.Level1Gates[gateIndex].GateType = (Level1Gate.GATEVALUE)packet[position++];
                    controlProgram.Level1Gates[gateIndex].GateBitmap = packet[position++];
                }

                // Level 2 gates
                controlProgram.Level2Gate = (Level1Gate.GATEVALUE)packet[position++];

                // Escalations
                for (int escIndex = 0; escIndex < MAX_ESCALATIONS; escIndex++)
                {
                    // The escalation records follow the level 2 gate and use the same five-field
                    // layout as the other configs.
                    controlProgram.EscInfo[escIndex].timeDelayS = PacketExtractUInt16(ref packet, ref position);
                    controlProgram.EscInfo[escIndex].userId = packet[position++];
                    controlProgram.EscInfo[escIndex].RTUAction = packet[position++];
                    controlProgram.EscInfo[escIndex].RTUDigitalOutputId = packet[position++];
                }
            }
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationReadControlProgramConfig, new object[] { replyStatus, logicalDevice, controlProgram });
        }
        /// <summary>
        /// Write reply for the control program config. It forwards the status and the logical
        /// device.
        /// </summary>
        void Internal_WriteControlProgramConfig(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status
            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte logicalDevice = 0;
            if (mUserData is byte) logicalDevice = Convert.ToByte(mUserData);

            RaiseEvent(PacketApplicationWriteControlProgramConfig, new object[] { replyStatus, logicalDevice });
        }
        /// <summary>
        /// Reads the states of exactly four entries. Each entry is a state byte, a 16-bit time and
        /// a level 2 bitmap byte, interleaved, so four bytes per entry.
        /// </summary>
        void Internal_ReadControlProgramStates(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];
            byte[] level2Bitmap = new byte[4];
            EscalationState[] state = new EscalationState[4];
            int escIndex = 0;
            // The four default entries and the zeroed bitmaps are what subscribers get when the
            // status is non-zero.
            for (; escIndex < 4; escIndex++) state[escIndex] = new EscalationState();
            if (replyStatus == 0)
            {
                for (escIndex = 0; escIndex < 4; escIndex++)
                {
                    state[escIndex].escalationState = packet[position++];
                    state[escIndex].escalationTimeS = PacketExtractUInt16(ref packet, ref position);
                    level2Bitmap[escIndex] = packet[position++];
                }
            }

            RaiseEvent(PacketApplicationReadControlProgramStates, new object[] { replyStatus, state, level2Bitmap });
        }
        /// <summary>
        /// Reads the P2P mode config. Unlike the other read handlers, it decodes mode, publish
        /// interval, its valid byte, time interval and its valid byte without checking the status,
        /// so the packet has to carry them whatever the status is.
        /// </summary>
        void Internal_ReadP2PModeConfiguration(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];

            byte mode = packet[position++];

            UInt32 publishInterval = 0;
            // The publish interval is a 32-bit value. Its validity byte follows right after it.
            publishInterval = PacketExtractUInt32(ref packet, ref position);

            byte publishIntervalValid = packet[position++];

            UInt32 timeInterval = 0;
            // The time interval is also 32-bit and is followed by its own validity byte, which is
            // the last field read.
            timeInterval = PacketExtractUInt32(ref packet, ref position);

            byte timeValid = packet[position++];


            RaiseEvent(PacketApplicationReadP2PModeConfigurationReply, new object[] { replyStatus, mode, publishInterval, publishIntervalValid, timeInterval, timeValid });
        }
        /// <summary>
        /// Write reply for the P2P mode config, with only a status byte.
        /// </summary>
        void Internal_WriteP2PModeConfiguration(byte[] packet)
        {
            // packet[0]     = Sub device type			
            // packet[1]     = Qualifier				
            // packet[2]     = Sequence. 
            // packet[3]     = Payload length(n)		
            // packet[4-23]  = User name				
            // packet[24]    = Reply status

            int position = POS_MSG_START;
            byte replyStatus = packet[position++];

            // The backing field is passed instead of an event name because a custom event with add
            // and remove accessors has no delegate of its own that can be read or raised.
            RaiseEvent(mPacketApplicationWriteP2PModeConfigurationReply, new object[] { replyStatus });
        }
        /// <summary>
        /// Failure event with synchronized accessors. Each add or remove locks the instance while
        /// it changes mPacketReplyFailure.
        /// </summary>
        public event PacketReplyFailureDelegate PacketReplyFailure
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mPacketReplyFailure += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mPacketReplyFailure -= value; }
        }
        /// <summary>
        /// USB disconnection event. Its synchronized accessors guard mUSBDisconnected in the same
        /// way as the other two events.
        /// </summary>
        public event USBDisconnectedDelegate USBDisconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mUSBDisconnected += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mUSBDisconnected -= value; }
        }
        #endregion
    }
}
