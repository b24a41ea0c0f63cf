using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

using NLog;


namespace MilaLia.Neutro.Agent.Node
{
    class WinSessionsInfo
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        #region Members

        static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        static int WTS_SESSION_INFO_SIZE = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

        #endregion

        #region enums

        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        private enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        #endregion

        #region structs

        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        #endregion

        #region WINAPI

        [DllImport("wtsapi32.dll")]
        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            Int32 sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out UInt32 pBytesReturned);

        #endregion

        private static string QuerySessionInfoAsString(Int32 sessionId, WTS_INFO_CLASS wtsInfoClass)
        {
            IntPtr buffer = IntPtr.Zero;
            UInt32 count = 0;

            string res = null;

            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, wtsInfoClass, out buffer, out count))
            {
                try
                {
                    res = Marshal.PtrToStringAnsi(buffer);
                }
                finally
                {
                    WTSFreeMemory(buffer);
                }
            }
            else
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return res;
        }

        private static string GetLastWin32Error()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        public static List<WinSession> GetSessions()
        {
            List<WinSession> windowsSessions = new List<WinSession>();

            IntPtr bufferPtr = IntPtr.Zero;

            try
            {
                Int32 dataSize = 0;

                if (WTSEnumerateSessions(
                        WTS_CURRENT_SERVER_HANDLE,
                        0,
                        1,
                        ref bufferPtr,
                        ref dataSize))
                {
                    Int64 offset = bufferPtr.ToInt64();

                    for (int i = 0; i < dataSize; i++)
                    {

                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(
                            new IntPtr(offset),
                            typeof(WTS_SESSION_INFO));

                        WinSession windowsSession = null;

                        try
                        {
                            String users = QuerySessionInfoAsString(si.SessionID, WTS_INFO_CLASS.WTSUserName);

                            if (!String.IsNullOrEmpty(users))
                            {
                                String domain = QuerySessionInfoAsString(si.SessionID, WTS_INFO_CLASS.WTSDomainName);

                                String user_identity = domain.Trim() + @"\" + users.Trim();
                                windowsSession = new WinSession(si.SessionID, si.pWinStationName, (WinSession.ConnectionStatus)si.State, user_identity);

                            }
                        }
#pragma warning disable 168
                        catch (Win32Exception e)
                        {
                            logger.Error("Error getting info about session ({0}), name ({1}). Win32 Error on WTSQuerySessionInformation(): {2}",
                            si.SessionID, si.pWinStationName, e.Message);
                            windowsSession = new WinSession(si.SessionID, si.pWinStationName, (WinSession.ConnectionStatus)si.State, "Error");
                        }
                        catch (Exception e)
                        {
                            logger.ErrorException(String.Format("Error getting info about session ({0}), name ({1}).", si.SessionID, si.pWinStationName), e);
                        }
#pragma warning restore 168
                        if (windowsSession != null)
                            windowsSessions.Add(windowsSession);

                        offset += WTS_SESSION_INFO_SIZE;
                    }
                }
                else
                {
                    logger.Warn("Windows session information cannot be retrieved. Win32 Error on WTSEnumerateSessions(): {0}", GetLastWin32Error());
                }
            }
            catch (Exception e)
            {
                logger.ErrorException("Cannot retrieve Windows sessions information", e);
            }
            finally
            {
                if (bufferPtr != IntPtr.Zero) WTSFreeMemory(bufferPtr);
            }

            return windowsSessions;
        }

    }

    class WinSession
    {
        public enum ConnectionStatus
        {
            Active,
            Connected,
            ConnectQuery,
            Shadowing,
            Disconnected,
            Idle,
            Listening,
            Reset,
            Down,
            Initializing
        }

        private const char SEPARATOR = ':';

        private readonly string                           toString;

        internal WinSession(int id, string name, ConnectionStatus status, string owner)
        {
            Id = id;

            Name = name != null ? name.Trim() : "";
            Status = status;
            Owner = owner != null ? owner.Trim() : "";

            toString = Id.ToString() + SEPARATOR + Name + SEPARATOR + Status + SEPARATOR + Owner;
        }

        internal int Id { get; private set; }
        internal String Name { get; private set; }
        internal ConnectionStatus Status { get; private set; }
        internal String Owner { get; private set; }

        public override string ToString()
        {
            return toString;
        }
    }    
}
