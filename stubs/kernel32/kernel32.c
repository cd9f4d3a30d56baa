/* Stand-in for the Windows call GetSystemTimes (kernel32.dll) under Mono on Linux.
   App.config maps the program's import here (libkernel32.so). It reads the system's CPU times
   from /proc/stat and returns them as Windows does: 100 ns counts, idle time inside kernel time. */
#include <stdio.h>
#include <unistd.h>

typedef unsigned long long u64;

int GetSystemTimes(u64 *idle, u64 *kernel, u64 *user)
{
    u64 usr = 0, nice = 0, sys = 0, idl = 0, wait = 0, irq = 0, soft = 0, steal = 0;
    FILE *stat = fopen("/proc/stat", "r");
    if (!stat) return 0;
    int fields = fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &usr, &nice, &sys, &idl, &wait, &irq, &soft, &steal);
    fclose(stat);
    if (fields < 4) return 0;
    u64 scale = 10000000ULL / (u64)sysconf(_SC_CLK_TCK);
    if (idle) *idle = (idl + wait) * scale;
    if (kernel) *kernel = (sys + irq + soft + steal + idl + wait) * scale;
    if (user) *user = (usr + nice) * scale;
    return 1;
}
