/*
 * Splits a packed escalation-status byte into a step number and state flags, and holds an
 * escalation time in seconds. The packed byte is write-only; its parts are read back through
 * separate getters.
 */
namespace PelnoNor
{
    public class EscalationState
    {
        private byte _escalationNo;
        private byte _stateFlags;
        private ushort _escalationTimeS;

        public EscalationState()
        {
            _stateFlags = 0;
            _escalationTimeS = 0;
            _escalationNo = 0;
        }

        public byte escalationNo
        {
            get { return _escalationNo; }
        }

        public byte stateFlags
        {
            get { return _stateFlags; }
        }

        public ushort escalationTimeS
        {
            get { return _escalationTimeS; }
            set { _escalationTimeS = value; }
        }

        public byte escalationState
        {
            set
            {
                // The low six bits are flags and the top two bits the step number, so escalationNo
                // ranges 0 to 3. Example: 0x91 gives flags 0x11 and step 2.
                _stateFlags = (byte)(value & 0x3F);
                _escalationNo = (byte)(value >> 6);
            }
        }

        public bool IsDisabled
        {
            // Disabled when bit 0 is clear, so a new instance, whose flags start at 0, reports
            // disabled.
            get { return (!((_stateFlags & 0x01) == 0x01)); }
        }

        public bool IsActive
        {
            get { return ((_stateFlags & 0x10) == 0x10); }
        }
    }
}
