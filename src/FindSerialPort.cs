/*
 * Searches for a device that answers among present ports whose friendly name begins with "usb
 * serial port". GetFTDIPorts asks SetupAPI for present devices in the ports class and cuts the COM
 * name out of each matching friendly name. Search opens the first port that will open and sends a
 * hello packet. A hello reply ends the search with that port's name; a reply failure closes the
 * port and moves on, so the search is driven by PacketHandler callbacks. When the list runs out,
 * the completion event carries an empty string. Every completion is posted through the
 * synchronization context captured at construction.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using System.Text;

namespace PelnoNor
{
    public delegate void FindSerialPortCompleteDelegate(string port);

    public class FindSerialPort
    {
        #region WinDDK defs

        // PnP "class" GUIDs for ports
        //          {0x86E0D1E0, 0x8089, 0x11D0, {0x9C, 0xE4, 0x08, 0x00, 0x3E, 0x30, 0x1F, 0x73}}
        static readonly Guid GUID_DEVCLASS_PORTS = new Guid(0x86E0D1E0, 0x8089, 0x11D0, 0x9C, 0xE4, 0x08, 0x00, 0x3E, 0x30, 0x1F, 0x73);

        // SetupDiGetClassDevs flags
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        // Registry property flags
        const uint SPDRP_FRIENDLYNAME = 12;

        /// <summary>
        /// Sequential layout keeps the field order the native API expects. cbSize must be set to
        /// the marshalled size before the struct is passed in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public uint cbSize;          	// structure size
            public Guid ClassGuid;          // Device class guid
            public uint DevInst;            // Device's DevInst handle
            public IntPtr Reserved;
        }


        /// <summary>
        /// The ANSI entry point. Enumerator is passed as 0, that is, a null enumerator.
        /// </summary>
        [DllImport("setupapi.dll")]
        static extern IntPtr SetupDiGetClassDevsA(ref Guid ClassGuid,
                                                    uint Enumerator,
                                                    IntPtr hwndParent,
                                                    uint Flags);
        [DllImport("setupapi.dll")]
        static extern Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet,
                                                    uint MemberIndex,
                                                    ref SP_DEVINFO_DATA DeviceInfoData);
        /// <summary>
        /// CharSet.Auto selects the Unicode entry point on Windows NT-based systems, which is why
        /// the buffer is decoded as UTF-16 below.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern Boolean SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet,
                                                    ref SP_DEVINFO_DATA DeviceInfoData,
                                                    uint Property,
                                                    out uint PropertyRegDataType,
                                                    byte[] PropertyBuffer,
                                                    uint PropertyBufferSize,
                                                    out uint RequiredSize);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern Boolean SetupDiDestroyDeviceInfoList(IntPtr hDevInfo);

        #endregion

        const string PORTNAME = "usb serial port";
        public event FindSerialPortCompleteDelegate FindSerialPortComplete;

        /// <summary>
        /// mPortsIdx is the port being tried now; mLastAttempted is the last index handed to
        /// OpenSerialPort.
        /// </summary>
        private int mPortsIdx = 0;
        private int mLastAttempted = 0;
        private PacketHandler mpktHandler = null;
        private string[] mPorts;
        /// <summary>
        /// Created on the constructing thread; RaiseEvent posts every completion through it.
        /// </summary>
        private AsyncOperation mAsyncOperation = null;

        public FindSerialPort()
        {
            mAsyncOperation = AsyncOperationManager.CreateOperation(null);
            mpktHandler = new PacketHandler();
            // Handlers are wired once here, and every Search reuses this PacketHandler.
            mpktHandler.PacketHelloReply += new PacketHelloReplyDelegate(mpktHandler_PacketHelloReply);
            mpktHandler.PacketReplyFailure += new PacketReplyFailureDelegate(mpktHandler_PacketReplyFailure);
        }

        public bool Search()
        {
            // Closes any port left open by an earlier search before restarting from index 0.
            if (mpktHandler.IsSerialPortOpen()) mpktHandler.CloseSerialPort();
            mPorts = GetFTDIPorts();
            mPortsIdx = 0;
            mLastAttempted = 0;

            // GetFTDIPorts returns null when nothing matches; in that case false is returned and
            // no completion event is raised.
            if ((mPorts == null) || mPorts[0] == string.Empty) return false;
            OpenNextPort();
            return true;
        }

        public string GetLastAttemptedPort()
        {
            if (mPorts == null) return string.Empty;
            // After a search that found nothing, this is the last port that opened or was tried.
            return mPorts[mLastAttempted];
        }

        private void OpenNextPort()
        {
            while (true)
            {
                // Past the end of the list: an empty port name signals that nothing answered.
                if (mPortsIdx > mPorts.GetUpperBound(0))
                {
                    RaiseEvent(FindSerialPortComplete, new object[] { "" });
                    return;
                }
                mLastAttempted = mPortsIdx;

                // Ports that fail to open are skipped inside this loop. Only a successful open
                // waits for a reply callback.
                if (!mpktHandler.OpenSerialPort(mPorts[mPortsIdx]))
                    mPortsIdx++;
                else
                {
                    mpktHandler.SendHello();
                    // Leaves mPortsIdx on the open port so the reply handlers know which one
                    // answered.
                    break;
                }
            }
        }

        private void mpktHandler_PacketReplyFailure(string errorMessage)
        {
            // The failed port is closed before OpenNextPort opens the next one.
            mpktHandler.CloseSerialPort();
            mPortsIdx++;
            OpenNextPort();
        }

        private void mpktHandler_PacketHelloReply()
        {
            mpktHandler.CloseSerialPort();
            // The port is closed before reporting, so subscribers get only its name, not an open
            // connection.
            RaiseEvent(FindSerialPortComplete, new object[] { mPorts[mPortsIdx] });
        }

        protected void RaiseEvent(Delegate eventDelegate, object[] args)
        {
            // The event's subscriber list is the one passed in when RaiseEvent was called. When it
            // has no subscribers, the callback does nothing.
            SendOrPostCallback cb = delegate(object argobj)
            {
                if (eventDelegate != null)
                {
                    eventDelegate.DynamicInvoke(argobj as object[]);
                }
            };
            // Queues the callback on the captured context instead of calling it on the current
            // thread.
            mAsyncOperation.Post(cb, args);
        }

        public static string[] GetFTDIPorts()
        {
            string retVal = string.Empty;
            Guid guid = FindSerialPort.GUID_DEVCLASS_PORTS;
            uint i = 0;
            uint propertyRegDataType = 0;
            // A fixed 300-byte buffer holds up to 150 UTF-16 characters of a friendly name.
            uint buffSize = 300;
            byte[] buff = new byte[buffSize];

            //We will try to get device info set for all COM devices

            uint uiRequiredSize = 0;
            SP_DEVINFO_DATA SpDevinfoData = new SP_DEVINFO_DATA();	//device info structure

            SpDevinfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            // Get device interface class list
            IntPtr devs = SetupDiGetClassDevsA(ref guid, 0, IntPtr.Zero, FindSerialPort.DIGCF_PRESENT | FindSerialPort.DIGCF_DEVICEINTERFACE);
            // i++ moves to the next device index; the loop ends when enumeration returns false
            // past the last device.
            while (FindSerialPort.SetupDiEnumDeviceInfo(devs, i++, ref SpDevinfoData))
            {
                if (FindSerialPort.SetupDiGetDeviceRegistryProperty(devs, ref SpDevinfoData,
                                                SPDRP_FRIENDLYNAME,
                                                out propertyRegDataType,
                                                buff, //RegDataBuff
                                                buffSize,
                                                out uiRequiredSize))
                {
                    // Decodes the whole buffer, including padding after the name. The checks below
                    // look only at the prefix and at the text up to ')'.
                    string foundName = UnicodeEncoding.Unicode.GetString(buff);
                    // Case-insensitive prefix match against the lowercase PORTNAME.
                    if (foundName.Substring(0, PORTNAME.Length).ToLower() == PORTNAME)
                    {
                        // Puts a comma before every name except the first.
                        retVal += (retVal == string.Empty) ? string.Empty : ",";
                        // Keeps the text from "COM" up to the first ')': "USB Serial Port (COM5)"
                        // yields "COM5".
                        retVal += foundName.Substring(foundName.IndexOf("COM"), foundName.IndexOf(')') - foundName.IndexOf("COM"));
                    }
                }
            }
            SetupDiDestroyDeviceInfoList(devs);

            // "COM5,COM7" becomes { "COM5", "COM7" }; null means no port matched.
            if (retVal.Length > 0) return retVal.Split(',');
            return null;
        }
    }
}
