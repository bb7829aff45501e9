/* Shared by the kernel32 and psapi stand-ins: reads one value, in kB, from /proc/meminfo. */
#include <stdio.h>
#include <string.h>

static unsigned long long meminfo(const char *key)
{
    char line[256];
    unsigned long long value = 0;
    size_t n = strlen(key);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == ':') { sscanf(line + n + 1, "%llu", &value); break; }
    fclose(f);
    return value;
}
