/*
 * Holds one escalation step and persists it as a four-field comma-separated INI value. A step is a
 * delay in seconds, a user index, an RTU action code and an output index. The property setters
 * coerce out-of-range input to a default. LoadFromDisk and direct writes to the public underscore
 * fields bypass these setters.
 */
using System;

namespace PelnoNor
{
    public class Escalation
    {
        /// <summary>
        /// Same values the constructor sets, in the field order that SaveToDisk writes.
        /// </summary>
        private const string DefValues = "65535,255,0,0";

        public ushort _timeDelayS;
        public byte _userId;
        public byte _RTUAction;
        public byte _RTUDigitalOutputId;

        public Escalation()
        {
            _timeDelayS = 65535;  /* 0 - 65535 are valid range 65535 = Off */
            _userId = 255;  /* 0 - 9 are valid users. 255 = No email */
            _RTUAction = 0; /* 0 = None, 1 = Set, 2 = Clear, 3 = Toggle, 4 = Pulse */
            _RTUDigitalOutputId = 0; /* One to Eight (0 - 7) are valid values. */
        }

        public ushort timeDelayS
        {
            get { return _timeDelayS; }
            set { _timeDelayS = value; }        // Anything in range is OK. 
        }

        public byte userId
        {
            get { return _userId; }
            set
            {
                _userId = value;
                // Example: 12 becomes 255, while 9 and 255 are kept.
                if (_userId >= 10 && _userId != 255) _userId = 255;
            }
        }

        public byte RTUAction
        {
            get { return _RTUAction; }
            set {
                    _RTUAction = value;
                    // Codes above 4 reset to 0 rather than being clamped to 4.
                    if (_RTUAction > 4) _RTUAction = 0;
                }
        }

        public byte RTUDigitalOutputId
        {
            get { return _RTUDigitalOutputId; }
            set
            {
                _RTUDigitalOutputId = value;
                // Example: 8 becomes 0, not 7.
                if (_RTUDigitalOutputId > 7) _RTUDigitalOutputId = 0;
            }
        }

        public void SaveToDisk(INI.IniFile saveFile, string category, string prefix)
        {
            string saveValue = string.Format("{0},{1},{2},{3}", _timeDelayS, _userId, _RTUAction, _RTUDigitalOutputId);
            saveFile.IniWriteValue(category, prefix, saveValue);
        }

        public void LoadFromDisk(INI.IniFile loadFile, string category, string prefix)
        {
            string str = loadFile.IniReadValue(category, prefix, DefValues);

            string[] values = str.Split(',');
            // Any field count other than four uses the defaults. A field that fails to parse
            // becomes 0, so a bad user entry loads as user 0 and a bad delay as 0.
            if (values.GetLength(0) != 4) values = DefValues.Split(',');
            ushort.TryParse(values[0], out _timeDelayS);
            byte.TryParse(values[1], out _userId);
            byte.TryParse(values[2], out _RTUAction);
            byte.TryParse(values[3], out _RTUDigitalOutputId);
        }
    }
}
