/*
 * Stand-in for the parts of kernel32.dll the bar calls, for Linux: GetSystemTimes from /proc/stat,
 * GlobalMemoryStatusEx from /proc/meminfo and GetTickCount64 from the time since boot.
 */
#include <stdint.h>
#include <time.h>
#include <unistd.h>
#include "proc.h"

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Times in 100-ns units, as FILETIME counts them; kernel time includes idle time. */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long us, ni, sy, id, io, irq, sirq, steal;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq, &steal);
    fclose(f);
    if (n != 8) return 0;
    int64_t unit = 10000000 / sysconf(_SC_CLK_TCK);
    *idle = (int64_t)(id + io) * unit;
    *user = (int64_t)(us + ni) * unit;
    *kernel = (int64_t)(sy + irq + sirq + steal) * unit + *idle;
    return 1;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    if (m->dwLength != sizeof *m) return 0;
    uint64_t total = meminfo("MemTotal") * 1024, avail = meminfo("MemAvailable") * 1024;
    if (total == 0) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    m->ullTotalPageFile = total + meminfo("SwapTotal") * 1024;
    m->ullAvailPageFile = avail + meminfo("SwapFree") * 1024;
    /* The user part of a 64-bit address space, as on x64 Windows. */
    m->ullTotalVirtual = m->ullAvailVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}
