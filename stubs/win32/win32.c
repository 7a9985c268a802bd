/*
 * STAND-IN for the Win32 DLLs that MIROTIA calls through DllImport, so its own code runs on Linux.
 * Not Windows: the test build compiles this one file into libshell32.dll.so, libcrypt32.dll.so and
 * libkernel32.dll.so, which .NET loads for "shell32.dll", "crypt32.dll" and "kernel32.dll".
 * - shell32: the recycle bin is the desktop trash ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash),
 *   counted, sized and emptied for real.
 * - crypt32: CryptProtectData/CryptUnprotectData copy the bytes (no encryption) into a buffer that
 *   LocalFree frees.
 * - kernel32: CPU times from /proc/stat, memory from /proc/meminfo.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;
typedef struct { int32_t cbData; uint8_t *pbData; } DATA_BLOB;
typedef struct { uint32_t low; uint32_t high; } FILETIME;
typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

#define S_OK 0
#define E_UNEXPECTED ((int32_t)0x8000FFFF)

/* ---- shell32: recycle bin = desktop trash ---- */

static void trash_dir(char *out, size_t n, const char *sub)
{
    const char *xdg = getenv("XDG_DATA_HOME");
    if (xdg && *xdg) snprintf(out, n, "%s/Trash/%s", xdg, sub);
    else snprintf(out, n, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

/* Sums the size of a path; with remove set, deletes it afterwards. */
static int64_t walk(const char *path, int remove_it)
{
    struct stat st;
    if (lstat(path, &st) != 0) return 0;
    int64_t size = S_ISDIR(st.st_mode) ? 0 : st.st_size;
    if (S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        struct dirent *e;
        while (d && (e = readdir(d))) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            char child[PATH_MAX];
            snprintf(child, sizeof child, "%s/%s", path, e->d_name);
            size += walk(child, remove_it);
        }
        if (d) closedir(d);
        if (remove_it) rmdir(path);
    } else if (remove_it) {
        unlink(path);
    }
    return size;
}

/* Counts the top-level items of a trash folder and, with remove set, deletes them. */
static int64_t each_item(const char *sub, int remove_it, int64_t *bytes)
{
    char dir[PATH_MAX];
    trash_dir(dir, sizeof dir, sub);
    DIR *d = opendir(dir);
    struct dirent *e;
    int64_t items = 0;
    while (d && (e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char child[PATH_MAX];
        snprintf(child, sizeof child, "%s/%s", dir, e->d_name);
        int64_t size = walk(child, remove_it);
        if (bytes) *bytes += size;
        items++;
    }
    if (d) closedir(d);
    return items;
}

int32_t SHQueryRecycleBin(const void *root, SHQUERYRBINFO *info)
{
    (void)root;
    info->i64Size = 0;
    info->i64NumItems = each_item("files", 0, &info->i64Size);
    return S_OK;
}

/* Like Windows, an already empty bin answers E_UNEXPECTED. */
int32_t SHEmptyRecycleBin(void *hwnd, const void *root, uint32_t flags)
{
    (void)hwnd; (void)root; (void)flags;
    if (each_item("files", 0, NULL) == 0) return E_UNEXPECTED;
    each_item("files", 1, NULL);
    each_item("info", 1, NULL);
    return S_OK;
}

/* ---- crypt32 + LocalFree: plain copies ---- */

static int32_t copy_blob(const DATA_BLOB *in, DATA_BLOB *out)
{
    out->cbData = 0;
    out->pbData = malloc(in->cbData > 0 ? (size_t)in->cbData : 1);
    if (!out->pbData) return 0;
    if (in->cbData > 0) memcpy(out->pbData, in->pbData, (size_t)in->cbData);
    out->cbData = in->cbData;
    return 1;
}

int32_t CryptProtectData(const DATA_BLOB *in, const void *desc, const DATA_BLOB *entropy,
                         void *reserved, void *prompt, int32_t flags, DATA_BLOB *out)
{
    (void)desc; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    return copy_blob(in, out);
}

int32_t CryptUnprotectData(const DATA_BLOB *in, void *desc, const DATA_BLOB *entropy,
                           void *reserved, void *prompt, int32_t flags, DATA_BLOB *out)
{
    (void)desc; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    return copy_blob(in, out);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

/* ---- kernel32: CPU times and memory ---- */

static void to_filetime(uint64_t ticks, long hz, FILETIME *ft)
{
    uint64_t t = ticks * (10000000ULL / (uint64_t)hz); /* 100 ns units */
    ft->low = (uint32_t)t;
    ft->high = (uint32_t)(t >> 32);
}

/* As on Windows, kernel time includes idle time. */
int32_t GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, ni = 0, sy = 0, id = 0, io = 0, irq = 0, sirq = 0, steal = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &ni, &sy, &id, &io, &irq, &sirq, &steal);
    fclose(f);
    if (n < 4) return 0;
    long hz = sysconf(_SC_CLK_TCK);
    if (idle) to_filetime(id + io, hz, idle);
    if (kernel) to_filetime(sy + irq + sirq + id + io, hz, kernel);
    if (user) to_filetime(u + ni + steal, hz, user);
    return 1;
}

static uint64_t meminfo_kb(const char *key)
{
    char line[256];
    unsigned long long v = 0;
    size_t len = strlen(key);
    FILE *f = fopen("/proc/meminfo", "r");
    while (f && fgets(line, sizeof line, f))
        if (!strncmp(line, key, len) && line[len] == ':') { sscanf(line + len + 1, "%llu", &v); break; }
    if (f) fclose(f);
    return (uint64_t)v * 1024;
}

int32_t GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    m->ullTotalPhys = meminfo_kb("MemTotal");
    m->ullAvailPhys = meminfo_kb("MemAvailable");
    if (m->ullTotalPhys == 0) return 0;
    m->dwMemoryLoad = (uint32_t)((m->ullTotalPhys - m->ullAvailPhys) * 100 / m->ullTotalPhys);
    m->ullTotalPageFile = m->ullTotalPhys + meminfo_kb("SwapTotal");
    m->ullAvailPageFile = m->ullAvailPhys + meminfo_kb("SwapFree");
    unsigned long long pages = 0;
    FILE *f = fopen("/proc/self/statm", "r");
    if (f) { if (fscanf(f, "%llu", &pages) != 1) pages = 0; fclose(f); }
    m->ullTotalVirtual = 1ULL << 47; /* user address space of x86-64 and arm64 */
    m->ullAvailVirtual = m->ullTotalVirtual - (uint64_t)pages * (uint64_t)sysconf(_SC_PAGESIZE);
    m->ullAvailExtendedVirtual = 0;
    return 1;
}
