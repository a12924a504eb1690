/*
 * Declares the callback signatures that handlers are bound to, one per reply or event, each
 * returning void. Most reply signatures lead with a byte errorFlags; read replies then carry the
 * requested data, and write replies echo only the point or program ids involved. Several take no
 * parameters at all, so a handler of those types learns only that it was called. Some parameters
 * use enums nested in PacketHandler.
 */
using System;

namespace PelnoNor
{
    /// <summary>
    /// The three arrays arrive separately and no count is passed, so each array's Length is all a
    /// handler has to size it by.
    /// </summary>
    public delegate void PacketApplicationReadAddressBookDelegate(byte errorFlags, string [] userNames, string [] userNumbers, byte[] userFlags); 
    public delegate void PacketApplicationReadAnalogueControlOptionsDelegate(byte errorFlags, byte pointId, byte controlFlags); 
    /// <summary>
    /// Takes a ushort array of states together with two EscalationState arrays, one per trigger,
    /// rather than one record per input.
    /// </summary>
    public delegate void PacketApplicationReadAnalogueInputAlarmStatesDelegate(byte errorFlags, ushort[] AnalogStates, EscalationState[] trigger1States, EscalationState[] trigger2States); 
    /// <summary>
    /// Alarm settings for one pointId come as an AnalogAlarm array plus a single PeriodicAlarm; the
    /// pulse-count variant below adds a resetFlags byte.
    /// </summary>
    public delegate void PacketApplicationReadAnalogueInputAlarmsDelegate(byte errorFlags, byte pointId, AnalogAlarm[] analogAlarmInfo, PeriodicAlarm periodAlarmInfo); 
    public delegate void PacketApplicationReadControlProgramConfigDelegate(byte errorFlags, byte programId, ControlProgram controlProgramInfo); 
    public delegate void PacketApplicationReadControlProgramNameDelegate(byte errorFlags, byte programId, string programName);
    public delegate void PacketApplicationReadControlProgramStatesDelegate(byte errorFlags, EscalationState[] alarmStates, byte[] conditionStates); 
    public delegate void PacketApplicationReadDigitalControlOptionsDelegate(byte errorFlags, byte pointId, byte controlFlags); 
    public delegate void PacketApplicationReadDigitalInputAlarmStatesDelegate(byte errorFlags, EscalationState[] escState); 
    /// <summary>
    /// Besides the Escalation array this carries ackAction and ackPointId as separate bytes.
    /// </summary>
    public delegate void PacketApplicationReadDigitalInputAlarmsDelegate(byte errorFlags, byte pointId, byte configFlags, Escalation[] escInfo, byte ackAction, byte ackPointId); 
    public delegate void PacketApplicationReadECANConfigReplyDelegate(byte errorFlags, ushort wellLevel, ushort maxWaterPressure, ushort minWaterPressure); 
    /// <summary>
    /// Unlike its neighbours this read has no errorFlags; p2pEnabled comes first and both times are
    /// uint.
    /// </summary>
    public delegate void PacketApplicationReadP2PModeConfigurationDelegate(byte p2pEnabled, byte pollingEnabled, uint pollingTime, byte timeoutEnabled, uint timeoutTime, byte timeoutDO); 
    /// <summary>
    /// The data comes as flag and count arrays plus two EscalationState arrays, one per trigger.
    /// </summary>
    public delegate void PacketApplicationReadPulseCountAlarmStatesDelegate(byte errorFlags, byte[] controlFlags, uint[] pulseData, EscalationState[] trigger1State, EscalationState[] trigger2State);
    public delegate void PacketApplicationReadPulseCountAlarmsDelegate(byte errorFlags, byte pointId, PulseCounterAlarm[] pulseCounterAlarmInfo, PeriodicAlarm periodAlarmInfo, byte resetFlags); 
    public delegate void PacketApplicationTestAddressBookDelegate(byte errorFlags); 
    public delegate void PacketApplicationWriteAddressBookDelegate(byte errorFlags); 
    public delegate void PacketApplicationWriteAnalogueControlOptionsDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketApplicationWriteAnalogueInputAlarmsDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketApplicationWriteControlProgramConfigDelegate(byte errorFlags, byte programId); 
    public delegate void PacketApplicationWriteControlProgramNameDelegate(byte errorFlags); 
    public delegate void PacketApplicationWriteDigitalControlOptionsDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketApplicationWriteDigitalInputAlarmsDelegate(byte errorFlags); 
    public delegate void PacketApplicationWriteECANConfigReplyDelegate(byte errorFlags); 
    /// <summary>
    /// The matching write reply carries only p2pEnabled, again with no errorFlags.
    /// </summary>
    public delegate void PacketApplicationWriteP2PModeConfigurationDelegate(byte p2pEnabled); 
    public delegate void PacketApplicationWritePulseCountAlarmsDelegate(byte errorFlags, byte pointId); 
    /// <summary>
    /// These three clear replies have no parameters.
    /// </summary>
    public delegate void PacketClearDataLoggingConfigurationDelegate(); 
    public delegate void PacketClearDataLoggingRecordsDelegate(); 
    public delegate void PacketClearErrorLogReplyDelegate(); 
    /// <summary>
    /// Identity data arrives as four strings and two enums nested in PacketHandler.
    /// </summary>
    public delegate void PacketFixedSystemDelegate(string firmwareVersion, string moduleType, string serialNumber, PacketHandler.ePeripheralType peripheralType, PacketHandler.eApplicationType applicationType, string rtuName); 
    /// <summary>
    /// adjustDir is a byte and adjustPeriod a uint; no errorFlags is passed.
    /// </summary>
    public delegate void PacketGetRTCCalibrationReplyDelegate(byte adjustDir, uint adjustPeriod);
    /// <summary>
    /// Runtime arrives already as a TimeSpan, and the set reply below carries nothing.
    /// </summary>
    public delegate void PacketGetRuntimeHoursReplyDelegate(TimeSpan runtimeHours); 
    /// <summary>
    /// healthFlags is an int here, where other replies use byte flags.
    /// </summary>
    public delegate void PacketHeartbeatReplyDelegate(DateTime currentTime, int healthFlags); 
    public delegate void PacketHelloReplyDelegate(); 
    /// <summary>
    /// The configuration arrives as one raw byte array, left for the handler to interpret.
    /// </summary>
    public delegate void PacketLinkLayerReadConfigReplyDelegate(byte[] UARTConfug);
    /// <summary>
    /// IP1 to IP4 come as four separate bytes followed by a ushort TCPPort, then three strings.
    /// </summary>
    public delegate void PacketLinkLayerReadGPRSConfigReplyDelegate(byte errorFlags, byte IP1, byte IP2, byte IP3, byte IP4, ushort TCPPort, byte modemType, byte pdpAuthMode, string pdpAddress, string username, string password); 
    public delegate void PacketLinkLayerReadSMSConfigReplyDelegate(byte errorFlags, byte modemType, byte provider, string callCentre, string balanceMsg, string balanceNum); 
    public delegate void PacketLinkLayerWriteConfigReplyDelegate(byte errorFlags);
    public delegate void PacketLinkLayerWriteGPRSConfigReplyDelegate(byte errorFlags); 
    public delegate void PacketLinkLayerWriteSMSConfigReplyDelegate(byte errorFlags); 
    public delegate void PacketPeripheralReadHopeCustDelegate(byte errorFlags, byte CustNum); 
    public delegate void PacketPeripheralReadSerialBoardConfigDelegate(byte errorFlags, byte mode); 
    public delegate void PacketPeripheralSendHexPacketDelegate(byte errorFlags, byte[] hexData); 
    public delegate void PacketPeripheralWriteHopeCustDelegate(byte errorFlags); 
    public delegate void PacketPeripheralWriteSerialBoardConfigDelegate(byte errorFlags); 
    /// <summary>
    /// Protocol reads also omit errorFlags: this one returns raw bytes, the mask read a single
    /// ushort.
    /// </summary>
    public delegate void PacketProtocolReadConfigurationDelegate(byte[] Protocol);
    public delegate void PacketProtocolReadLegacyCommsAddressDelegate(byte address); 
    public delegate void PacketProtocolReadMaskDelegate(ushort Mask);
    /// <summary>
    /// MC1 to MC6 come as six separate bytes after the ushort maxRetries and pollInterval.
    /// </summary>
    public delegate void PacketProtocolReadP2PConfigurationDelegate(byte errorFlags, byte failsafeOutputs, ushort maxRetries, ushort pollInterval, byte MC1, byte MC2, byte MC3, byte MC4, byte MC5, byte MC6); 
    public delegate void PacketProtocolWriteConfigurationDelegate(byte errorFlags); 
    public delegate void PacketProtocolWriteLegacyCommsAddressDelegate(); 
    public delegate void PacketProtocolWriteMaskDelegate();
    public delegate void PacketProtocolWriteP2PConfigurationDelegate(byte errorFlags); 
    /// <summary>
    /// Calibration pairs a uint gain with a byte offset; the AO version below has the same shape.
    /// </summary>
    public delegate void PacketReadAICalibrationDelegate(byte errorFlags, byte pointId, uint gain, byte offset); 
    /// <summary>
    /// AI and AO logging configs carry three uint event triggers, pulse counters one, and DI and DO
    /// none.
    /// </summary>
    public delegate void PacketReadAILoggingConfigReplyDelegate(byte errorFlags, byte pointId, uint intervalMS, uint eventTriggerA, uint eventTriggerB, uint eventTriggerC, byte eventFlags); 
    public delegate void PacketReadAINameReplyDelegate(byte errorFlags, byte pointId, string pointName, string scaleUnits);
    /// <summary>
    /// The Sign variant below differs only in taking scaleMinSign and scaleMaxSign as int instead
    /// of uint scale bounds.
    /// </summary>
    public delegate void PacketReadAIPropsReplyDelegate(byte errorFlags, byte pointId, byte pointFlags, uint scaleMin, uint scaleMax, PacketHandler.eAnalogMode inputMode, byte averagingWindowLength); 
    public delegate void PacketReadAISignPropsReplyDelegate(byte errorFlags, byte pointId, byte pointFlags, int scaleMinSign, int scaleMaxSign, PacketHandler.eAnalogMode inputMode, byte averagingWindowLength); 
    /// <summary>
    /// Signed values use int[] where the unsigned reply uses uint[]; both give only the start point
    /// id, so the array length sets the range.
    /// </summary>
    public delegate void PacketReadAISignValuesReplyDelegate(byte errorFlags, byte startPointId, int[] pointData);
    public delegate void PacketReadAIValuesReplyDelegate(byte errorFlags, byte startPointId, uint[] pointData); 
    public delegate void PacketReadAOCalibrationDelegate(byte errorFlags, byte pointId, uint gain, byte offset); 
    public delegate void PacketReadAOLoggingConfigReplyDelegate(byte errorFlags, byte pointId, uint intervalMS, uint eventTriggerA, uint eventTriggerB, uint eventTriggerC, byte eventFlags); 
    public delegate void PacketReadAONameReplyDelegate(byte errorFlags, byte pointId, string pointName, string scaleUnits);
    /// <summary>
    /// Output props match the input ones except that there is no averagingWindowLength.
    /// </summary>
    public delegate void PacketReadAOPropsReplyDelegate(byte errorFlags, byte pointId, byte pointFlags, uint scaleMin, uint scaleMax, PacketHandler.eAnalogMode outputMode); 
    public delegate void PacketReadAOSignPropsReplyDelegate(byte errorFlags, byte pointId, byte pointFlags, int scaleMinSign, int scaleMaxSign, PacketHandler.eAnalogMode outputMode); 
    public delegate void PacketReadAOSignValuesReplyDelegate(byte errorFlags, byte startPointId, int[] pointData);
    public delegate void PacketReadAOValuesReplyDelegate(byte errorFlags, byte startPointId, uint[] pointData); 
    public delegate void PacketReadDILoggingConfigReplyDelegate(byte errorFlags, byte pointId, uint intervalMS, byte eventFlags); 
    public delegate void PacketReadDINameReplyDelegate(byte errorFlags, byte pointId, string pointName);
    /// <summary>
    /// debounceMS is a single byte, so it cannot exceed 255.
    /// </summary>
    public delegate void PacketReadDIPropsReplyDelegate(byte errorFlags, byte pointId, byte pointFlags, byte debounceMS); 
    /// <summary>
    /// Digital values come as bool arrays rather than numbers.
    /// </summary>
    public delegate void PacketReadDIValuesReplyDelegate(byte errorFlags, byte startPointId, bool[] pointData); 
    public delegate void PacketReadDOLoggingConfigReplyDelegate(byte errorFlags, byte pointId, uint intervalMS, byte eventFlags); 
    public delegate void PacketReadDONameReplyDelegate(byte errorFlags, byte pointId, string pointName); 
    /// <summary>
    /// Pulse on and off times are uint, while repeatCount is a byte.
    /// </summary>
    public delegate void PacketReadDOPropsReplyDelegate(byte errorFlags, byte pointId, byte pointFlags, uint pulseOnMS, uint pulseOffMS, byte repeatCount);
    public delegate void PacketReadDOValuesReplyDelegate(byte errorFlags, byte startPointId, bool[] pointData); 
    /// <summary>
    /// ByPeriod and Continue share one signature, so a single method can be bound to both delegate
    /// types.
    /// </summary>
    public delegate void PacketReadDataLoggingByPeriodDelegate(byte flags, uint remainingRecords, byte[] recordData);
    public delegate void PacketReadDataLoggingContinueDelegate(byte flags, uint remainingRecords, byte[] recordData); 
    /// <summary>
    /// The log comes as raw bytes alongside a lastSegmentNumber byte.
    /// </summary>
    public delegate void PacketReadErrorLogReplyDelegate(byte errorFlags, byte lastSegmentNumber, byte[] logData); 
    /// <summary>
    /// totalDI, totalDO, totalAI, totalAO and totalExpMods are bytes, while totalDV and totalAV are
    /// ushort.
    /// </summary>
    public delegate void PacketReadIOConfigReplyDelegate(byte totalDI, byte totalDO, byte totalAI, byte totalAO, ushort totalDV, ushort totalAV, byte totalExpMods); 
    public delegate void PacketReadPCLoggingConfigReplyDelegate(byte errorFlags, byte pointId, uint intervalMS, uint eventTrigger, byte eventFlags); 
    /// <summary>
    /// Unlike the AI and DI reads this gives both startPointId and endPointId alongside the counts.
    /// </summary>
    public delegate void PacketReadPulseCountersReplyDelegate(byte errorFlags, byte startPointId, byte endPointId, uint[] pulseCounts);
    /// <summary>
    /// Carries only a message string, with no error code.
    /// </summary>
    public delegate void PacketReplyFailureDelegate(string errorMessage); 
    public delegate void PacketSetRTCCalibrationReplyDelegate();
    public delegate void PacketSetRTCReplyDelegate();
    public delegate void PacketSetRTUNameReplyDelegate(); 
    public delegate void PacketSetRuntimeHoursReplyDelegate(); 
    /// <summary>
    /// The Hope config arrives as byte fields plus one bool, UseRepeater.
    /// </summary>
    public delegate void PacketUserPeripheralReadHopeConfigDelegate(byte errorFlags, byte Power, bool UseRepeater, byte Sequence, byte RSSITrigger, byte SiteNum, byte RadioNum); 
    /// <summary>
    /// Returns baud rates as a uint array with no errorFlags.
    /// </summary>
    public delegate void PacketUserPeripheralReadReplyDelegate(uint[] baudRates); 
    public delegate void PacketUserPeripheralWriteHopeConfigDelegate(byte errorFlags); 
    public delegate void PacketUserPeripheralWriteReplyDelegate(byte errorFlags);
    /// <summary>
    /// Diagnostics arrive as one string.
    /// </summary>
    public delegate void PacketWorkshopGetDiagsDelegate(string diagLog); 
    public delegate void PacketWriteAICalibrationDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteAILoggingConfigReplyDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketWriteAINameDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketWriteAIPropsReplyDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteAOCalibrationDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteAOLoggingConfigReplyDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketWriteAONameDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketWriteAOPropsReplyDelegate(byte errorFlags, byte pointId);
    /// <summary>
    /// Value writes echo both startPointId and endPointId, as does the pulse-counter write reply.
    /// </summary>
    public delegate void PacketWriteAOValuesReplyDelegate(byte errorFlags, byte startPointId, byte endPointId);
    public delegate void PacketWriteDILoggingConfigReplyDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteDINameDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteDIPropsReplyDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteDOLoggingConfigReplyDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketWriteDONameDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteDOPropsReplyDelegate(byte errorFlags, byte pointId);
    public delegate void PacketWriteDOValuesReplyDelegate(byte errorFlags, byte startPointId, byte endPointId);
    public delegate void PacketWriteIOConfigReplyDelegate(byte errorFlags); 
    public delegate void PacketWritePCLoggingConfigReplyDelegate(byte errorFlags, byte pointId); 
    public delegate void PacketWritePulseCountersReplyDelegate(byte errorFlags, byte startPointId, byte endPointId);
    /// <summary>
    /// Takes no parameters; a handler is told only that the event occurred.
    /// </summary>
    public delegate void USBDisconnectedDelegate();
}
