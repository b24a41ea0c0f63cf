/*
 * Stand-in for kernel32.dll: only the functions the Neutro code calls through
 * P/Invoke, for Mono on Linux (each program's .config maps kernel32.dll to this
 * libkernel32.so with a dllmap):
 *   GetPrivateProfileStringW   003_NeutroAgent/src/NeutroAgent/IniFile.cs
 *   CreateJobObjectW, OpenJobObjectW, AssignProcessToJobObject,
 *   TerminateJobObject, QueryInformationJobObject, SetInformationJobObject,
 *   CloseHandle                003_NeutroAgent/src/beaker/agent/csharp/Agent/JobObject.cs
 *
 * Errors: Mono returns errno, as set by the called function, from
 * Marshal.GetLastWin32Error(), so errno is set to the Windows error number.
 *
 * Job objects. Linux has no job objects; a job here is the set of processes
 * assigned to it plus all their descendants, found in /proc by parent links.
 * A named job lives in a file of /tmp/neutro-jobs-<euid>/ (the name with every
 * character other than [A-Za-z0-9_-] written %XX), so that other processes can
 * open it by name (the agent re-attaches to its tasks' jobs after a restart).
 * The file, locked with flock while used, holds the job's flags, the processes
 * seen in it and the processes holding a handle to it, each as pid + start time
 * (field 22 of /proc/PID/stat) so that a reused pid is not taken for another.
 * As on Windows, a named job exists while a live process holds a handle to it
 * or while it has live processes. Unnamed jobs live in this process's memory.
 * - AssignProcessToJobObject: Mono's Process.Handle is not a pid, so it is
 *   ignored; the process assigned is the newest live child of the caller that
 *   is in no job yet (the agent assigns right after starting the process).
 * - Descendants seen are written down, so that those orphaned later (their
 *   parent gone, reparented to init) are still counted and killed.
 * - TerminateJobObject stops (SIGSTOP) every process of the job until none is
 *   left running, so none can fork away, then kills them all (SIGKILL). The
 *   exit code asked for cannot be given to a killed process.
 * - Of the limits only JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE is kept: the
 *   processes are killed when the last handle to the job is closed, by
 *   CloseHandle or when a process holding handles exits normally (not when it
 *   is killed: nothing runs then).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_LENGTH 24
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206

static int win_error(int e)
{
    switch (e) {
    case 0: return 0;
    case ENOENT: case ENOTDIR: return ERROR_FILE_NOT_FOUND;
    case EACCES: case EPERM: case ELOOP: return ERROR_ACCESS_DENIED;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    default: return ERROR_GEN_FAILURE;
    }
}

/* ------------------------------------------------------------------------ */
/* GetPrivateProfileStringW                                                  */
/* ------------------------------------------------------------------------ */

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static int wspace(WCHAR c)
{
    return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\v' || c == '\f';
}

/* ASCII and Latin-1 letters fold to lower case. */
static WCHAR wfold(WCHAR c)
{
    if ((c >= 'A' && c <= 'Z') || (c >= 0xC0 && c <= 0xDE && c != 0xD7)) return c + 0x20;
    return c;
}

static int wsame(const WCHAR *a, size_t an, const WCHAR *b, size_t bn)
{
    size_t i;
    if (an != bn) return 0;
    for (i = 0; i < an; i++)
        if (wfold(a[i]) != wfold(b[i])) return 0;
    return 1;
}

/* Trims white space around s[0..*n), returns the new start. */
static const WCHAR *wtrim(const WCHAR *s, size_t *n)
{
    while (*n && wspace(s[0])) s++, (*n)--;
    while (*n && wspace(s[*n - 1])) (*n)--;
    return s;
}

/* UTF-16 -> UTF-8 (for the file name). */
static char *wtoutf8(const WCHAR *s)
{
    size_t n = wlen(s), i, o = 0;
    char *r = malloc(n * 3 + 1);
    if (!r) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) {
            r[o++] = (char)c;
        } else if (c < 0x800) {
            r[o++] = (char)(0xC0 | c >> 6);
            r[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            r[o++] = (char)(0xE0 | c >> 12);
            r[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            r[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            r[o++] = (char)(0xF0 | c >> 18);
            r[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            r[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            r[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    r[o] = 0;
    return r;
}

/* UTF-8 (with or without BOM) -> UTF-16; a byte that is not valid UTF-8 is
   taken as Latin-1. */
static WCHAR *utf8tow(const unsigned char *b, size_t n, size_t *outn)
{
    static const uint32_t least[4] = { 0, 0x80, 0x800, 0x10000 };
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    size_t i = 0, o = 0;
    if (!w) return NULL;
    if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) i = 3;
    while (i < n) {
        uint32_t c = b[i];
        int k = 0, j;
        if (c >= 0xC2 && c < 0xE0) k = 1, c &= 0x1F;
        else if (c >= 0xE0 && c < 0xF0) k = 2, c &= 0x0F;
        else if (c >= 0xF0 && c < 0xF5) k = 3, c &= 0x07;
        if (k && i + k < n) {
            for (j = 1; j <= k && (b[i + j] & 0xC0) == 0x80; j++) c = (c << 6) | (b[i + j] & 0x3F);
            if (j > k && c >= least[k] && c <= 0x10FFFF && (c < 0xD800 || c > 0xDFFF)) {
                if (c >= 0x10000) {
                    w[o++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                    w[o++] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
                } else {
                    w[o++] = (WCHAR)c;
                }
                i += k + 1;
                continue;
            }
        }
        w[o++] = b[i++];
    }
    *outn = o;
    return w;
}

/* The whole file as UTF-16, or NULL when it cannot be read. */
static WCHAR *read_ini(const WCHAR *filename, size_t *n)
{
    char *path = wtoutf8(filename);
    unsigned char *data = NULL;
    size_t len = 0, cap = 0;
    WCHAR *w = NULL;
    int fd;
    if (!path) return NULL;
    fd = open(path, O_RDONLY | O_CLOEXEC);
    free(path);
    if (fd < 0) return NULL;
    for (;;) {
        ssize_t r;
        if (len == cap) {
            unsigned char *d = realloc(data, cap = cap ? cap * 2 : 8192);
            if (!d) goto out;
            data = d;
        }
        r = read(fd, data + len, cap - len);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) goto out;
        if (r == 0) break;
        len += (size_t)r;
    }
    w = utf8tow(data, len, n);
out:
    close(fd);
    free(data);
    return w;
}

/* One meaningful line of an INI file: a section header or a key=value. */
struct ini_line {
    int section;                /* 1: [name], 0: name=value */
    const WCHAR *name, *value;
    size_t nlen, vlen;
};

/* Splits text into section and key lines, as Windows reads them: lines are
   trimmed, empty lines and lines starting with ';' are skipped, a section
   header runs from '[' to the last ']', a key line needs a '=' (the first one
   ends the key name, the value keeps any later '='). */
static struct ini_line *parse_ini(const WCHAR *t, size_t n, size_t *count)
{
    struct ini_line *lines = NULL, *l;
    size_t cnt = 0, cap = 0, pos = 0;
    while (pos < n) {
        size_t end = pos, len, k;
        const WCHAR *s;
        while (end < n && t[end] != '\n' && t[end] != '\r') end++;
        len = end - pos;
        s = wtrim(t + pos, &len);
        pos = end + 1;
        if (!len || s[0] == ';') continue;
        if (cnt == cap) {
            l = realloc(lines, (cap = cap ? cap * 2 : 64) * sizeof *lines);
            if (!l) { free(lines); return NULL; }
            lines = l;
        }
        l = &lines[cnt];
        if (s[0] == '[') {
            for (k = len - 1; k > 0 && s[k] != ']'; k--) ;
            if (!k) continue;   /* no ']': not a section header */
            l->section = 1;
            l->name = s + 1;
            l->nlen = k - 1;
            l->value = NULL;
            l->vlen = 0;
        } else {
            for (k = 0; k < len && s[k] != '='; k++) ;
            if (k == len) continue;
            l->section = 0;
            l->nlen = k;
            l->name = wtrim(s, &l->nlen);
            l->vlen = len - k - 1;
            l->value = wtrim(s + k + 1, &l->vlen);
        }
        cnt++;
    }
    *count = cnt;
    if (!lines) lines = malloc(sizeof *lines);
    return lines;
}

/* A string into the caller's buffer, cut to size - 1 characters. */
static int put_string(WCHAR *buf, int size, const WCHAR *s, size_t n)
{
    if (size <= 0) return 0;
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(buf, s, n * sizeof(WCHAR));
    buf[n] = 0;
    return (int)n;
}

/* A list of NUL-terminated strings (len characters with their NULs) and the
   final NUL into the caller's buffer. When it does not fit, the last string is
   cut and followed by two NULs, and size - 2 is returned. */
static int put_list(WCHAR *buf, int size, const WCHAR *list, size_t len)
{
    if (size <= 0) return 0;
    if (size == 1) { buf[0] = 0; return 0; }
    if (len + 1 <= (size_t)size) {
        if (len) memcpy(buf, list, len * sizeof(WCHAR));
        buf[len] = 0;
        return (int)len;
    }
    memcpy(buf, list, (size_t)(size - 2) * sizeof(WCHAR));
    buf[size - 2] = 0;
    buf[size - 1] = 0;
    return size - 2;
}

/* Appends s[0..n) and a NUL to the growing list. */
static int list_add(WCHAR **list, size_t *len, size_t *cap, const WCHAR *s, size_t n)
{
    if (*len + n + 1 > *cap) {
        size_t c = (*len + n + 1) * 2;
        WCHAR *l = realloc(*list, c * sizeof(WCHAR));
        if (!l) return -1;
        *list = l;
        *cap = c;
    }
    memcpy(*list + *len, s, n * sizeof(WCHAR));
    (*list)[*len + n] = 0;
    *len += n + 1;
    return 0;
}

int GetPrivateProfileStringW(const WCHAR *lpAppName, const WCHAR *lpKeyName, const WCHAR *lpDefault,
                             WCHAR *lpReturnedString, int nSize, const WCHAR *lpFileName)
{
    static const WCHAR empty[1] = { 0 };
    const WCHAR *def = lpDefault ? lpDefault : empty;
    size_t deflen = wlen(def), tlen = 0, nlines = 0, i, slen = 0, klen = 0;
    size_t llen = 0, lcap = 0;
    WCHAR *text = NULL, *list = NULL;
    struct ini_line *lines = NULL;
    const WCHAR *sec = lpAppName, *key = lpKeyName;
    int ret = 0, err = 0, found = 0;

    if (!lpReturnedString || nSize <= 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    while (deflen && def[deflen - 1] == ' ') deflen--;   /* as Windows: trailing blanks go */

    /* A file that is missing reads as an empty file. */
    text = lpFileName ? read_ini(lpFileName, &tlen) : NULL;
    if (!text) err = ERROR_FILE_NOT_FOUND;
    else if (!(lines = parse_ini(text, tlen, &nlines))) { err = ERROR_NOT_ENOUGH_MEMORY; goto out; }

    if (sec) { slen = wlen(sec); sec = wtrim(sec, &slen); }
    if (key) { klen = wlen(key); key = wtrim(key, &klen); }

    if (!sec) {
        /* all section names */
        for (i = 0; i < nlines; i++)
            if (lines[i].section && lines[i].nlen && list_add(&list, &llen, &lcap, lines[i].name, lines[i].nlen) < 0) {
                err = ERROR_NOT_ENOUGH_MEMORY;
                goto out;
            }
        ret = put_list(lpReturnedString, nSize, list, llen);
        goto out;
    }

    /* the first section of that name */
    for (i = 0; i < nlines; i++)
        if (lines[i].section && wsame(lines[i].name, lines[i].nlen, sec, slen)) break;
    for (i++; i < nlines && !lines[i].section; i++) {
        if (!key) {
            if (lines[i].nlen && list_add(&list, &llen, &lcap, lines[i].name, lines[i].nlen) < 0) {
                err = ERROR_NOT_ENOUGH_MEMORY;
                goto out;
            }
        } else if (wsame(lines[i].name, lines[i].nlen, key, klen)) {
            const WCHAR *v = lines[i].value;
            size_t vlen = lines[i].vlen;
            if (vlen >= 2 && (v[0] == '"' || v[0] == '\'') && v[vlen - 1] == v[0]) {
                v++;
                vlen -= 2;
            }
            ret = put_string(lpReturnedString, nSize, v, vlen);
            found = 1;
            break;
        }
    }
    if (!key && llen) {
        ret = put_list(lpReturnedString, nSize, list, llen);
        found = 1;
    }
    if (!found) {
        ret = put_string(lpReturnedString, nSize, def, deflen);
        if (!err) err = ERROR_FILE_NOT_FOUND;
    }
out:
    free(list);
    free(lines);
    free(text);
    errno = err;
    return ret;
}

/* ------------------------------------------------------------------------ */
/* Job objects                                                               */
/* ------------------------------------------------------------------------ */

#define JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE 0x2000
#define JobObjectBasicAccountingInformation 1
#define JobObjectExtendedLimitInformation 9

typedef struct {
    int64_t TotalUserTime;
    int64_t TotalKernelTime;
    int64_t ThisPeriodTotalUserTime;
    int64_t ThisPeriodTotalKernelTime;
    uint32_t TotalPageFaultCount;
    uint32_t TotalProcesses;
    uint32_t ActiveProcesses;
    uint32_t TotalTerminatedProcesses;
} JOBOBJECT_BASIC_ACCOUNTING_INFORMATION;

typedef struct {
    int64_t PerProcessUserTimeLimit;
    int64_t PerJobUserTimeLimit;
    uint32_t LimitFlags;
    uintptr_t MinimumWorkingSetSize;
    uintptr_t MaximumWorkingSetSize;
    uint32_t ActiveProcessLimit;
    uintptr_t Affinity;
    uint32_t PriorityClass;
    uint32_t SchedulingClass;
} JOBOBJECT_BASIC_LIMIT_INFORMATION;

typedef struct {
    uint64_t ReadOperationCount;
    uint64_t WriteOperationCount;
    uint64_t OtherOperationCount;
    uint64_t ReadTransferCount;
    uint64_t WriteTransferCount;
    uint64_t OtherTransferCount;
} IO_COUNTERS;

typedef struct {
    JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
    IO_COUNTERS IoInfo;
    uintptr_t ProcessMemoryLimit;
    uintptr_t JobMemoryLimit;
    uintptr_t PeakProcessMemoryUsed;
    uintptr_t PeakJobMemoryUsed;
} JOBOBJECT_EXTENDED_LIMIT_INFORMATION;

/* A process as /proc shows it. */
struct pinfo {
    int pid, ppid;
    unsigned long long start;   /* field 22 of /proc/PID/stat */
    char state;
};

/* A process as a job file holds it. */
struct pstart {
    int pid;
    unsigned long long start;
};

struct jstate {
    unsigned flags, total;
    int np, nh;
    struct pstart *p;           /* processes of the job */
    struct pstart *h;           /* processes holding a handle to it (named jobs) */
};

struct job {
    char *path;                 /* file of a named job; NULL: unnamed, state in st */
    pid_t owner;                /* process that opened the handle */
    struct jstate st;
};

static pthread_mutex_t job_lock = PTHREAD_MUTEX_INITIALIZER;
static struct job **jobs;       /* handle table: handle = (index + 1) * 4 */
static int njobs;

static int read_stat(int pid, struct pinfo *pi)
{
    char path[64], buf[1024], *p, *q;
    ssize_t n;
    int fd, f;
    long long v;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if ((fd = open(path, O_RDONLY | O_CLOEXEC)) < 0) return -1;
    n = read(fd, buf, sizeof buf - 1);
    close(fd);
    if (n <= 0) return -1;
    buf[n] = 0;
    if (!(p = strrchr(buf, ')')) || p[1] != ' ' || !p[2]) return -1;
    p += 2;
    pi->pid = pid;
    pi->state = *p++;
    for (f = 4; f <= 22; f++) {
        v = strtoll(p, &q, 10);
        if (q == p) return -1;
        p = q;
        if (f == 4) pi->ppid = (int)v;
        if (f == 22) pi->start = (unsigned long long)v;
    }
    return 0;
}

static int alive(const struct pinfo *pi)
{
    return pi->state != 'Z' && pi->state != 'X' && pi->state != 'x';
}

static int cmp_pinfo(const void *a, const void *b)
{
    const struct pinfo *x = a, *y = b;
    return (x->pid > y->pid) - (x->pid < y->pid);
}

/* All processes, sorted by pid. */
static struct pinfo *scan_procs(int *count)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    struct pinfo *ps = NULL, *t;
    int n = 0, cap = 0;
    *count = 0;
    if (!d) return NULL;
    while ((e = readdir(d))) {
        char *end;
        long pid = strtol(e->d_name, &end, 10);
        if (*end || pid <= 0) continue;
        if (n == cap) {
            if (!(t = realloc(ps, (cap = cap ? cap * 2 : 256) * sizeof *ps))) break;
            ps = t;
        }
        if (read_stat((int)pid, &ps[n]) == 0) n++;
    }
    closedir(d);
    if (ps) qsort(ps, n, sizeof *ps, cmp_pinfo);
    *count = n;
    return ps;
}

static struct pinfo *find_proc(struct pinfo *ps, int n, int pid)
{
    struct pinfo key;
    key.pid = pid;
    return ps ? bsearch(&key, ps, n, sizeof *ps, cmp_pinfo) : NULL;
}

/* The live process that p names, if any. */
static struct pinfo *live(struct pinfo *ps, int n, const struct pstart *p)
{
    struct pinfo *pi = find_proc(ps, n, p->pid);
    return pi && pi->start == p->start && alive(pi) ? pi : NULL;
}

static int self_id(struct pstart *me)
{
    struct pinfo pi;
    if (read_stat(getpid(), &pi) < 0) return -1;
    me->pid = pi.pid;
    me->start = pi.start;
    return 0;
}

static int has(const struct pstart *a, int n, const struct pstart *p)
{
    int i;
    for (i = 0; i < n; i++)
        if (a[i].pid == p->pid && a[i].start == p->start) return 1;
    return 0;
}

static int push(struct pstart **a, int *n, const struct pstart *p)
{
    struct pstart *t = realloc(*a, (*n + 1) * sizeof **a);
    if (!t) return -1;
    *a = t;
    t[(*n)++] = *p;
    return 0;
}

static void jstate_clear(struct jstate *st)
{
    free(st->p);
    free(st->h);
    memset(st, 0, sizeof *st);
}

/* Brings st->p up to date: the recorded processes still alive (same start
   time, not zombie) and all their live descendants. Returns their number. */
static int refresh(struct jstate *st, struct pinfo *ps, int n)
{
    char *in = calloc(n ? n : 1, 1);
    struct pstart *np = NULL, p;
    int i, k, cnt = 0, changed;
    if (!in) return st->np;
    for (k = 0; k < st->np; k++) {
        struct pinfo *pi = live(ps, n, &st->p[k]);
        if (pi) in[pi - ps] = 1;
    }
    do {
        changed = 0;
        for (i = 0; i < n; i++) {
            struct pinfo *parent;
            if (in[i] || !alive(&ps[i])) continue;
            if ((parent = find_proc(ps, n, ps[i].ppid)) && in[parent - ps]) {
                in[i] = 1;
                changed = 1;
            }
        }
    } while (changed);
    for (i = 0; i < n; i++) {
        if (!in[i]) continue;
        p.pid = ps[i].pid;
        p.start = ps[i].start;
        if (push(&np, &cnt, &p) < 0) break;
        if (!has(st->p, st->np, &p)) st->total++;
    }
    free(in);
    free(st->p);
    st->p = np;
    st->np = cnt;
    return cnt;
}

/* Drops the handle holders that are gone; returns the number left. */
static int live_holders(struct jstate *st, struct pinfo *ps, int n)
{
    int i, k = 0;
    for (i = 0; i < st->nh; i++)
        if (live(ps, n, &st->h[i])) st->h[k++] = st->h[i];
    st->nh = k;
    return k;
}

/* Kills every process of the job: stops them (SIGSTOP) until a scan finds
   them all stopped, so that none can fork a process that escapes, then
   SIGKILL, and waits a little for them to be gone. The caller is killed last
   if it is in the job. Returns 0, or -1 when some process could not be
   signalled. */
static int terminate(struct jstate *st)
{
    struct pinfo *ps;
    pid_t me = getpid();
    int n, k, round, cnt, stopped, failed = 0, self = 0;
    struct timespec pause = { 0, 2 * 1000 * 1000 };

    for (round = 0; round < 250; round++) {
        ps = scan_procs(&n);
        cnt = refresh(st, ps, n);
        stopped = 1;
        for (k = 0; k < cnt; k++) {
            struct pinfo *pi = find_proc(ps, n, st->p[k].pid);
            if (st->p[k].pid == me || (pi && (pi->state == 'T' || pi->state == 't'))) continue;
            stopped = 0;
            kill(st->p[k].pid, SIGSTOP);
        }
        free(ps);
        if (stopped) break;
        nanosleep(&pause, NULL);
    }
    for (k = 0; k < st->np; k++) {
        if (st->p[k].pid == me) { self = 1; continue; }
        if (kill(st->p[k].pid, SIGKILL) < 0 && errno == EPERM) failed = 1;
    }
    if (self) kill(me, SIGKILL);
    for (round = 0; round < 500; round++) {     /* at most about 1 s */
        ps = scan_procs(&n);
        cnt = refresh(st, ps, n);
        free(ps);
        if (!cnt || failed) break;
        nanosleep(&pause, NULL);
    }
    return failed ? -1 : 0;
}

/* --- job files --- */

static const char *boot_id(void)
{
    static char id[64];
    if (!id[0]) {
        int fd = open("/proc/sys/kernel/random/boot_id", O_RDONLY | O_CLOEXEC);
        ssize_t n = fd >= 0 ? read(fd, id, sizeof id - 1) : -1;
        if (fd >= 0) close(fd);
        id[n > 0 ? n : 0] = 0;
        id[strcspn(id, " \n")] = 0;
        if (!id[0]) strcpy(id, "-");
    }
    return id;
}

/* The folder of the job files, made if needed; it must be this user's own
   and not writable by others. */
static int job_dir(char *dir, size_t size)
{
    struct stat sb;
    snprintf(dir, size, "/tmp/neutro-jobs-%u", (unsigned)geteuid());
    if (mkdir(dir, 0700) < 0 && errno != EEXIST) return -1;
    if (lstat(dir, &sb) < 0) return -1;
    if (!S_ISDIR(sb.st_mode) || sb.st_uid != geteuid() || (sb.st_mode & 022)) {
        errno = EACCES;
        return -1;
    }
    return 0;
}

/* The file of the named job; NULL with errno set to a Windows error. */
static char *job_path(const WCHAR *name)
{
    static const char hex[] = "0123456789ABCDEF";
    char dir[64], enc[256], *u = wtoutf8(name), *path;
    size_t o = 0, i, dl;
    if (!u) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    for (i = 0; u[i]; i++) {
        unsigned char c = (unsigned char)u[i];
        if (o + 4 > 240) { free(u); errno = ERROR_FILENAME_EXCED_RANGE; return NULL; }
        if (isalnum(c) || c == '-' || c == '_') {
            enc[o++] = (char)c;
        } else {
            enc[o++] = '%';
            enc[o++] = hex[c >> 4];
            enc[o++] = hex[c & 15];
        }
    }
    enc[o] = 0;
    free(u);
    if (job_dir(dir, sizeof dir) < 0) { errno = win_error(errno); return NULL; }
    dl = strlen(dir);
    if (!(path = malloc(dl + o + 2))) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    memcpy(path, dir, dl);
    path[dl] = '/';
    memcpy(path + dl + 1, enc, o + 1);
    return path;
}

/* Opens and locks the job file; -1 with errno when it cannot (ENOENT: no
   such file and create == 0). */
static int lock_file(const char *path, int create, int how)
{
    int tries;
    for (tries = 0; tries < 100; tries++) {
        struct stat a, b;
        int fd = open(path, (how == LOCK_SH ? O_RDONLY : O_RDWR) | O_CLOEXEC | O_NOFOLLOW | (create ? O_CREAT : 0), 0600);
        if (fd < 0) return -1;
        if (flock(fd, how) < 0) { close(fd); return -1; }
        if (fstat(fd, &a) == 0 && stat(path, &b) == 0 && a.st_ino == b.st_ino && a.st_dev == b.st_dev)
            return fd;
        close(fd);      /* removed while we waited for the lock: again */
    }
    errno = EAGAIN;
    return -1;
}

static void load(int fd, struct jstate *st)
{
    char *buf = NULL, *line, *save;
    size_t len = 0, cap = 0;
    int stale = 0;
    memset(st, 0, sizeof *st);
    lseek(fd, 0, SEEK_SET);
    for (;;) {
        ssize_t r;
        if (len + 1 >= cap) {
            char *b = realloc(buf, cap = cap ? cap * 2 : 4096);
            if (!b) break;
            buf = b;
        }
        r = read(fd, buf + len, cap - len - 1);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        len += (size_t)r;
    }
    if (!buf) return;
    buf[len] = 0;
    for (line = strtok_r(buf, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        struct pstart p;
        char word[64];
        if (sscanf(line, "boot %63s", word) == 1) stale = strcmp(word, boot_id()) != 0;
        else if (sscanf(line, "flags %u", &st->flags) == 1) ;
        else if (sscanf(line, "total %u", &st->total) == 1) ;
        else if (sscanf(line, "p %d %llu", &p.pid, &p.start) == 2) push(&st->p, &st->np, &p);
        else if (sscanf(line, "h %d %llu", &p.pid, &p.start) == 2) push(&st->h, &st->nh, &p);
    }
    free(buf);
    if (stale) {               /* written before the last boot: nothing of it is alive */
        st->np = st->nh = 0;
    }
}

static int save(int fd, const struct jstate *st)
{
    size_t cap = 256 + (size_t)(st->np + st->nh) * 48, len, off = 0;
    char *buf = malloc(cap);
    int i, rc = 0;
    if (!buf) return -1;
    len = (size_t)snprintf(buf, cap, "boot %s\nflags %u\ntotal %u\n", boot_id(), st->flags, st->total);
    for (i = 0; i < st->np; i++) len += (size_t)snprintf(buf + len, cap - len, "p %d %llu\n", st->p[i].pid, st->p[i].start);
    for (i = 0; i < st->nh; i++) len += (size_t)snprintf(buf + len, cap - len, "h %d %llu\n", st->h[i].pid, st->h[i].start);
    while (off < len) {
        ssize_t w = pwrite(fd, buf + off, len - off, (off_t)off);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) { rc = -1; break; }
        off += (size_t)w;
    }
    if (rc == 0 && ftruncate(fd, (off_t)len) < 0) rc = -1;
    free(buf);
    return rc;
}

/* --- handles --- */

static struct job *get_job(HANDLE h)
{
    uintptr_t v = (uintptr_t)h;
    if (!v || (v & 3) || v / 4 > (uintptr_t)njobs) return NULL;
    return jobs[v / 4 - 1];
}

static HANDLE add_job(struct job *j)
{
    int i;
    for (i = 0; i < njobs && jobs[i]; i++) ;
    if (i == njobs) {
        struct job **t = realloc(jobs, (njobs + 1) * sizeof *jobs);
        if (!t) return NULL;
        jobs = t;
        njobs++;
    }
    jobs[i] = j;
    return (HANDLE)(uintptr_t)((i + 1) * 4);
}

/* The state of a job, locked when it is in a file: *fd is the file or -1. */
static struct jstate *job_begin(struct job *j, struct jstate *fst, int *fd)
{
    *fd = -1;
    if (!j->path) return &j->st;
    if ((*fd = lock_file(j->path, 1, LOCK_EX)) < 0) return NULL;
    load(*fd, fst);
    return fst;
}

static void job_end(struct jstate *st, int fd)
{
    if (fd < 0) return;
    save(fd, st);
    jstate_clear(st);
    close(fd);
}

/* Creates or opens the named job, adding this process as a holder. */
static HANDLE open_named(const WCHAR *name, int create, int *err)
{
    struct jstate st;
    struct pstart me;
    struct pinfo *ps;
    struct job *j;
    HANDLE h = NULL;
    char *path = job_path(name);
    int fd, n, exists;

    if (!path) { *err = errno; return NULL; }
    if ((fd = lock_file(path, create, LOCK_EX)) < 0) {
        *err = win_error(errno);
        free(path);
        return NULL;
    }
    load(fd, &st);
    ps = scan_procs(&n);
    exists = refresh(&st, ps, n) > 0;
    exists = live_holders(&st, ps, n) > 0 || exists;
    free(ps);
    if (!exists && !create) {
        /* what is left of a job that ended while nobody held it */
        unlink(path);
        *err = ERROR_FILE_NOT_FOUND;
    } else if (self_id(&me) < 0 || !(j = calloc(1, sizeof *j))) {
        *err = ERROR_NOT_ENOUGH_MEMORY;
    } else {
        if (!exists) {
            jstate_clear(&st);
            *err = 0;
        } else {
            *err = create ? ERROR_ALREADY_EXISTS : 0;
        }
        j->path = path;
        j->owner = getpid();
        if (push(&st.h, &st.nh, &me) < 0 || !(h = add_job(j))) {
            free(j);
            *err = ERROR_NOT_ENOUGH_MEMORY;
        } else {
            save(fd, &st);
            path = NULL;
        }
    }
    jstate_clear(&st);
    close(fd);
    free(path);
    return h;
}

HANDLE CreateJobObjectW(void *lpJobAttributes, const WCHAR *lpName)
{
    HANDLE h = NULL;
    int err = 0;
    (void)lpJobAttributes;
    pthread_mutex_lock(&job_lock);
    if (lpName && lpName[0]) {
        h = open_named(lpName, 1, &err);
    } else {
        struct job *j = calloc(1, sizeof *j);
        if (j) j->owner = getpid();
        if (!j || !(h = add_job(j))) {
            free(j);
            err = ERROR_NOT_ENOUGH_MEMORY;
        }
    }
    pthread_mutex_unlock(&job_lock);
    errno = err;
    return h;
}

HANDLE OpenJobObjectW(uint32_t dwDesiredAccess, BOOL bInheritHandles, const WCHAR *lpName)
{
    HANDLE h = NULL;
    int err = ERROR_INVALID_PARAMETER;
    (void)dwDesiredAccess;
    (void)bInheritHandles;
    pthread_mutex_lock(&job_lock);
    if (lpName && lpName[0]) h = open_named(lpName, 0, &err);
    pthread_mutex_unlock(&job_lock);
    errno = err;
    return h;
}

/* Adds the processes of the job file path to *all (shared lock). */
static void add_file_procs(const char *path, struct pstart **all, int *n)
{
    struct jstate st;
    int fd = lock_file(path, 0, LOCK_SH), i;
    if (fd < 0) return;
    load(fd, &st);
    close(fd);
    for (i = 0; i < st.np; i++) push(all, n, &st.p[i]);
    jstate_clear(&st);
}

BOOL AssignProcessToJobObject(HANDLE hJob, HANDLE hProcess)
{
    struct job *j;
    struct jstate fst, *st;
    struct pinfo *ps = NULL, *best = NULL;
    struct pstart *all = NULL, p;
    char dir[64], path[400];
    int n = 0, nall = 0, i, fd, err = 0;
    pid_t me = getpid();
    DIR *d;
    struct dirent *e;
    (void)hProcess;     /* Mono's Process.Handle: not a pid */

    pthread_mutex_lock(&job_lock);
    if (!(j = get_job(hJob))) { err = ERROR_INVALID_HANDLE; goto out; }

    /* the processes already in a job: this process's unnamed jobs, the job files */
    for (i = 0; i < njobs; i++)
        if (jobs[i] && !jobs[i]->path)
            for (fd = 0; fd < jobs[i]->st.np; fd++) push(&all, &nall, &jobs[i]->st.p[fd]);
    if (job_dir(dir, sizeof dir) == 0 && (d = opendir(dir))) {
        while ((e = readdir(d))) {
            if (e->d_name[0] == '.') continue;
            snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
            add_file_procs(path, &all, &nall);
        }
        closedir(d);
    }

    /* the newest live child of this process in no job */
    ps = scan_procs(&n);
    for (i = 0; i < n; i++) {
        if (ps[i].ppid != me || !alive(&ps[i])) continue;
        p.pid = ps[i].pid;
        p.start = ps[i].start;
        if (has(all, nall, &p)) continue;
        if (!best || ps[i].start > best->start || (ps[i].start == best->start && ps[i].pid > best->pid)) best = &ps[i];
    }
    if (!best) { err = ERROR_INVALID_HANDLE; goto out; }

    if (!(st = job_begin(j, &fst, &fd))) { err = win_error(errno); goto out; }
    p.pid = best->pid;
    p.start = best->start;
    refresh(st, ps, n);
    if (!has(st->p, st->np, &p)) {
        if (push(&st->p, &st->np, &p) < 0) err = ERROR_NOT_ENOUGH_MEMORY;
        else st->total++;
    }
    job_end(st, fd);
out:
    free(ps);
    free(all);
    pthread_mutex_unlock(&job_lock);
    errno = err;
    return err == 0;
}

BOOL TerminateJobObject(HANDLE hJob, uint32_t uExitCode)
{
    struct job *j;
    struct jstate fst, *st;
    int fd, err = 0;
    (void)uExitCode;    /* a process killed by a signal has no exit code */
    pthread_mutex_lock(&job_lock);
    if (!(j = get_job(hJob))) err = ERROR_INVALID_HANDLE;
    else if (!(st = job_begin(j, &fst, &fd))) err = win_error(errno);
    else {
        if (terminate(st) < 0) err = ERROR_ACCESS_DENIED;
        job_end(st, fd);
    }
    pthread_mutex_unlock(&job_lock);
    errno = err;
    return err == 0;
}

BOOL QueryInformationJobObject(HANDLE hJob, int infoClass, void *info, uint32_t infoLength, uint32_t *returnLength)
{
    JOBOBJECT_BASIC_ACCOUNTING_INFORMATION *ai = info;
    struct job *j;
    struct jstate fst, *st;
    struct pinfo *ps;
    int fd, n, err = 0;
    pthread_mutex_lock(&job_lock);
    if (!(j = get_job(hJob))) err = ERROR_INVALID_HANDLE;
    else if (infoClass != JobObjectBasicAccountingInformation || !info) err = ERROR_INVALID_PARAMETER;
    else if (infoLength < sizeof *ai) err = ERROR_BAD_LENGTH;
    else if (!(st = job_begin(j, &fst, &fd))) err = win_error(errno);
    else {
        memset(ai, 0, sizeof *ai);
        ps = scan_procs(&n);
        ai->ActiveProcesses = (uint32_t)refresh(st, ps, n);
        ai->TotalProcesses = st->total;
        free(ps);
        job_end(st, fd);
        if (returnLength) *returnLength = sizeof *ai;
    }
    pthread_mutex_unlock(&job_lock);
    errno = err;
    return err == 0;
}

BOOL SetInformationJobObject(HANDLE hJob, int infoClass, const void *info, uint32_t infoLength)
{
    const JOBOBJECT_EXTENDED_LIMIT_INFORMATION *li = info;
    struct job *j;
    struct jstate fst, *st;
    int fd, err = 0;
    pthread_mutex_lock(&job_lock);
    if (!(j = get_job(hJob))) err = ERROR_INVALID_HANDLE;
    else if (infoClass != JobObjectExtendedLimitInformation || !info) err = ERROR_INVALID_PARAMETER;
    else if (infoLength < sizeof *li) err = ERROR_BAD_LENGTH;
    else if (!(st = job_begin(j, &fst, &fd))) err = win_error(errno);
    else {
        st->flags = li->BasicLimitInformation.LimitFlags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        job_end(st, fd);
    }
    pthread_mutex_unlock(&job_lock);
    errno = err;
    return err == 0;
}

/* Closes a job handle: the last handle to a kill-on-close job kills its
   processes; a named job with no handle and no process left is removed. */
static void close_job(struct job *j)
{
    if (!j->path) {
        if (j->st.flags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE) terminate(&j->st);
    } else {
        int fd = lock_file(j->path, 0, LOCK_EX);
        if (fd >= 0) {
            struct jstate st;
            struct pstart me;
            struct pinfo *ps;
            int n, i, holders, active;
            load(fd, &st);
            if (self_id(&me) == 0)
                for (i = 0; i < st.nh; i++)
                    if (st.h[i].pid == me.pid && st.h[i].start == me.start) {
                        st.h[i] = st.h[--st.nh];
                        break;
                    }
            ps = scan_procs(&n);
            holders = live_holders(&st, ps, n);
            active = refresh(&st, ps, n);
            free(ps);
            if (!holders && active && (st.flags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE)) {
                terminate(&st);
                active = st.np;
            }
            if (!holders && !active) unlink(j->path);
            else save(fd, &st);
            jstate_clear(&st);
            close(fd);
        }
    }
    free(j->path);
    jstate_clear(&j->st);
    free(j);
}

BOOL CloseHandle(HANDLE hObject)
{
    struct job *j;
    int err = 0;
    pthread_mutex_lock(&job_lock);
    if (!(j = get_job(hObject))) {
        err = ERROR_INVALID_HANDLE;
    } else {
        jobs[(uintptr_t)hObject / 4 - 1] = NULL;
        if (j->owner == getpid()) close_job(j);
        else { free(j->path); jstate_clear(&j->st); free(j); }
    }
    pthread_mutex_unlock(&job_lock);
    errno = err;
    return err == 0;
}

/* A process that exits closes its handles, as on Windows (a normal exit
   only; a forked copy of the process closes nothing). */
__attribute__((destructor)) static void close_all(void)
{
    int i;
    if (pthread_mutex_trylock(&job_lock) != 0) return;
    for (i = 0; i < njobs; i++)
        if (jobs[i] && jobs[i]->owner == getpid()) {
            close_job(jobs[i]);
            jobs[i] = NULL;
        }
    pthread_mutex_unlock(&job_lock);
}
