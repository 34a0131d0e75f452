/*
 * Stand-in for the Windows kernel32 calls that Mono lacks (not Windows itself): loaded with
 * LD_PRELOAD, because Mono sends every kernel32 call to its own process.
 * - Job object calls accept and succeed (nothing here ends child processes with the program).
 * - Toolhelp32 process snapshots come from /proc: PID, parent PID and image name (basename of
 *   /proc/PID/exe, or for a Mono process the .exe argument it runs); zombies are left out.
 * - GetFileInformationByHandle: fstat of the fd (volume = st_dev, index = st_ino).
 * - SetFileInformationByHandle with FileDispositionInfo: unlinks the fd's path.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;

typedef struct { uint32_t lo, hi; } FILETIME;
typedef struct {
    uint32_t attr;
    FILETIME created, accessed, written;
    uint32_t volume, size_hi, size_lo, links, index_hi, index_lo;
} BY_HANDLE_FILE_INFORMATION;

#define SNAP_MAGIC 0x51564B53u
typedef struct { uint32_t magic; int count, next; PROCESSENTRY32W *items; } Snapshot;

void *CreateJobObjectW(void *attributes, const WCHAR *name) { (void)attributes; (void)name; return (void *)(intptr_t)0x4A4F42; }
BOOL SetInformationJobObject(void *job, int cls, void *info, uint32_t size) { (void)job; (void)cls; (void)info; (void)size; return 1; }
BOOL AssignProcessToJobObject(void *job, void *process) { (void)job; (void)process; return 1; }
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

BOOL CloseHandle(void *h)
{
    Snapshot *s = (Snapshot *)h;
    if (s != NULL && (intptr_t)h > 0x10000 && s->magic == SNAP_MAGIC) { s->magic = 0; free(s->items); free(s); }
    return 1;
}

/* Reads a whole small /proc file; returns its length or -1. */
static int read_file(const char *path, char *buf, int size)
{
    int fd = open(path, O_RDONLY), n = 0, r;
    if (fd < 0) return -1;
    while (n < size - 1 && (r = (int)read(fd, buf + n, size - 1 - n)) > 0) n += r;
    close(fd);
    buf[n] = 0;
    return n;
}

static const char *base_name(const char *p) { const char *s = strrchr(p, '/'); return s ? s + 1 : p; }

static int ends_with_exe(const char *s)
{
    size_t n = strlen(s);
    return n > 4 && strcasecmp(s + n - 4, ".exe") == 0;
}

/* Image name of one process: the exe's basename, or for Mono the .exe it runs. */
static void image_name(const char *pid, const char *comm, char *out, size_t size)
{
    char path[64], exe[4096], cmd[8192];
    ssize_t n;
    snprintf(out, size, "%s", comm);
    snprintf(path, sizeof path, "/proc/%s/exe", pid);
    if ((n = readlink(path, exe, sizeof exe - 1)) <= 0) return;
    exe[n] = 0;
    snprintf(out, size, "%s", base_name(exe));
    if (strncmp(out, "mono", 4) != 0) return;
    snprintf(path, sizeof path, "/proc/%s/cmdline", pid);
    int len = read_file(path, cmd, sizeof cmd);
    for (int i = 0; i < len; i += (int)strlen(cmd + i) + 1)
        if (ends_with_exe(cmd + i)) { snprintf(out, size, "%s", base_name(cmd + i)); return; }
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    DIR *d = opendir("/proc");
    if (d == NULL) return (void *)(intptr_t)-1;
    Snapshot *s = calloc(1, sizeof *s);
    int cap = 256;
    s->magic = SNAP_MAGIC;
    s->items = calloc(cap, sizeof *s->items);
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        char path[64], stat[1024], comm[256], name[512];
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        if (read_file(path, stat, sizeof stat) <= 0) continue;
        char *open_paren = strchr(stat, '('), *close_paren = strrchr(stat, ')');
        if (open_paren == NULL || close_paren == NULL) continue;
        char state = 0; int ppid = 0;
        if (sscanf(close_paren + 1, " %c %d", &state, &ppid) != 2 || state == 'Z' || state == 'X') continue;
        snprintf(comm, sizeof comm, "%.*s", (int)(close_paren - open_paren - 1), open_paren + 1);
        image_name(e->d_name, comm, name, sizeof name);
        if (s->count == cap) { cap *= 2; s->items = realloc(s->items, cap * sizeof *s->items); }
        PROCESSENTRY32W *p = &s->items[s->count++];
        memset(p, 0, sizeof *p);
        p->dwSize = sizeof *p;
        p->th32ProcessID = (uint32_t)atoi(e->d_name);
        p->th32ParentProcessID = (uint32_t)ppid;
        p->cntThreads = 1;
        for (int i = 0; i < 259 && name[i]; i++) p->szExeFile[i] = (unsigned char)name[i];
    }
    closedir(d);
    return s;
}

static BOOL next_entry(void *h, PROCESSENTRY32W *out)
{
    Snapshot *s = (Snapshot *)h;
    if (s == NULL || s->magic != SNAP_MAGIC || s->next >= s->count) { errno = ENOENT; return 0; }
    *out = s->items[s->next++];
    return 1;
}

BOOL Process32FirstW(void *h, PROCESSENTRY32W *out)
{
    Snapshot *s = (Snapshot *)h;
    if (s != NULL && s->magic == SNAP_MAGIC) s->next = 0;
    return next_entry(h, out);
}

BOOL Process32NextW(void *h, PROCESSENTRY32W *out) { return next_entry(h, out); }

BOOL GetFileInformationByHandle(void *h, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (fstat((int)(intptr_t)h, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->volume = (uint32_t)st.st_dev;
    info->size_hi = (uint32_t)((uint64_t)st.st_size >> 32);
    info->size_lo = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->index_hi = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->index_lo = (uint32_t)st.st_ino;
    return 1;
}

BOOL SetFileInformationByHandle(void *h, int cls, void *info, uint32_t size)
{
    char link[64], path[4096];
    ssize_t n;
    (void)size;
    if (cls != 4 || info == NULL) { errno = EINVAL; return 0; }
    if (!*(unsigned char *)info) return 1;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)(intptr_t)h);
    if ((n = readlink(link, path, sizeof path - 1)) <= 0) return 0;
    path[n] = 0;
    return unlink(path) == 0;
}
