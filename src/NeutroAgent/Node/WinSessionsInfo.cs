namespace MilaLia.Neutro.Agent.Node {
	using System;
	using System.Collections.Generic;
    using System.Runtime.InteropServices;
	using System.ComponentModel;
	using NLog;

	class WinSessionsInfo
    {
		/// <summary>
		/// Values are passed to WTSQuerySessionInformation by position, so the member order must
		/// match the native enumeration.
		/// </summary>
		enum WTS_INFO_CLASS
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

		/// <summary>
		/// Order must match the native connect states and also WinSession.ConnectionStatus, since
		/// GetSessions casts between the two by numeric value.
		/// </summary>
		enum WTS_CONNECTSTATE_CLASS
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

		/// <summary>
		/// Layout of one element of the array WTSEnumerateSessions returns; the station name is
		/// marshalled from an ANSI string pointer.
		/// </summary>
		struct WTS_SESSION_INFO
		{
			public Int32 SessionID;

			[MarshalAs(UnmanagedType.LPStr)]
			public String pWinStationName;

			public WTS_CONNECTSTATE_CLASS State;
		}

		protected static Logger logger = LogManager.GetCurrentClassLogger();

		/* If hServer is WTS_CURRENT_SERVER_HANDLE, the function returns information about sessions on the terminal server where the application is running. */
		static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

		/// <summary>
		/// Stride used to step from one array element to the next in GetSessions.
		/// </summary>
		static int WTS_SESSION_INFO_SIZE = Marshal.SizeOf (typeof(WTS_SESSION_INFO));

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

		[DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation", SetLastError = true)]
		static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr
		                                              ppBuffer, out uint pBytesReturned);

		/// <summary>
		/// Queries one text property of a session and copies it out as an ANSI string, freeing the
		/// native buffer even if the copy throws. A failed query throws Win32Exception carrying the
		/// last error, which GetSessions catches per session.
		/// </summary>
		static private String QuerySessionInfoAsString(int sessionId, WTS_INFO_CLASS wtsInfoClass) {
			IntPtr buffer = IntPtr.Zero;
			uint strLen = 0;
			String sessionInfo;
			if (WTSQuerySessionInformation(WinSessionsInfo.WTS_CURRENT_SERVER_HANDLE, sessionId, wtsInfoClass, out buffer, out strLen)) {
				try {
					sessionInfo = Marshal.PtrToStringAnsi(buffer);
				}
				finally {
					WinSessionsInfo.WTSFreeMemory(buffer);
				}
			} else {
				throw new Win32Exception (Marshal.GetLastWin32Error ());
			}
			return sessionInfo;
		}

		/// <summary>
		/// Turns the last Win32 error into message text; it must run right after the failing call,
		/// before another call with SetLastError can overwrite it.
		/// </summary>
		static private String GetLastWin32Error() {
			return new Win32Exception (Marshal.GetLastWin32Error ()).Message;
		}

		/// <summary>
		/// Sessions without a user name are left out. A session whose name query fails with a Win32
		/// error is still listed with owner "Error", while any other exception drops just that
		/// session and the loop goes on.
		/// </summary>
		public static List<WinSession> GetSessions() {
			var result = new List<WinSession>();
			IntPtr ppSessionInfo = IntPtr.Zero; // data allocated and referenced by this pointer 
			try {
				int count = 0;

				if (WTSEnumerateSessions(WinSessionsInfo.WTS_CURRENT_SERVER_HANDLE, /* Reserved */ 0, /* Version */ 1, ref ppSessionInfo, ref count)) {
					// The native array is contiguous, so its address is kept as a number and
					// advanced by the struct size for each element.
					long dataOffset = ppSessionInfo.ToInt64();

					for (int i = 0; i < count; i++) {
						var wtsinfo = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)dataOffset, typeof(WTS_SESSION_INFO));
						WinSession session = null;
						try {
							String sessionUsername = QuerySessionInfoAsString (wtsinfo.SessionID, WTS_INFO_CLASS.WTSUserName);
							if (!String.IsNullOrEmpty (sessionUsername)) {
								String sessionDomain = QuerySessionInfoAsString (wtsinfo.SessionID, WTS_INFO_CLASS.WTSDomainName);
								String sessionOwner = sessionDomain.Trim () + "\\" + sessionUsername.Trim ();
								session = new WinSession (wtsinfo.SessionID, wtsinfo.pWinStationName, (WinSession.ConnectionStatus)wtsinfo.State, sessionOwner);
							}
						}
						catch (Win32Exception w32e) {
							logger.Error ("Error getting info about session ({0}), name ({1}). Win32 Error on WTSQuerySessionInformation(): {2}", wtsinfo.SessionID, wtsinfo.pWinStationName, w32e.Message);
							session = new WinSession (wtsinfo.SessionID, wtsinfo.pWinStationName, (WinSession.ConnectionStatus)wtsinfo.State, "Error");
						}
						catch (Exception e) {
							logger.ErrorException (String.Format ("Error getting info about session ({0}), name ({1}).", wtsinfo.SessionID, wtsinfo.pWinStationName), e);
						}
						if (session != null) {
							result.Add (session);
						}	
						dataOffset += WTS_SESSION_INFO_SIZE;
					}
				} else {
					logger.Warn ("Windows session information cannot be retrieved. Win32 Error on WTSEnumerateSessions(): {0}", WinSessionsInfo.GetLastWin32Error ());
				}
			}
			catch (Exception e) {
				logger.ErrorException ("Cannot retrieve Windows sessions information", e);
			} finally {
				// The enumeration buffer is freed once here, whether enumeration succeeded, failed
				// partway or never allocated it.
				if (ppSessionInfo != IntPtr.Zero) {
					WTSFreeMemory (ppSessionInfo);
				}
			}

			return result;
		}

	}

	/// <summary>
	/// Read-only snapshot of one session; because its properties are only set in the constructor,
	/// the text form is built once there. A null name or owner becomes an empty string.
	/// </summary>
	class WinSession 
	{
		public enum ConnectionStatus
		{
			Active, //    A user is logged on to the session.
			Connected, // A client is connected to the session remotely.
			ConnectQuery, //  The session is in the process of connecting to a client.
			Shadowing, // This session is shadowing another session.
			Disconnected, //  The session is active, but the client has disconnected from it.
			Idle, //  The session is waiting for a client to connect.
			Listening, // The session is listening for connections.
			Reset, //    The session is being reset.
			Down, //   The session is down due to an error.
			Initializing, //   The session is initializing.
		}
		private const char SEPARATOR = ':';
		private readonly string toString;

		internal WinSession (int id, string name, ConnectionStatus status, string owner)
		{
			Id = id;
			Name = name == null ? "" : name.Trim ();
			Status = status;
			Owner = owner == null ? "" : owner.Trim ();
			toString = Id.ToString() + SEPARATOR + Name + SEPARATOR + Status + SEPARATOR + Owner;
		}

		internal int Id { get; private set;}
		internal String Name { get; private set;}
		internal ConnectionStatus Status { get; private set;}
		internal String Owner { get; private set;}

		public override String ToString() {
			return toString;
		}
	}

}
