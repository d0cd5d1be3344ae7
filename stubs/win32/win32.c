/* Stand-in for the Windows API calls that Mono lacks and that torvavo and its installer make
   outside any try (see README). Each program's .config maps them here with <dllmap>. */
#include <stdint.h>
#include <sys/sysinfo.h>

/* Same layout as MEMORYSTATUSEX: two 4-byte fields, then seven 8-byte fields (64 bytes). */
typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* kernel32 GlobalMemoryStatusEx, filled from sysinfo(); nonzero on success. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo s;
    if (m == 0 || sysinfo(&s) != 0) return 0;
    uint64_t unit = s.mem_unit ? s.mem_unit : 1;
    m->ullTotalPhys = (uint64_t)s.totalram * unit;
    m->ullAvailPhys = (uint64_t)(s.freeram + s.bufferram) * unit;
    m->ullTotalPageFile = m->ullTotalPhys + (uint64_t)s.totalswap * unit;
    m->ullAvailPageFile = m->ullAvailPhys + (uint64_t)s.freeswap * unit;
    m->ullTotalVirtual = m->ullTotalPageFile;
    m->ullAvailVirtual = m->ullAvailPageFile;
    m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys) : 0;
    return 1;
}

/* user32 SendMessage: there is no window manager to talk to; messages (the palette's cue
   banner) are dropped and 0 is returned, as for an unhandled message. */
intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, const void *lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}
