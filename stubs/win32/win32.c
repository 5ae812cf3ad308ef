/*
 * win32.c - a stand-in for the Windows API under Mono on Linux.
 *
 * The program declares [DllImport] entry points in user32, gdi32 and kernel32.
 * Under Mono those DLLs do not exist, so win32stub.dll.config maps the names to
 * libwin32stub.so, built from this file (see /Directory.Build.targets).
 * The per-assembly map overrides /etc/mono/config, which would send gdi32 to
 * libgdiplus and only a few kernel32 names to Mono itself.
 *
 *  - window / menu / DC / GDI calls are plain: they succeed and do nothing
 *    (zero handles, zeroed RECTs);
 *  - QueryPerformanceCounter/Frequency use the monotonic clock (1 tick = 1 ns);
 *  - RtlMoveMemory is a real memmove.
 *
 * Signatures follow the C# declarations on 64-bit Mono: IntPtr = pointer
 * (8 bytes), C# int/uint = 32 bits, a bool return is a 32-bit BOOL.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef void *HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* ---------------- user32 ---------------- */

EXPORT HANDLE GetDesktopWindow(void) { return 0; }
EXPORT HANDLE GetWindowDC(HANDLE hwnd) { (void)hwnd; return 0; }
EXPORT int32_t ReleaseDC(HANDLE hwnd, HANDLE hdc) { (void)hwnd; (void)hdc; return 1; }

EXPORT BOOL GetWindowRect(HANDLE hwnd, RECT *rect)
{
    (void)hwnd;
    if (rect) memset(rect, 0, sizeof *rect);
    return 1;
}

EXPORT BOOL SetWindowPos(HANDLE hwnd, intptr_t after, int32_t x, int32_t y,
                         int32_t cx, int32_t cy, int32_t flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

EXPORT BOOL SetLayeredWindowAttributes(HANDLE hwnd, int32_t key, uint8_t alpha, int32_t flags)
{
    (void)hwnd; (void)key; (void)alpha; (void)flags;
    return 1;
}

/* revert is C# int or bool: both arrive as a 32-bit value. */
EXPORT HANDLE GetSystemMenu(HANDLE hwnd, int32_t revert) { (void)hwnd; (void)revert; return 0; }

/* Returns the previous state: MF_ENABLED (0). */
EXPORT int32_t EnableMenuItem(HANDLE menu, int32_t id, int32_t enable)
{
    (void)menu; (void)id; (void)enable;
    return 0;
}

EXPORT int32_t GetMenuItemCount(HANDLE menu) { (void)menu; return 0; }
EXPORT BOOL RemoveMenu(HANDLE menu, int32_t pos, int32_t flags) { (void)menu; (void)pos; (void)flags; return 1; }
EXPORT BOOL DrawMenuBar(HANDLE hwnd) { (void)hwnd; return 1; }

/* wParam/lParam may be declared int or IntPtr: each takes its own register. */
EXPORT intptr_t SendMessage(HANDLE hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

/* ---------------- gdi32 ---------------- */

EXPORT BOOL BitBlt(HANDLE hdc, int32_t x, int32_t y, int32_t w, int32_t h,
                   HANDLE src, int32_t xs, int32_t ys, int32_t rop)
{
    (void)hdc; (void)x; (void)y; (void)w; (void)h; (void)src; (void)xs; (void)ys; (void)rop;
    return 1;
}

/* ---------------- kernel32 ---------------- */

#define QPC_FREQUENCY 1000000000LL /* ticks per second: nanoseconds */

EXPORT BOOL QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    if (!count || clock_gettime(CLOCK_MONOTONIC, &ts) != 0) return 0;
    *count = (int64_t)ts.tv_sec * QPC_FREQUENCY + ts.tv_nsec;
    return 1;
}

EXPORT BOOL QueryPerformanceFrequency(int64_t *freq)
{
    if (!freq) return 0;
    *freq = QPC_FREQUENCY;
    return 1;
}

/* size is a C# int; Windows takes SIZE_T, so a negative count copies nothing. */
EXPORT void RtlMoveMemory(void *dest, const void *src, int32_t size)
{
    if (size > 0) memmove(dest, src, (size_t)size);
}
