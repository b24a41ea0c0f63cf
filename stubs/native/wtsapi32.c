/*
 * Stand-in for wtsapi32.dll: only the functions the Neutro code calls through
 * P/Invoke, for Mono on Linux (each program's .config maps wtsapi32.dll to this
 * libwtsapi32.so with a dllmap):
 *   WTSEnumerateSessions(A), WTSQuerySessionInformation(A), WTSFreeMemory,
 *   WTSOpenServer(A), WTSCloseServer
 * called by src/NeutroAgent/Node/WinSessionsInfo.cs
 * and the spike program src/Spikes/tests/SessionsInfo.cs; the latter also calls
 * winsta.dll's WinStationQueryInformation(W), which is here too (its dllmap
 * sends winsta.dll to this library). Without a CharSet
 * Mono looks the functions up with their ANSI "A" names too: both are exported.
 *
 * The sessions are the logins of this machine: the USER_PROCESS records of
 * utmp (getutxent) whose login process is still alive. A session's id is the
 * place of its record in utmp (a record keeps its place while the login lasts),
 * its station name is the record's terminal line (pts/0, tty1, ...), and its
 * state WTSActive. WTSQuerySessionInformation answers WTSUserName (the user of
 * the record), WTSDomainName (this host's name), WTSSessionId, WTSWinStationName
 * WTSConnectState, WTSLogonTime (the record's time), WTSIdleTime (since the
 * last input: the access time of the record's terminal, else the logon),
 * WTSClientAddress (the record's remote IPv4 address; AF_UNSPEC when there is
 * none) and WTSSessionInfo (WTSINFOA); other classes are not supported (FALSE).
 * Times are FILETIMEs (100 ns since 1601), durations in 100 ns.
 * Only the local server is known. Errors: Mono returns errno, as set by the
 * called function, from Marshal.GetLastWin32Error(), so errno is set to the
 * Windows error number.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <utmpx.h>

typedef int BOOL;
typedef void *HANDLE;

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_CTX_WINSTATION_NOT_FOUND 7022

enum { WTSActive = 0 };
enum { WTSSessionId = 4, WTSUserName = 5, WTSWinStationName = 6, WTSDomainName = 7, WTSConnectState = 8,
       WTSClientAddress = 14, WTSIdleTime = 17, WTSLogonTime = 18, WTSSessionInfo = 24 };
enum { AF_UNSPEC_WTS = 0, AF_INET_WTS = 2 };
enum { WinStationInformation = 8 };

typedef struct {
    int SessionId;
    char *pWinStationName;
    int State;
} WTS_SESSION_INFOA;

typedef struct {
    uint32_t AddressFamily;
    unsigned char Address[20];          /* IPv4: bytes 2 to 5 */
} WTS_CLIENT_ADDRESS;

typedef struct {
    int State;
    uint32_t SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames,
             IncomingCompressedBytes, OutgoingCompressedBytes;
    char WinStationName[32], Domain[17], UserName[21];
    int64_t ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
} WTSINFOA;

typedef struct {
    int State;
    uint16_t WinStationName[33];
    int SessionId, Unknown;
    int64_t ConnectTime, DisconnectTime, LastInputTime, LoginTime;
    unsigned char ProtocolStatus[1012]; /* PROTOCOLSTATUS: counters, left zero */
    uint16_t Domain[18], UserName[24];
    int64_t CurrentTime;
} WINSTATIONINFORMATIONW;

struct session {
    int id;
    char line[sizeof ((struct utmpx *)0)->ut_line + 1];
    char user[sizeof ((struct utmpx *)0)->ut_user + 1];
    int64_t logon;                      /* FILETIME */
    uint32_t addr[4];                   /* ut_addr_v6 */
};

static pthread_mutex_t utmp_lock = PTHREAD_MUTEX_INITIALIZER;   /* getutxent is not reentrant */
static char local_server;               /* what WTSOpenServer gives for this machine */

static int is_server(HANDLE h)
{
    return h == NULL || h == (HANDLE)&local_server;
}

/* A login: a USER_PROCESS record whose process is still there. */
static int is_login(const struct utmpx *u)
{
    return u->ut_type == USER_PROCESS && u->ut_user[0] &&
           (u->ut_pid <= 0 || kill(u->ut_pid, 0) == 0 || errno != ESRCH);
}

static void copy_field(char *to, const char *from, size_t size)
{
    size_t n = strnlen(from, size);
    memcpy(to, from, n);
    to[n] = 0;
}

static int64_t filetime(time_t sec, long usec)
{
    return ((int64_t)sec + 11644473600LL) * 10000000 + usec * 10;
}

static int64_t now(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return filetime(tv.tv_sec, tv.tv_usec);
}

/* The time of the last input on the session's terminal, else of the logon. */
static int64_t last_input(const struct session *s)
{
    char path[sizeof s->line + 5];
    struct stat st;
    snprintf(path, sizeof path, "/dev/%s", s->line);
    return stat(path, &st) == 0 ? filetime(st.st_atim.tv_sec, st.st_atim.tv_nsec / 1000) : s->logon;
}

static void host_name(char *host, size_t size)
{
    if (gethostname(host, size) < 0) host[0] = 0;
    host[size - 1] = 0;
}

/* ASCII names to UTF-16, cut to the field */
static void widen(uint16_t *to, const char *from, size_t size)
{
    size_t i;
    for (i = 0; i < size - 1 && from[i]; i++) to[i] = (unsigned char)from[i];
    to[i] = 0;
}

/* The sessions, or with id >= 0 only that one; returns their number, or -1. */
static int read_sessions(int id, struct session **out)
{
    struct utmpx *u;
    struct session *s = NULL, *t;
    int n = 0, place = 0;
    pthread_mutex_lock(&utmp_lock);
    setutxent();
    for (; (u = getutxent()); place++) {
        if ((id >= 0 && place != id) || !is_login(u)) continue;
        if (!(t = realloc(s, (n + 1) * sizeof *s))) {
            free(s);
            n = -1;
            s = NULL;
            break;
        }
        s = t;
        s[n].id = place;
        copy_field(s[n].line, u->ut_line, sizeof u->ut_line);
        copy_field(s[n].user, u->ut_user, sizeof u->ut_user);
        s[n].logon = filetime(u->ut_tv.tv_sec, u->ut_tv.tv_usec);
        memcpy(s[n].addr, u->ut_addr_v6, sizeof s[n].addr);
        n++;
    }
    endutxent();
    pthread_mutex_unlock(&utmp_lock);
    *out = s;
    return n;
}

BOOL WTSEnumerateSessionsA(HANDLE hServer, uint32_t Reserved, uint32_t Version,
                           WTS_SESSION_INFOA **ppSessionInfo, uint32_t *pCount)
{
    struct session *s;
    WTS_SESSION_INFOA *info;
    size_t size;
    char *text;
    int n, i;

    if (!ppSessionInfo || !pCount || Reserved != 0 || Version != 1) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *ppSessionInfo = NULL;
    *pCount = 0;
    if (!is_server(hServer)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if ((n = read_sessions(-1, &s)) < 0) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }
    /* one block, freed by WTSFreeMemory: the array, then the names */
    size = (size_t)n * sizeof *info + 1;
    for (i = 0; i < n; i++) size += strlen(s[i].line) + 1;
    if (!(info = malloc(size))) {
        free(s);
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }
    text = (char *)(info + n);
    for (i = 0; i < n; i++) {
        info[i].SessionId = s[i].id;
        info[i].pWinStationName = strcpy(text, s[i].line);
        info[i].State = WTSActive;
        text += strlen(text) + 1;
    }
    free(s);
    *ppSessionInfo = info;
    *pCount = (uint32_t)n;
    errno = 0;
    return 1;
}

BOOL WTSEnumerateSessions(HANDLE, uint32_t, uint32_t, WTS_SESSION_INFOA **, uint32_t *)
    __attribute__((alias("WTSEnumerateSessionsA")));

BOOL WTSQuerySessionInformationA(HANDLE hServer, int SessionId, int WTSInfoClass,
                                 char **ppBuffer, uint32_t *pBytesReturned)
{
    struct session *s = NULL;
    char host[256];
    const char *text = NULL;
    const void *data = NULL;
    void *buf;
    size_t size = 0;
    int value = 0, err = 0;
    int64_t ticks = 0;
    WTS_CLIENT_ADDRESS address = { AF_UNSPEC_WTS, { 0 } };
    WTSINFOA info = { 0 };

    if (!ppBuffer || !pBytesReturned) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *ppBuffer = NULL;
    *pBytesReturned = 0;
    if (!is_server(hServer)) err = ERROR_INVALID_HANDLE;
    else if (SessionId < 0 || read_sessions(SessionId, &s) <= 0) err = ERROR_CTX_WINSTATION_NOT_FOUND;
    else switch (WTSInfoClass) {
    case WTSUserName: text = s->user; break;
    case WTSWinStationName: text = s->line; break;
    case WTSDomainName:
        host_name(host, sizeof host);
        text = host;
        break;
    case WTSSessionId: value = s->id; break;
    case WTSConnectState: value = WTSActive; break;
    case WTSLogonTime: ticks = s->logon; data = &ticks; size = sizeof ticks; break;
    case WTSIdleTime: ticks = now() - last_input(s); data = &ticks; size = sizeof ticks; break;
    case WTSClientAddress:
        if (s->addr[0] && !s->addr[1] && !s->addr[2] && !s->addr[3]) {   /* IPv4, in network order */
            address.AddressFamily = AF_INET_WTS;
            memcpy(address.Address + 2, s->addr, 4);
        }
        data = &address;
        size = sizeof address;
        break;
    case WTSSessionInfo:
        info.State = WTSActive;
        info.SessionId = (uint32_t)s->id;
        copy_field(info.WinStationName, s->line, sizeof info.WinStationName - 1);
        host_name(host, sizeof host);
        copy_field(info.Domain, host, sizeof info.Domain - 1);
        copy_field(info.UserName, s->user, sizeof info.UserName - 1);
        info.ConnectTime = info.LogonTime = s->logon;
        info.LastInputTime = last_input(s);
        info.CurrentTime = now();
        data = &info;
        size = sizeof info;
        break;
    default: err = ERROR_NOT_SUPPORTED; break;
    }
    if (!err) {
        if (text) data = text, size = strlen(text) + 1;
        else if (!data) data = &value, size = sizeof value;
        if (!(buf = malloc(size))) err = ERROR_NOT_ENOUGH_MEMORY;
        else {
            memcpy(buf, data, size);
            *ppBuffer = buf;
            *pBytesReturned = (uint32_t)size;
        }
    }
    free(s);
    errno = err;
    return err == 0;
}

BOOL WTSQuerySessionInformation(HANDLE, int, int, char **, uint32_t *)
    __attribute__((alias("WTSQuerySessionInformationA")));

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

/* Only this machine: no name, ".", "localhost" or this host's name. */
HANDLE WTSOpenServerA(const char *pServerName)
{
    char host[256];
    if (!pServerName || !pServerName[0] || !strcmp(pServerName, ".") || !strcasecmp(pServerName, "localhost") ||
        (host_name(host, sizeof host), !strcasecmp(pServerName, host))) {
        errno = 0;
        return &local_server;
    }
    errno = ERROR_BAD_NETPATH;
    return NULL;
}

HANDLE WTSOpenServer(const char *) __attribute__((alias("WTSOpenServerA")));

void WTSCloseServer(HANDLE hServer)
{
    (void)hServer;
}

/* winsta.dll: WinStationInformation of a session, into the caller's buffer. */
BOOL WinStationQueryInformationW(HANDLE hServer, int SessionId, int WinStationInformationClass,
                                 WINSTATIONINFORMATIONW *pWinStationInformation, uint32_t WinStationInformationLength,
                                 uint32_t *pReturnLength)
{
    struct session *s = NULL;
    char host[256];
    WINSTATIONINFORMATIONW *info = pWinStationInformation;
    int err = 0;

    if (!is_server(hServer)) err = ERROR_INVALID_HANDLE;
    else if (WinStationInformationClass != WinStationInformation) err = ERROR_NOT_SUPPORTED;
    else if (!info || !pReturnLength || WinStationInformationLength < sizeof *info) err = ERROR_INSUFFICIENT_BUFFER;
    else if (SessionId < 0 || read_sessions(SessionId, &s) <= 0) err = ERROR_CTX_WINSTATION_NOT_FOUND;
    else {
        memset(info, 0, sizeof *info);
        info->State = WTSActive;
        widen(info->WinStationName, s->line, sizeof info->WinStationName / 2);
        info->SessionId = s->id;
        info->ConnectTime = info->LoginTime = s->logon;
        info->LastInputTime = last_input(s);
        host_name(host, sizeof host);
        widen(info->Domain, host, sizeof info->Domain / 2);
        widen(info->UserName, s->user, sizeof info->UserName / 2);
        info->CurrentTime = now();
        *pReturnLength = sizeof *info;
    }
    free(s);
    errno = err;
    return err == 0;
}

BOOL WinStationQueryInformation(HANDLE, int, int, WINSTATIONINFORMATIONW *, uint32_t, uint32_t *)
    __attribute__((alias("WinStationQueryInformationW")));
