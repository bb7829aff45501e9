/*
 * Stand-in for psapi.dll's GetPerformanceInfo, for Linux: commit, cache and kernel figures from
 * /proc/meminfo, and the process, thread and handle counts from the entries under /proc.
 */
#include <ctype.h>
#include <dirent.h>
#include <stddef.h>
#include <stdint.h>
#include <unistd.h>
#include "proc.h"

typedef struct {
    uint32_t cb;
    size_t CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache,
           KernelTotal, KernelPaged, KernelNonpaged, PageSize;
    uint32_t HandleCount, ProcessCount, ThreadCount;
} PERFORMANCE_INFORMATION;

/* Entries of a folder, less "." and ".."; 0 when it cannot be read. */
static uint32_t entries(const char *path)
{
    uint32_t n = 0;
    struct dirent *e;
    DIR *d = opendir(path);
    if (!d) return 0;
    while ((e = readdir(d)) != NULL)
        if (e->d_name[0] != '.') n++;
    closedir(d);
    return n;
}

int GetPerformanceInfo(PERFORMANCE_INFORMATION *p, uint32_t cb)
{
    if (cb < sizeof *p) return 0;
    size_t page = (size_t)sysconf(_SC_PAGESIZE), kb = page / 1024;
    p->cb = sizeof *p;
    p->PageSize = page;
    p->CommitTotal = p->CommitPeak = meminfo("Committed_AS") / kb;
    p->CommitLimit = (meminfo("MemTotal") + meminfo("SwapTotal")) / kb;
    p->PhysicalTotal = meminfo("MemTotal") / kb;
    p->PhysicalAvailable = meminfo("MemAvailable") / kb;
    p->SystemCache = (meminfo("Cached") + meminfo("Buffers")) / kb;
    p->KernelPaged = meminfo("SReclaimable") / kb;
    p->KernelNonpaged = meminfo("SUnreclaim") / kb;
    p->KernelTotal = p->KernelPaged + p->KernelNonpaged;

    /* Every numeric folder of /proc is a process; its task folder lists the threads and its fd
     * folder the open descriptors, which stand in for handles. */
    p->ProcessCount = p->ThreadCount = p->HandleCount = 0;
    DIR *d = opendir("/proc");
    if (!d) return 0;
    struct dirent *e;
    char path[300];
    while ((e = readdir(d)) != NULL)
    {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        p->ProcessCount++;
        snprintf(path, sizeof path, "/proc/%s/task", e->d_name);
        p->ThreadCount += entries(path);
        snprintf(path, sizeof path, "/proc/%s/fd", e->d_name);
        p->HandleCount += entries(path);
    }
    closedir(d);
    return 1;
}
