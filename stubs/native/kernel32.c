/*
 * Stand-in for kernel32.dll, for Mono on Linux (each program's .config maps
 * kernel32.dll to this libkernel32.so with a dllmap). Only the functions the
 * Neutro code calls through P/Invoke:
 *   GetPrivateProfileStringW   src/NeutroAgent/IniFile.cs
 *   CreateJobObjectW, OpenJobObjectW, AssignProcessToJobObject,
 *   TerminateJobObject, QueryInformationJobObject, SetInformationJobObject,
 *   CloseHandle                src/NeutroAgent/JobObject.cs
 *                              (and src/Spikes/tests/SpikeCreateJobObject.cs)
 *   SetHandleInformation       src/Spikes/tests/ForkAndSockets.cs
 * Mono gives errno to Marshal.GetLastWin32Error(), so errno is set to the
 * Windows error number where the callers look at it.
 *
 * INI files are read as UTF-8. Lines are trimmed; a line starting with ';' is a
 * comment; [name] starts a section; name=value is a key (the first '=' ends
 * the name). Names compare case-insensitively (ASCII); only the first section
 * of a name is read. Section and key lists are strings each ended by a NUL,
 * with one more NUL after the last.
 *
 * Job objects (named ones only; every caller gives a name). A job is the
 * processes assigned to it and all their descendants, found in /proc by parent
 * links. It is kept in the file /tmp/neutro-jobs-<euid>/<name, each byte other
 * than [A-Za-z0-9_-] written %XX>, so that another process (the agent started
 * again) can open it by name: its flags, the number of processes it ever had,
 * and its processes as pid + start time (field 22 of /proc/PID/stat: a reused
 * pid is not taken for the old process). Descendants seen are written down, so
 * that those orphaned later (reparented to init) still count and get killed.
 * A job exists while it has live processes or this process holds a handle to
 * it; its file goes when its processes have all ended, or when this process
 * closes its last handle to a job that never had any. A mutex serializes the
 * calls of the process's threads; a job file is replaced whole (rename), so
 * other processes never read half of one.
 * - AssignProcessToJobObject: Mono's Process.Handle is no pid, so it is
 *   ignored; the process assigned is the newest child of the caller that is in
 *   no job yet (the agent assigns right after starting the process).
 * - TerminateJobObject kills (SIGKILL) the processes of the job, again until
 *   none is left; the exit code asked for cannot be given to a killed process.
 * - Of the limits only JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE is kept: the job's
 *   processes are killed when this process closes its last handle to the job.
 *
 * SetHandleInformation: the handle is a file descriptor; HANDLE_FLAG_INHERIT
 * is the opposite of its FD_CLOEXEC (HANDLE_FLAG_PROTECT_FROM_CLOSE has no
 * counterpart and is ignored).
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef void *HANDLE;

/* UTF-16 -> UTF-8, for file names; to be freed. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0, o = 0;
    char *r;
    while (s[n]) n++;
    r = malloc(n * 3 + 1);
    for (; *s; s++) {
        unsigned c = *s;
        if (c < 0x80) {
            r[o++] = (char)c;
            continue;
        }
        if (c < 0x800) {
            r[o++] = (char)(0xC0 | c >> 6);
        } else {
            r[o++] = (char)(0xE0 | c >> 12);
            r[o++] = (char)(0x80 | (c >> 6 & 0x3F));
        }
        r[o++] = (char)(0x80 | (c & 0x3F));
    }
    r[o] = 0;
    return r;
}

/* ------------------------------------------------------------------------ */
/* GetPrivateProfileStringW                                                  */
/* ------------------------------------------------------------------------ */

/* The file as UTF-16 (*n characters), or NULL when it cannot be read. */
static WCHAR *read_ini(const WCHAR *name, size_t *n)
{
    char *path = utf8(name);
    FILE *f = fopen(path, "rb");
    unsigned char *b;
    WCHAR *w;
    size_t len, i = 0;
    free(path);
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    len = (size_t)ftell(f);
    rewind(f);
    b = malloc(len + 1);
    w = malloc((len + 1) * sizeof *w);
    len = fread(b, 1, len, f);
    fclose(f);
    *n = 0;
    while (i < len) {
        unsigned c = b[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && i < len; more--) c = c << 6 | (b[i++] & 0x3F);
        if (c >= 0x10000) {     /* surrogate pair */
            w[(*n)++] = (WCHAR)(0xD7C0 + (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        w[(*n)++] = (WCHAR)c;
    }
    free(b);
    return w;
}

/* Trims blanks around s[0..*n); returns the new start. */
static const WCHAR *trim(const WCHAR *s, size_t *n)
{
    while (*n && (s[0] == ' ' || s[0] == '\t')) s++, (*n)--;
    while (*n && (s[*n - 1] == ' ' || s[*n - 1] == '\t' || s[*n - 1] == '\r')) (*n)--;
    return s;
}

static WCHAR lower(WCHAR c)
{
    return c >= 'A' && c <= 'Z' ? c + 32 : c;
}

/* Whether s[0..n) is the string name, ignoring case. */
static int same(const WCHAR *s, size_t n, const WCHAR *name)
{
    size_t i;
    for (i = 0; i < n; i++)
        if (!name[i] || lower(s[i]) != lower(name[i])) return 0;
    return !name[n];
}

/* A string cut to size - 1 characters and its NUL into buf; its length. */
static int put(WCHAR *buf, int size, const WCHAR *s, size_t n)
{
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(buf, s, n * sizeof *s);
    buf[n] = 0;
    return (int)n;
}

/* Adds s[0..n) and its NUL to the list in buf, leaving room for the final NUL
   (a list that does not fit ends with the last string cut and two NULs). */
static void list_add(WCHAR *buf, int size, int *len, const WCHAR *s, size_t n)
{
    size_t i;
    for (i = 0; i <= n && *len < size - 2; i++) buf[(*len)++] = i < n ? s[i] : 0;
}

/* section NULL: the list of the sections; key NULL: the list of the keys of
   the section; else the value of the key, or the default. */
int GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                             WCHAR *buf, int size, const WCHAR *file)
{
    static const WCHAR empty[1] = { 0 };
    size_t n = 0, pos = 0, len, i;
    WCHAR *text;
    const WCHAR *s;
    int out = 0, in_section = 0;

    if (size < 1) return 0;
    text = read_ini(file, &n);      /* a missing file reads as an empty one */
    while (pos < n) {
        for (s = text + pos, len = 0; pos + len < n && s[len] != '\n'; len++) ;
        pos += len + 1;
        s = trim(s, &len);
        if (!len || s[0] == ';') continue;
        if (s[0] == '[') {
            for (i = len - 1; i && s[i] != ']'; i--) ;
            if (!i) continue;                   /* no ']': no section */
            if (!section) list_add(buf, size, &out, s + 1, i - 1);
            else if (in_section) break;         /* past the first section of that name */
            else in_section = same(s + 1, i - 1, section);
        } else if (in_section) {
            const WCHAR *v;
            size_t vlen;
            for (i = 0; i < len && s[i] != '='; i++) ;
            if (i == len) continue;             /* no '=': no key */
            vlen = len - i - 1;
            v = trim(s + i + 1, &vlen);
            s = trim(s, &i);
            if (!key) {
                list_add(buf, size, &out, s, i);
            } else if (same(s, i, key)) {
                out = put(buf, size, v, vlen);
                free(text);
                return out;
            }
        }
    }
    free(text);
    if (section && key) {
        if (!def) def = empty;
        for (len = 0; def[len]; len++) ;
        return put(buf, size, def, len);
    }
    buf[out] = 0;
    if (out == size - 2) buf[out + 1] = 0;
    return out;
}

/* ------------------------------------------------------------------------ */
/* Job objects                                                               */
/* ------------------------------------------------------------------------ */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE 0x2000
#define JobObjectBasicAccountingInformation 1
#define JobObjectExtendedLimitInformation 9

typedef struct {
    int64_t TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
    uint32_t TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
} JOBOBJECT_BASIC_ACCOUNTING_INFORMATION;

/* The start of JOBOBJECT_EXTENDED_LIMIT_INFORMATION (its
   JOBOBJECT_BASIC_LIMIT_INFORMATION), as far as LimitFlags. */
typedef struct {
    int64_t PerProcessUserTimeLimit, PerJobUserTimeLimit;
    uint32_t LimitFlags;
} JOBOBJECT_LIMIT_FLAGS;

struct proc {                   /* a live process */
    int pid, ppid;
    unsigned long long start;
};

struct job {                    /* what a job file holds */
    unsigned flags, total;
    int n;
    struct proc *p;             /* its processes (ppid unused) */
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **handles;          /* handle h: the job file handles[h - 1] */
static int nhandles;

static int by_pid(const void *a, const void *b)
{
    return ((const struct proc *)a)->pid - ((const struct proc *)b)->pid;
}

/* All live (not zombie) processes, sorted by pid. */
static struct proc *scan(int *n)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    struct proc *ps = NULL;
    int cap = 0;
    *n = 0;
    while ((e = readdir(d))) {
        char path[64], line[512], state, *p = NULL;
        int pid = atoi(e->d_name);
        FILE *f;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/stat", pid);
        if (!(f = fopen(path, "r"))) continue;
        if (fgets(line, sizeof line, f)) p = strrchr(line, ')');
        fclose(f);
        if (*n == cap) ps = realloc(ps, (cap += 256) * sizeof *ps);
        /* after "pid (name) ": state, ppid, 17 fields, start time */
        if (p && sscanf(p + 2, "%c %d %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %llu",
                        &state, &ps[*n].ppid, &ps[*n].start) == 3 && state != 'Z' && state != 'X') {
            ps[*n].pid = pid;
            (*n)++;
        }
    }
    closedir(d);
    qsort(ps, (size_t)*n, sizeof *ps, by_pid);
    return ps;
}

static struct proc *find(struct proc *ps, int n, int pid)
{
    struct proc key = { pid, 0, 0 };
    return bsearch(&key, ps, (size_t)n, sizeof *ps, by_pid);
}

static int has(const struct job *j, const struct proc *p)
{
    int i;
    for (i = 0; i < j->n; i++)
        if (j->p[i].pid == p->pid && j->p[i].start == p->start) return 1;
    return 0;
}

static void add(struct job *j, const struct proc *p)
{
    j->p = realloc(j->p, (size_t)(j->n + 1) * sizeof *j->p);
    j->p[j->n++] = *p;
}

/* Brings the job up to date with /proc: its processes written down that still
   live and all their live descendants. Returns their number. */
static int update(struct job *j)
{
    int n, i, more = 1;
    struct proc *ps = scan(&n);
    char *in = calloc((size_t)n + 1, 1);
    struct job old = *j;
    for (i = 0; i < old.n; i++) {
        struct proc *p = find(ps, n, old.p[i].pid);
        if (p && p->start == old.p[i].start) in[p - ps] = 1;
    }
    while (more) {      /* children may have lower pids than their parents */
        more = 0;
        for (i = 0; i < n; i++) {
            struct proc *parent = find(ps, n, ps[i].ppid);
            if (!in[i] && parent && in[parent - ps]) in[i] = more = 1;
        }
    }
    j->n = 0;
    j->p = NULL;
    for (i = 0; i < n; i++) {
        if (!in[i]) continue;
        if (!has(&old, &ps[i])) j->total++;
        add(j, &ps[i]);
    }
    free(old.p);
    free(in);
    free(ps);
    return j->n;
}

/* Reads a job file; an empty job when there is none. */
static void load(const char *path, struct job *j)
{
    FILE *f = fopen(path, "r");
    struct proc p = { 0, 0, 0 };
    memset(j, 0, sizeof *j);
    if (!f) return;
    if (fscanf(f, "flags %u total %u", &j->flags, &j->total) == 2)
        while (fscanf(f, "%d %llu", &p.pid, &p.start) == 2) add(j, &p);
    fclose(f);
}

/* Writes a job file; removes it instead when the job's processes have all ended. */
static void save(const char *path, const struct job *j)
{
    char tmp[512];
    FILE *f;
    int i;
    if (!j->n && j->total) {
        unlink(path);
        return;
    }
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    if (!(f = fopen(tmp, "w"))) return;
    fprintf(f, "flags %u\ntotal %u\n", j->flags, j->total);
    for (i = 0; i < j->n; i++) fprintf(f, "%d %llu\n", j->p[i].pid, j->p[i].start);
    fclose(f);
    rename(tmp, path);
}

/* Kills the job's processes, again until none is left (at most about 1 s). */
static void kill_all(struct job *j)
{
    struct timespec pause = { 0, 10 * 1000 * 1000 };
    int round, k;
    for (round = 0; round < 100 && (k = update(j)) > 0; round++) {
        while (k--) kill(j->p[k].pid, SIGKILL);
        nanosleep(&pause, NULL);
    }
}

static const char *job_dir(void)
{
    static char dir[64];
    snprintf(dir, sizeof dir, "/tmp/neutro-jobs-%u", (unsigned)geteuid());
    mkdir(dir, 0700);
    return dir;
}

/* The job file of a name; to be freed. */
static char *job_file(const WCHAR *name)
{
    char *u = utf8(name), *path = malloc(strlen(u) * 3 + 80), *o;
    const unsigned char *c;
    o = path + sprintf(path, "%s/", job_dir());
    for (c = (const unsigned char *)u; *c; c++) {
        if ((*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9') || *c == '-' || *c == '_')
            *o++ = (char)*c;
        else
            o += sprintf(o, "%%%02X", *c);
    }
    *o = 0;
    free(u);
    return path;
}

/* The job file of a handle, or NULL. */
static char *job_of(HANDLE h)
{
    uintptr_t i = (uintptr_t)h;
    return i >= 1 && i <= (uintptr_t)nhandles ? handles[i - 1] : NULL;
}

/* Whether this process holds a handle to the job of that file. */
static int held(const char *path)
{
    int i;
    for (i = 0; i < nhandles; i++)
        if (handles[i] && !strcmp(handles[i], path)) return 1;
    return 0;
}

static HANDLE open_job(const WCHAR *name, int create)
{
    struct job j;
    char *path;
    int i, exists, err = 0;
    HANDLE h = NULL;
    if (!name || !name[0]) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    pthread_mutex_lock(&lock);
    path = job_file(name);
    load(path, &j);
    exists = update(&j) > 0 || held(path);
    if (!exists && !create) {
        unlink(path);           /* what is left of an ended job */
        free(path);
        err = ERROR_FILE_NOT_FOUND;
    } else {
        if (!exists) j.flags = j.total = 0;
        else if (create) err = ERROR_ALREADY_EXISTS;
        save(path, &j);
        for (i = 0; i < nhandles && handles[i]; i++) ;
        if (i == nhandles) handles = realloc(handles, (size_t)++nhandles * sizeof *handles);
        handles[i] = path;
        h = (HANDLE)(uintptr_t)(i + 1);
    }
    free(j.p);
    pthread_mutex_unlock(&lock);
    errno = err;
    return h;
}

HANDLE CreateJobObjectW(void *lpJobAttributes, const WCHAR *lpName)
{
    (void)lpJobAttributes;
    return open_job(lpName, 1);
}

HANDLE OpenJobObjectW(uint32_t dwDesiredAccess, BOOL bInheritHandles, const WCHAR *lpName)
{
    (void)dwDesiredAccess;
    (void)bInheritHandles;
    return open_job(lpName, 0);
}

BOOL AssignProcessToJobObject(HANDLE hJob, HANDLE hProcess)
{
    struct job j, all = { 0, 0, 0, NULL };
    struct proc *ps, *child = NULL;
    char *path, file[512];
    int n, i, ok = 0;
    DIR *d;
    struct dirent *e;
    (void)hProcess;     /* Mono's Process.Handle: no pid */
    pthread_mutex_lock(&lock);
    if ((path = job_of(hJob))) {
        /* the processes in a job: those of every job file */
        d = opendir(job_dir());
        while ((e = readdir(d))) {
            if (strchr(e->d_name, '.')) continue;       /* ".", "..", files being written */
            snprintf(file, sizeof file, "%s/%s", job_dir(), e->d_name);
            load(file, &j);
            for (i = 0; i < j.n; i++) add(&all, &j.p[i]);
            free(j.p);
        }
        closedir(d);
        ps = scan(&n);
        for (i = 0; i < n; i++)         /* ps is sorted by pid: a tie goes to the higher pid */
            if (ps[i].ppid == getpid() && !has(&all, &ps[i]) && (!child || ps[i].start >= child->start)) child = &ps[i];
        if (child) {
            load(path, &j);
            update(&j);
            add(&j, child);
            j.total++;
            save(path, &j);
            free(j.p);
            ok = 1;
        }
        free(ps);
        free(all.p);
    }
    pthread_mutex_unlock(&lock);
    errno = ok ? 0 : ERROR_INVALID_HANDLE;
    return ok;
}

BOOL TerminateJobObject(HANDLE hJob, uint32_t uExitCode)
{
    struct job j;
    char *path;
    (void)uExitCode;
    pthread_mutex_lock(&lock);
    if ((path = job_of(hJob))) {
        load(path, &j);
        kill_all(&j);
        save(path, &j);
        free(j.p);
    }
    pthread_mutex_unlock(&lock);
    errno = path ? 0 : ERROR_INVALID_HANDLE;
    return path != NULL;
}

BOOL QueryInformationJobObject(HANDLE hJob, int infoClass, void *info, uint32_t infoLength, uint32_t *returnLength)
{
    JOBOBJECT_BASIC_ACCOUNTING_INFORMATION *ai = info;
    struct job j;
    char *path;
    int err = 0;
    (void)infoLength;
    (void)returnLength;
    pthread_mutex_lock(&lock);
    if (!(path = job_of(hJob))) {
        err = ERROR_INVALID_HANDLE;
    } else if (infoClass != JobObjectBasicAccountingInformation) {
        err = ERROR_INVALID_PARAMETER;
    } else {
        memset(ai, 0, sizeof *ai);
        load(path, &j);
        ai->ActiveProcesses = (uint32_t)update(&j);
        ai->TotalProcesses = j.total;
        save(path, &j);
        free(j.p);
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return !err;
}

BOOL SetInformationJobObject(HANDLE hJob, int infoClass, const void *info, uint32_t infoLength)
{
    const JOBOBJECT_LIMIT_FLAGS *li = info;
    struct job j;
    char *path;
    int err = 0;
    (void)infoLength;
    pthread_mutex_lock(&lock);
    if (!(path = job_of(hJob))) {
        err = ERROR_INVALID_HANDLE;
    } else if (infoClass != JobObjectExtendedLimitInformation) {
        err = ERROR_INVALID_PARAMETER;
    } else {
        load(path, &j);
        j.flags = li->LimitFlags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        save(path, &j);
        free(j.p);
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return !err;
}

/* The last handle of this process to a job: kills its processes if the job is
   kill-on-close; its file goes when it has no process left. */
BOOL CloseHandle(HANDLE hObject)
{
    struct job j;
    char *path;
    int ok;
    pthread_mutex_lock(&lock);
    if ((ok = (path = job_of(hObject)) != NULL)) {
        handles[(uintptr_t)hObject - 1] = NULL;
        if (!held(path)) {
            load(path, &j);
            if (j.flags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE) kill_all(&j);
            if (update(&j) > 0) save(path, &j);
            else unlink(path);
            free(j.p);
        }
        free(path);
    }
    pthread_mutex_unlock(&lock);
    errno = ok ? 0 : ERROR_INVALID_HANDLE;
    return ok;
}

#define HANDLE_FLAG_INHERIT 1

BOOL SetHandleInformation(HANDLE hObject, uint32_t dwMask, uint32_t dwFlags)
{
    int fd = (int)(intptr_t)hObject, flags = fcntl(fd, F_GETFD);
    if (flags >= 0 && (dwMask & HANDLE_FLAG_INHERIT))
        flags = fcntl(fd, F_SETFD, dwFlags & HANDLE_FLAG_INHERIT ? flags & ~FD_CLOEXEC : flags | FD_CLOEXEC);
    errno = flags < 0 ? ERROR_INVALID_HANDLE : 0;
    return flags >= 0;
}
