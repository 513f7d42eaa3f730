/* Stand-in for the two kernel32.dll functions Dashboard imports, for Mono on Linux.
   Computed from this machine's /proc with Windows' meaning; App.config maps kernel32.dll here off Windows. */
#include <stdio.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

typedef struct { uint32_t low, high; } FILETIME;
typedef struct { uint32_t size, load; uint64_t total, available, pageTotal, pageAvailable, virtualTotal, virtualAvailable, extended; } MEMORYSTATUSEX;

static void set_time(FILETIME *t, unsigned long long ticks)
{
    unsigned long long value = ticks * 10000000ULL / sysconf(_SC_CLK_TCK); /* 100-ns units */
    t->low = (uint32_t)value; t->high = (uint32_t)(value >> 32);
}

/* idle, kernel and user time of all processors; kernel time includes idle time, as on Windows. */
int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long us = 0, ni = 0, sy = 0, id = 0, io = 0, irq = 0, soft = 0, steal = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &soft, &steal);
    fclose(f);
    if (n < 4) return 0;
    if (idle) set_time(idle, id + io);
    if (kernel) set_time(kernel, sy + irq + soft + steal + id + io);
    if (user) set_time(user, us + ni);
    return 1;
}

/* Memory load in percent, total and available physical memory in bytes. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *mem)
{
    char key[64];
    unsigned long long value, total = 0, available = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f || !mem) { if (f) fclose(f); return 0; }
    while (fscanf(f, "%63s %llu kB", key, &value) == 2)
    {
        if (!strcmp(key, "MemTotal:")) total = value * 1024;
        else if (!strcmp(key, "MemAvailable:")) available = value * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    uint32_t size = mem->size;
    memset(mem, 0, sizeof *mem);
    mem->size = size;
    mem->total = total;
    mem->available = available;
    mem->load = (uint32_t)((total - available) * 100 / total);
    return 1;
}
