/*
 * Lists the sessions on the local machine and prints what Windows reports about each. Main
 * enumerates sessions through wtsapi32, then makes one WTSQuerySessionInformation call per item of
 * interest. It copies each returned buffer into a managed value and frees it straight away.
 * Finally it reads a WINSTATIONINFORMATIONW block through winsta.dll, so both sources are printed
 * side by side. Sessions without a user name are left out of the output, and the time for the
 * whole pass is printed at the end. The structs and enums below give the native memory layouts and
 * numeric codes these calls rely on.
 */
namespace MilaLia.Neutro.Agent.tests
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;

    class SessionsInfo
    {
    public const int WTS_CURRENT_SESSION = -1;
 
    /// <summary>
    /// Returns nonzero on success. pSessionInfo then points to iCount WTS_SESSION_INFO records laid
    /// end to end, in one buffer that must be released with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll")]
    private static extern int WTSEnumerateSessions(
            IntPtr pServer,
            [MarshalAs(UnmanagedType.U4)] int iReserved,
            [MarshalAs(UnmanagedType.U4)] int iVersion,
            ref IntPtr pSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref int iCount);
 
    /// <summary>
    /// No CharSet is given, so the ANSI entry point is bound and text buffers are read with
    /// PtrToStringAnsi. Each successful call returns a buffer that the caller frees with
    /// WTSFreeMemory.
    /// </summary>
    [DllImport("Wtsapi32.dll")]
    public static extern bool WTSQuerySessionInformation(
        IntPtr pServer,
        int iSessionID,
        WTS_INFO_CLASS oInfoClass,
        out IntPtr pBuffer,
        out uint iBytesReturned);
 
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);
 
        /// <summary>
        /// Returns nonzero on success and fills buffer in place. information is a
        /// WINSTATIONINFOCLASS value cast to int, and bufferLength must be the marshaled size of
        /// the struct passed.
        /// </summary>
        [DllImport( "winsta.dll", 
                    CharSet = CharSet.Auto, 
                    SetLastError = true ) ]
        public static extern int WinStationQueryInformation( 
            IntPtr hServer, 
            int sessionId, 
            int information, 
            ref WINSTATIONINFORMATIONW buffer, 
            int bufferLength, 
            ref int returnedLength );
 
        static void Main(string[] args)
        {
            // IntPtr.Zero as the server handle selects the local server in every call below.
            IntPtr pServer = IntPtr.Zero;
            IntPtr srvPtr = IntPtr.Zero;
            string s_User, s_Domain, s_MachineIP, s_WinstationName, s_StartProgram;
            long logonTime = 0, idleTime = 0;
            IntPtr sessionUserInfoPtr = IntPtr.Zero;

            Stopwatch stopwatch = Stopwatch.StartNew();  //  Timing test

            int iSessionCount = 0;
            // The reserved argument must be 0 and the version 1.
            int iRetCode = WTSEnumerateSessions(pServer,
                     0,
                    1,
                    ref sessionUserInfoPtr,
                    ref iSessionCount);

            // Records are read by stepping a raw address by the marshaled record size. If that
            // size is 24 bytes, the third record starts 48 bytes past sessionUserInfoPtr.
            int iDataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
            long lngSessionInfo = sessionUserInfoPtr.ToInt64();
            // When enumeration fails, nothing is printed, not even the timing.
            if (iRetCode != 0)
            {
                for (int i = 0; i < iSessionCount; i++)
                {
                    // Reset for each session, so a failed query prints empty text or 0 rather than
                    // the previous session's value.
                    s_User = s_Domain = s_MachineIP = s_WinstationName = s_StartProgram = string.Empty;
                    logonTime = idleTime = 0;
                    WTSINFO WTSInfo = new WTSINFO();
                    WTS_CLIENT_ADDRESS oClientAddress = new WTS_CLIENT_ADDRESS();
                    WTS_CLIENT_DISPLAY oClientDisplay = new WTS_CLIENT_DISPLAY();
                    WTS_SESSION_INFO oSessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(
                                            (System.IntPtr)lngSessionInfo,
                                             typeof(WTS_SESSION_INFO));

                    // Advanced before any query, so a failed query cannot leave the pointer on the
                    // same record.
                    lngSessionInfo += iDataSize;
                    uint byteCnt = 0;

                    if (WTSQuerySessionInformation(pServer,
                                oSessionInfo.iSessionID,
                                WTS_INFO_CLASS.WTSClientAddress,
                                out srvPtr, out byteCnt))
                    {
                        // Only bytes 2 to 5 of bAddress are used. Each is printed in decimal and
                        // joined with dots, so the text always has four numeric parts whatever
                        // iAddressFamily holds.
                        oClientAddress = (WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(
                         srvPtr, oClientAddress.GetType());
                        s_MachineIP = oClientAddress.bAddress[2] + "." +
                            oClientAddress.bAddress[3] + "." +
                            oClientAddress.bAddress[4] + "." +
                            oClientAddress.bAddress[5];
                        // Freed right after copying: PtrToStructure has copied the fields into a
                        // managed value, so the native buffer is no longer needed.
                        WTSFreeMemory(srvPtr);
                    }

                    if (WTSQuerySessionInformation(pServer,
                        oSessionInfo.iSessionID,
                        WTS_INFO_CLASS.WTSUserName,
                        out srvPtr, out byteCnt))
                    {
                        s_User = Marshal.PtrToStringAnsi(srvPtr);
                        WTSFreeMemory(srvPtr);
                    }

                    if (WTSQuerySessionInformation(pServer,
                        oSessionInfo.iSessionID,
                        WTS_INFO_CLASS.WTSDomainName,
                        out srvPtr, out byteCnt))
                    {
                        s_Domain = Marshal.PtrToStringAnsi(srvPtr);
                        WTSFreeMemory(srvPtr);
                    }

                    if (WTSQuerySessionInformation(pServer,
                         oSessionInfo.iSessionID,
                          WTS_INFO_CLASS.WTSClientDisplay,
                          out srvPtr, out byteCnt))
                    {
                        oClientDisplay = (WTS_CLIENT_DISPLAY)Marshal.PtrToStructure(
                            srvPtr, oClientDisplay.GetType());
                        WTSFreeMemory(srvPtr);
                    }

                    if (WTSQuerySessionInformation(pServer,
                         oSessionInfo.iSessionID,
                          WTS_INFO_CLASS.WTSClientDirectory,
                          out srvPtr, out byteCnt))
                    {
                        // The WTSClientDirectory result is kept in s_WinstationName and printed as
                        // the client application directory.
                        s_WinstationName = Marshal.PtrToStringAnsi(srvPtr);
                        WTSFreeMemory(srvPtr);
                    }

                    if (WTSQuerySessionInformation(pServer, oSessionInfo.iSessionID,
                    WTS_INFO_CLASS.WTSApplicationName, out srvPtr, out byteCnt))
                    {
                        s_StartProgram = Marshal.PtrToStringAnsi(srvPtr);
                        WTSFreeMemory(srvPtr);
                    }

                    if (WTSQuerySessionInformation(pServer,
                         oSessionInfo.iSessionID,
                          WTS_INFO_CLASS.WTSLogonTime,
                          out srvPtr, out byteCnt))
                    {
                        // The buffer is read as one 64-bit file time. If the query fails, the
                        // value stays 0.
                        logonTime = Marshal.ReadInt64(srvPtr);
                        WTSFreeMemory(srvPtr);
                    }


                    if (WTSQuerySessionInformation(pServer,
                         oSessionInfo.iSessionID,
                          WTS_INFO_CLASS.WTSIdleTime,
                          out srvPtr, out byteCnt))
                    {
                        idleTime = Marshal.ReadInt64(srvPtr);
                        WTSFreeMemory(srvPtr);
                    }

                    if (WTSQuerySessionInformation(pServer,
                     oSessionInfo.iSessionID,
                      WTS_INFO_CLASS.WTSSessionInfo,
                      out srvPtr, out byteCnt))
                    {
                        WTSInfo = (WTSINFO)Marshal.PtrToStructure(
                           srvPtr, WTSInfo.GetType());
                        WTSFreeMemory(srvPtr);
                    }

                    WINSTATIONINFORMATIONW info = new WINSTATIONINFORMATIONW();
                    int storage = 0;

                    // Nonzero counts as success. storage receives the byte count the call reports.
                    bool stationInfoRead = WinStationQueryInformation(
                        pServer,
                        oSessionInfo.iSessionID,
                        (int)WINSTATIONINFOCLASS.WinStationInformation,
                        ref info,
                        Marshal.SizeOf( typeof( WINSTATIONINFORMATIONW ) ),
                        ref storage ) != 0;

                    // Sessions whose user name is null, empty or white space are skipped, though
                    // all of their queries were still made.
                    if (!string.IsNullOrWhiteSpace(s_User))
                    {
                        Console.WriteLine("Session ID : " + oSessionInfo.iSessionID);
                        Console.WriteLine("Session State : " + oSessionInfo.oState);
                        Console.WriteLine("Workstation Name : " + oSessionInfo.sWinsWorkstationName);
                        Console.WriteLine("IP Address : " + s_MachineIP);
                        Console.WriteLine("User Name : " + s_Domain + "\\" + s_User);
                        // DateTime.FromFileTime converts a count of 100-ns file-time ticks to
                        // local time. A 0 left by a failed query prints as the file-time epoch.
                        Console.WriteLine("Logon time: " + DateTime.FromFileTime(logonTime));
                        Console.WriteLine("Idle time: " + DateTime.FromFileTime(idleTime));
                        Console.WriteLine("Application Name: " + s_StartProgram);
                        Console.WriteLine("WTSINFO User name: " + WTSInfo.Domain + "\\" + WTSInfo.UserName);
                        Console.WriteLine(string.Concat( "WTSINFO SessionID/WTSName: ",   WTSInfo.SessionId,    "/",    WTSInfo.WinStationName ) );
                        Console.WriteLine("WTSINFO Logon time: " + DateTime.FromFileTime(WTSInfo.LogonTime));
                        Console.WriteLine("WTSINFO Connect time: " + DateTime.FromFileTime(WTSInfo.ConnectTime));
                        Console.WriteLine("WTSINFO last input time: " + DateTime.FromFileTime(WTSInfo.LastInputTime));
                        Console.WriteLine("WTSINFO Disconnect time: " + DateTime.FromFileTime(WTSInfo.DisconnectTime));
                        Console.WriteLine("WTSINFO Current time: " + DateTime.FromFileTime(WTSInfo.CurrentTime));
                        // The winsta block is printed only when its query succeeded; otherwise its
                        // fields hold only default values.
                        if (stationInfoRead)
                        {
                            Console.WriteLine( string.Concat( "WINSTATIONINFORMATIONW Session ID / WTS name: ", info.SessionId, "/", info.WinStationName ) );
                            Console.WriteLine("WINSTATIONINFORMATIONW User name: " + info.Domain + "\\" + info.UserName);
                            Console.WriteLine("WINSTATIONINFORMATIONW Logon time: " + DateTime.FromFileTime(info.LoginTime));
                            Console.WriteLine("WINSTATIONINFORMATIONW Connect time: " + DateTime.FromFileTime(info.ConnectTime));
                            Console.WriteLine("WINSTATIONINFORMATIONW Last input time: " + DateTime.FromFileTime(info.LastInputTime));
                            Console.WriteLine("WINSTATIONINFORMATIONW Disconnect time: " + DateTime.FromFileTime(info.DisconnectTime));
                            Console.WriteLine("WINSTATIONINFORMATIONW Current time: " + DateTime.FromFileTime(info.CurrentTime));
                        }
                        Console.WriteLine("Client Display Resolution: " + oClientDisplay.iHorizontalResolution + " x " + oClientDisplay.iVerticalResolution);
                        Console.WriteLine("Client Display Colour Depth: " + oClientDisplay.iColorDepth);
                        Console.WriteLine("Client Application Directory: " + s_WinstationName);
                        Console.WriteLine("-----------------------");
                    }
                }
                // Freed once, after the loop, because every record was read from this single
                // buffer and its strings were already copied.
                WTSFreeMemory(sessionUserInfoPtr);
                stopwatch.Stop();
                Console.WriteLine("Total time (ms): " + stopwatch.ElapsedMilliseconds);
            }
        }
 
    /// <summary>
    /// Members take the values 0 to 9 in declaration order. oState in WTS_SESSION_INFO is marshaled
    /// from the native state code through this numbering.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS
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
    };
 
    /// <summary>
    /// Values count up from 0 in declaration order and are passed as the native info class, so the
    /// order must not change. For example, WTSClientAddress is 14, WTSLogonTime 18 and
    /// WTSSessionInfo 24.
    /// </summary>
    public enum WTS_INFO_CLASS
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
    };
 
    /// <summary>
    /// Default sequential layout: the session id, then a pointer to an ANSI station name that
    /// PtrToStructure copies into a string, then the state.
    /// </summary>
    struct WTS_SESSION_INFO
    {
        public Int32 iSessionID;
        [MarshalAs(UnmanagedType.LPStr)]
        public String sWinsWorkstationName;
        public WTS_CONNECTSTATE_CLASS oState;
    }
 
    /// <summary>
    /// iAddressFamily followed by 20 inline bytes of address data, of which Main reads bytes 2 to
    /// 5.
    /// </summary>
    struct WTS_CLIENT_ADDRESS
    {
        public int iAddressFamily;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] bAddress;
    }
 
    struct WTS_CLIENT_DISPLAY
    {
        public int iHorizontalResolution;
        public int iVerticalResolution;
        public int iColorDepth;
    }
 
    /// <summary>
    /// Filled from the WTSSessionInfo buffer. The ByValTStr fields are inline fixed-size character
    /// arrays of the sizes given, ANSI because no CharSet is set. The five times are 64-bit file
    /// times printed through FromFileTime.
    /// </summary>
    public struct WTSINFO
    {
        public ConnectionState State;
        public int SessionId;
        public int IncomingBytes;
        public int OutgoingBytes;
        public int IncomingFrames;
        public int OutgoingFrames;
        public int IncomingCompressedBytes;
        public int OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string UserName; 

        [MarshalAs(UnmanagedType.I8)]
        public long ConnectTime;
        [MarshalAs(UnmanagedType.I8)]
        public long DisconnectTime;
        [MarshalAs(UnmanagedType.I8)]
        public long LastInputTime;
        [MarshalAs(UnmanagedType.I8)]
        public long LogonTime;
        [MarshalAs(UnmanagedType.I8)]
        public long CurrentTime;
    }
 
    /// <summary>
    /// Same 0 to 9 numbering as WTS_CONNECTSTATE_CLASS, used for the State fields of both info
    /// structs.
    /// </summary>
    public enum ConnectionState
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
 
    /// <summary>
    /// Embedded twice in PROTOCOLSTATUS. Its size, including the 100-element Reserved array, moves
    /// every later field of WINSTATIONINFORMATIONW.
    /// </summary>
    public struct PROTOCOLCOUNTERS
    {
        public Int32 WdBytes;
        public Int32 WdFrames;
        public Int32 WaitForOutBuf;
        public Int32 Frames;
        public Int32 Bytes;
        public Int32 CompressedBytes;
        public Int32 CompressFlushes;
        public Int32 Errors;
        public Int32 Timeouts;
        public Int32 AsyncFramingError;
        public Int32 AsyncOverrunError;
        public Int32 AsyncOverflowError;
        public Int32 AsyncParityError;
        public Int32 TdErrors;
        public Int16 ProtocolType;
        public Int16 Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public Int32[] Reserved;
    }
 
    /// <summary>
    /// Its fields are private and never read, but their size, including the 20-element array, fixes
    /// where the fields after it in PROTOCOLSTATUS sit.
    /// </summary>
    public struct CACHE_STATISTICS
    {
        Int16 ProtocolType;
        Int16 Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        Int32[] Reserved;
    }
 
    public struct PROTOCOLSTATUS
    {
        public PROTOCOLCOUNTERS Output;
        public PROTOCOLCOUNTERS Input;
        public CACHE_STATISTICS Statistics;
        public int AsyncSignal;
        public int AsyncSignalMask; 
    }
   
   
        /// <summary>
        /// Cast to int for WinStationQueryInformation. WinStationInformation is the ninth member,
        /// so the value passed is 8.
        /// </summary>
        public enum WINSTATIONINFOCLASS
        {
                WinStationCreateData,
                WinStationConfiguration,
                WinStationPdParams,
                WinStationWd,
                WinStationPd,
                WinStationPrinter,
                WinStationClient,
                WinStationModules,
                WinStationInformation,
                WinStationTrace,
                WinStationBeep,
                WinStationEncryptionOff,
                WinStationEncryptionPerm,
                WinStationNtSecurity,
                WinStationUserToken,
                WinStationUnused1,
                WinStationVideoData,
                WinStationInitialProgram,
                WinStationCd,
                WinStationSystemTrace,
                WinStationVirtualData,
                WinStationClientData,
                WinStationSecureDesktopEnter,
                WinStationSecureDesktopExit,
                WinStationLoadBalanceSessionTarget,
                WinStationLoadIndicator,
                WinStationShadowInfo,
                WinStationDigProductId,
                WinStationLockedState,
                WinStationRemoteAddress,
                WinStationIdleTime,
                WinStationLastReconnectType,
                WinStationDisallowAutoReconnect,
                WinStationUnused2,
                WinStationUnused3,
                WinStationUnused4,
                WinStationUnused5,
                WinStationReconnectedFromId,
                WinStationEffectsPolicy,
                WinStationType,
                WinStationInformationEx
    }
   
    /// <summary>
    /// The Unicode char set makes each ByValTStr an inline UTF-16 array of SizeConst characters;
    /// WinStationName, for example, takes 33 characters, or 66 bytes. The total marshaled size of
    /// this struct is what Main passes as bufferLength.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WINSTATIONINFORMATIONW
    {
        public ConnectionState State;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=33)]
        public string WinStationName;
        public int SessionId;
        public int Unknown;
        public long ConnectTime;
        public long DisconnectTime;
        public long LastInputTime;
        public long LoginTime;
        public PROTOCOLSTATUS ProtocolStatus;
        [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 18 )]
        public string Domain;
        [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 24 )]
        public string UserName;

        /// <summary>
        /// Placed after both name arrays and the protocol status, so any size change above shifts
        /// where this field is read from.
        /// </summary>
        public long CurrentTime;
    }  

    }
}
