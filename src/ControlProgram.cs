/*
 * Groups eight conditions, two first-level gates, one second-level gate and four escalation steps
 * into one control program. The whole set is saved to or loaded from an INI file under a single
 * category. Each child writes its own keys, built from the program prefix plus a role and an
 * index, so saving and loading must use the same prefix to round-trip. Level1Gate keeps its gate
 * type as the enum name and its bitmap as a separate decimal key.
 */
using System;

namespace PelnoNor
{
    public class Level1Gate
    {
        public enum GATEVALUE
        {
            OR = 0,
            AND = 1, 
            UNUSED = 0xFF
        }

        /// <summary>
        /// A new gate starts as UNUSED with an empty bitmap.
        /// </summary>
        public GATEVALUE GateType = GATEVALUE.UNUSED;
        public Byte GateBitmap = 0;

        public void SaveToDisk(INI.IniFile saveFile, string category, string prefix)
        {
            // Saved as the enum name, for example "AND", not as its number.
            saveFile.IniWriteValue(category, string.Format("{0}_Type", prefix), GateType.ToString());
            saveFile.IniWriteValue(category, string.Format("{0}_Bitmap", prefix), GateBitmap.ToString());
        }

        public void LoadFromDisk(INI.IniFile loadFile, string category, string prefix)
        {
            // UNUSED is passed as the value to use when the key is absent.
            GateType = loadFile.IniReadEnum<GATEVALUE>(category, string.Format("{0}_Type", prefix), GATEVALUE.UNUSED);
            string str = loadFile.IniReadValue(category, string.Format("{0}_Bitmap", prefix), "0");
            // A bitmap that fails to parse becomes 0.
            Byte.TryParse(str, out GateBitmap);
        }

    }

    // ---------------------------------------------------------------
    public class ControlProgram
    {
        public byte flags;
        /// <summary>
        /// The array sizes fixed here set how many keys SaveToDisk and LoadFromDisk walk.
        /// </summary>
        public CPCondition[] Conditions = new CPCondition[8];
        public Level1Gate[] Level1Gates = new Level1Gate[2];
        public Level1Gate.GATEVALUE Level2Gate = Level1Gate.GATEVALUE.UNUSED;
        public Escalation[] EscInfo = new Escalation[4];

        public ControlProgram()
        {
            flags = 0;
            // Fills every slot so the save and load loops never meet a null element.
            for (int ii = 0; ii < Conditions.GetLength(0); ii++) Conditions[ii] = new CPCondition();
            for (int ii = 0; ii < Level1Gates.GetLength(0); ii++) Level1Gates[ii] = new Level1Gate();
            for (int ii = 0; ii < EscInfo.GetLength(0); ii++) EscInfo[ii] = new Escalation();
        }


        public void SaveToDisk(INI.IniFile saveFile, string category, string prefix)
        {
            // With prefix "CP1" the keys are "CP1_flags", "CP1_Cond_0" to "CP1_Cond_7",
            // "CP1_L1Gates_0_Type" and "_Bitmap", "CP1_L2Gate" and "CP1_EscInfo_0" to
            // "CP1_EscInfo_3".
            saveFile.IniWriteValue(category, string.Format("{0}_flags", prefix), flags.ToString());
            for (int ii = 0; ii < Conditions.GetLength(0); ii++)
                Conditions[ii].SaveToDisk(saveFile, category, string.Format("{0}_Cond_{1}", prefix, ii));

            for (int ii = 0; ii < Level1Gates.GetLength(0); ii++)
                Level1Gates[ii].SaveToDisk(saveFile, category, string.Format("{0}_L1Gates_{1}", prefix, ii));
            saveFile.IniWriteValue(category, string.Format("{0}_L2Gate", prefix), Level2Gate.ToString());

            for (int ii = 0; ii < EscInfo.GetLength(0); ii++)
                EscInfo[ii].SaveToDisk(saveFile, category, string.Format("{0}_EscInfo_{1}", prefix, ii));
        }

        public void LoadFromDisk(INI.IniFile loadFile, string category, string prefix)
        {
            // A missing flags key defaults to "0".
            string str = loadFile.IniReadValue(category, string.Format("{0}_flags", prefix), "0");
            byte.TryParse(str, out flags);

            for (int ii = 0; ii < Conditions.GetLength(0); ii++)
                Conditions[ii].LoadFromDisk(loadFile, category, string.Format("{0}_Cond_{1}", prefix, ii));

            for (int ii = 0; ii < Level1Gates.GetLength(0); ii++)
                Level1Gates[ii].LoadFromDisk(loadFile, category, string.Format("{0}_L1Gates_{1}", prefix, ii));
            // The second-level gate reuses the first-level enum and its UNUSED fallback.
            Level2Gate = loadFile.IniReadEnum<Level1Gate.GATEVALUE>(category, string.Format("{0}_L2Gate", prefix), Level1Gate.GATEVALUE.UNUSED);

            for (int ii = 0; ii < EscInfo.GetLength(0); ii++)
                EscInfo[ii].LoadFromDisk(loadFile, category, string.Format("{0}_EscInfo_{1}", prefix, ii));
        }
    }
}
