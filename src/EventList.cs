/*
 * Defines three alarm configurations, analog, pulse-counter and periodic, each persisted as one
 * comma-separated INI value under a given prefix. The analog and pulse-counter alarms also own
 * four Escalation steps. These are saved after the alarm's own line under prefix_0 to prefix_3, so
 * one such alarm spans five keys. Loading follows the same pattern throughout: read with a default
 * string, and replace it with the default when the field count differs. Each field is then
 * TryParsed, which leaves 0 for any field that does not parse.
 */
using System;

namespace PelnoNor
{
    public class AnalogAlarm
    {
        /// <summary>
        /// Six fields in the order controlFlags, triggerType, trigger1, trigger2, ackAction,
        /// ackPointId.
        /// </summary>
        private const string DefValues = "0,0,0,0,0,0";

        public byte controlFlags;
        public byte triggerType;
        /// <summary>
        /// Signed 16-bit values; negatives are saved with a minus sign and parse back the same.
        /// </summary>
        public Int16 trigger1;
        public Int16 trigger2;
        public Escalation[] escInfo;
        public byte ackAction;
        public byte ackPointId;

        public AnalogAlarm()
        {
            controlFlags = 0;
            triggerType = 0;
            trigger1 = 0;
            trigger2 = 0;
            ackAction = 0;
            ackPointId = 0;
            escInfo = new Escalation[4];
            // Every slot is filled so save and load can index 0 to 3 without null checks.
            for (int i = 0; i < 4; i++) escInfo[i] = new Escalation();
        }

        public void SaveToDisk(INI.IniFile saveFile, string category, string prefix)
        {
            string saveValue = string.Format("{0},{1},{2},{3},{4},{5}", controlFlags, triggerType, trigger1, trigger2, ackAction, ackPointId);
            saveFile.IniWriteValue(category, prefix, saveValue);
            for (int i = 0; i < 4; i++)
                escInfo[i].SaveToDisk(saveFile, category, string.Format("{0}_{1}", prefix, i));
        }

        public void LoadFromDisk(INI.IniFile loadFile, string category, string prefix)
        {
            string str = loadFile.IniReadValue(category, prefix, DefValues);

            string[] values = str.Split(',');
            // A wrong field count resets only this alarm's own fields. The escalations below are
            // still read from their own keys.
            if (values.GetLength(0) != 6) values = DefValues.Split(',');
            byte.TryParse(values[0], out controlFlags);
            byte.TryParse(values[1], out triggerType);
            // Text outside -32768 to 32767 fails to parse and becomes 0.
            Int16.TryParse(values[2], out trigger1);
            Int16.TryParse(values[3], out trigger2);
            byte.TryParse(values[4], out ackAction);
            byte.TryParse(values[5], out ackPointId);

            for (int i = 0; i < 4; i++)
                escInfo[i].LoadFromDisk(loadFile, category, string.Format("{0}_{1}", prefix, i));
        }
    }

    // ---------------------------------------------------------------
    public class PulseCounterAlarm
    {
        private const string DefValues = "0,0,0,0";

        public byte controlFlags;
        /// <summary>
        /// Full unsigned 32-bit range, saved in decimal.
        /// </summary>
        public UInt32 triggerValue;
        public Escalation[] escInfo;
        public byte ackAction;
        public byte ackPointId;

        public PulseCounterAlarm()
        {
            controlFlags = 0;
            triggerValue = 0;
            ackAction = 0;
            ackPointId = 0;
            escInfo = new Escalation[4];
            for (int i = 0; i < 4; i++) escInfo[i] = new Escalation();
        }

        public void SaveToDisk(INI.IniFile saveFile, string category, string prefix)
        {
            string saveValue = string.Format("{0},{1},{2},{3}", controlFlags, triggerValue, ackAction, ackPointId);
            saveFile.IniWriteValue(category, prefix, saveValue);
            for (int i = 0; i < 4; i++)
                escInfo[i].SaveToDisk(saveFile, category, string.Format("{0}_{1}", prefix, i));
        }

        public void LoadFromDisk(INI.IniFile loadFile, string category, string prefix)
        {
            string str = loadFile.IniReadValue(category, prefix, DefValues);

            string[] values = str.Split(',');
            // Four fields: controlFlags, triggerValue, ackAction, ackPointId.
            if (values.GetLength(0) != 4) values = DefValues.Split(',');
            byte.TryParse(values[0], out controlFlags);
            UInt32.TryParse(values[1], out triggerValue);
            byte.TryParse(values[2], out ackAction);
            byte.TryParse(values[3], out ackPointId);

            for (int i = 0; i < 4; i++)
                escInfo[i].LoadFromDisk(loadFile, category, string.Format("{0}_{1}", prefix, i));
        }
    }

    // ---------------------------------------------------------------
    public class PeriodicAlarm
    {
        /// <summary>
        /// Default user 255 matches the constructor. This kind keeps no escalation steps, so it
        /// uses a single key.
        /// </summary>
        private const string DefValues = "0,255,0,0,0";

        public byte controlFlags;
        public byte userId;
        public byte frequency;
        public byte trigger1;
        public byte trigger2;

        public PeriodicAlarm()
        {
            controlFlags = 0;
            userId = 255;
            frequency = 0;
            trigger1 = 0;
            trigger2 = 0;
        }

        public void SaveToDisk(INI.IniFile saveFile, string category, string prefix)
        {
            string saveValue = string.Format("{0},{1},{2},{3},{4}", controlFlags, userId, frequency, trigger1, trigger2);
            saveFile.IniWriteValue(category, prefix, saveValue);
        }

        public void LoadFromDisk(INI.IniFile loadFile, string category, string prefix)
        {
            string str = loadFile.IniReadValue(category, prefix, DefValues);

            string[] values = str.Split(',');
            if (values.GetLength(0) != 5) values = DefValues.Split(',');
            byte.TryParse(values[0], out controlFlags);
            // Stored as parsed, without the range check that Escalation.userId applies.
            byte.TryParse(values[1], out userId);
            byte.TryParse(values[2], out frequency);
            byte.TryParse(values[3], out trigger1);
            byte.TryParse(values[4], out trigger2);
        }
    }
}
