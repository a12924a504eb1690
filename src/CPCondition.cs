/*
 * Packs one control-program condition into a five-byte buffer and persists it as one
 * comma-separated INI value. Byte 0 holds the condition type in its high nibble and either a point
 * number or a time code in its low nibble. Bytes 1 to 4 are read differently by each trigger
 * property: one DI byte, two big-endian 16-bit analog values, or one big-endian 32-bit pulse
 * count. Because these properties share storage, writing one trigger overwrites the others. Unused
 * is stored as the whole byte 0xFF rather than as a nibble.
 */
using System;

namespace PelnoNor
{
    public class CPCondition
    {
        public enum CONDITIONTYPE
        { 
            DI = 0,
            AI_Below = 1,
            AI_Above = 2,
            AI_Between = 3,
            AI_Outside = 4,
            PC_Below = 5,
            PC_Above = 6,
            At_Time = 7,
            AI_BelowPct = 8,
            AI_AbovePct = 9,
            AI_BetweenPct = 10,
            AI_OutsidePct = 11,
            Unused = 0xFF
        };

        public enum CONDITIONTIME 
        { 
            OnHour = 0, 
            FivePast = 1, 
            QuarterPast = 2, 
            HalfPast = 3, 
            QuarterTo = 4, 
            FiveTo = 5, 
            Midnight = 6, 
            Specified = 7 
        };

        const string DefValues = "255,0,0,0,0";

        /// <summary>
        /// Five bytes, one per field in DefValues and SaveToDisk; RawArray hands out this same
        /// array.
        /// </summary>
        private byte[] _data = new byte[5];

        public CPCondition()
        {
            _data[0] = 255; // None
            for (int ii = 1; ii < _data.GetLength(0); ii++) _data[ii] = 0;
        }

        public CONDITIONTYPE Condition
        {
            get
            {
                if (_data[0] == 0xFF) return CONDITIONTYPE.Unused;
                // Example: 0x35 gives type 3 (AI_Between) with point 5. 0xFF is checked first
                // because shifting it would give 15, which is not a defined member.
                return (CONDITIONTYPE)(_data[0] >> 4);
            }
            // Setting the type clears the low nibble, so set Condition before PointNumber or
            // AtTime; Unused stores 0xFF.
            set { _data[0] = (value == CONDITIONTYPE.Unused) ? (byte)0xFF : (byte)(((byte)value) << 4); }
        }

        public byte PointNumber
        {
            get { return (byte)(_data[0] & 0xF); }
            // ORs into the low nibble without clearing it, so a second write combines bits with
            // the first. Values above 15 keep only their low four bits. Example: 0x30 followed by
            // PointNumber = 5 gives 0x35.
            set { _data[0] |= (byte)(value & 0xF); }
        }

        /// <summary>
        /// Reads the same low nibble as PointNumber, so only one of the two is meaningful for a
        /// given condition.
        /// </summary>
        public CONDITIONTIME AtTime
        {
            get { return (CONDITIONTIME)(_data[0] & 0xF); }
            set { _data[0] |= (byte)(((byte)value) & 0xF); }
        }

        public byte DITrigger
        {
            get { return _data[4]; }
            set
            {
                // Clears bytes 1 to 3 so a DI condition carries nothing left over from earlier
                // analog or pulse-count triggers.
                _data[1] = 0;
                _data[2] = 0;
                _data[3] = 0;
                _data[4] = value;
            }
        }
        
        public UInt16 AITrigger1
        {
            // Big-endian: bytes 0x01, 0x2C give 300.
            get { return (UInt16)(_data[1] * 256 + _data[2]); }
            set
            {
                _data[1] = (byte)(value >> 8);
                _data[2] = (byte)(value & 0xFF);
            }
        }

        public UInt16 AITrigger2
        {
            get { return (UInt16)(_data[3] * 256 + _data[4]); }
            set
            {
                _data[3] = (byte)(value >> 8);
                _data[4] = (byte)(value & 0xFF);
            }
        }

        public UInt32 PCTrigger
        {
            // Big-endian over bytes 1 to 4: 0x00, 0x01, 0x86, 0xA0 gives 100000.
            get { return (UInt32)((_data[1] * (256 * 256 * 256)) + (_data[2] * (256 * 256)) + (_data[3] * 256) + (_data[4])); }
            set
            {
                _data[1] = (byte)(value >> 24);
                _data[2] = (byte)(value >> 16);
                _data[3] = (byte)(value >> 8);
                _data[4] = (byte)(value & 0xFF);
            }
        }

        public byte[] RawArray
        {
            // Returns the live array, so a caller writing into it changes this condition directly.
            get { return _data; }
            set {
                // Copies exactly five bytes. A shorter source array throws, and any bytes beyond
                // five are ignored.
                Buffer.BlockCopy(value, 0, _data, 0, _data.GetLength(0));
            }
        }

        public void SaveToDisk(INI.IniFile saveFile, string category, string prefix)
        {
            // Writes all five bytes in decimal, for example "53,0,0,1,44".
            string saveValue = string.Format("{0},{1},{2},{3},{4}", _data[0], _data[1], _data[2], _data[3], _data[4]);
            saveFile.IniWriteValue(category, prefix, saveValue);
        }

        public void LoadFromDisk(INI.IniFile loadFile, string category, string prefix)
        {
            string str = loadFile.IniReadValue(category, prefix, DefValues);

            string[] values = str.Split(',');
            // Any field count other than five falls back to the default, which is the Unused
            // state.
            if (values.GetLength(0) != 5) values = DefValues.Split(',');
            // TryParse writes 0 on failure, so an unparsable field becomes 0 rather than keeping
            // its earlier value.
            byte.TryParse(values[0], out _data[0]);
            byte.TryParse(values[1], out _data[1]);
            byte.TryParse(values[2], out _data[2]);
            byte.TryParse(values[3], out _data[3]);
            byte.TryParse(values[4], out _data[4]);
        }
    }
}
