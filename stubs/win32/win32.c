/*
 * win32.c - a stand-in for the Windows API under Mono on Linux.
 *
 * The program declares [DllImport] entry points in user32, gdi32 and kernel32.
 * Under Mono those DLLs do not exist, so win32stub.dll.config maps the names to
 * libwin32stub.so, built from this file (see /Directory.Build.targets).
 * The per-assembly map overrides /etc/mono/config, which would send gdi32 to
 * libgdiplus and only a few kernel32 names to Mono itself, so the kernel32
 * memory helpers (CopyMemory, MoveMemory, ZeroMemory, FillMemory) are here too.
 *
 *  - window / menu / DC / GDI calls are plain: they succeed and do nothing
 *    (zero handles, zeroed RECTs, GetPixel returns 0);
 *  - QueryPerformanceCounter/Frequency use the monotonic clock (1 tick = 1 ns);
 *  - RtlMoveMemory is a real memmove;
 *  - GetVolumeInformation reports a fixed volume serial and succeeds.
 *
 * Signatures follow the C# declarations on 64-bit Mono: IntPtr = pointer
 * (8 bytes), C# int/uint = 32 bits, a bool return is a 32-bit BOOL,
 * strings and StringBuilders with CharSet.Auto/Ansi are char* (UTF-8).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <dlfcn.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef void *HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* ---------------- user32 ---------------- */

EXPORT HANDLE GetDesktopWindow(void) { return 0; }
EXPORT HANDLE GetWindowDC(HANDLE hwnd) { (void)hwnd; return 0; }
EXPORT HANDLE GetDC(HANDLE hwnd) { (void)hwnd; return 0; }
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
EXPORT intptr_t SendMessageA(HANDLE h, int32_t m, intptr_t w, intptr_t l) { return SendMessage(h, m, w, l); }
EXPORT intptr_t SendMessageW(HANDLE h, int32_t m, intptr_t w, intptr_t l) { return SendMessage(h, m, w, l); }

/* ---------------- gdi32 ---------------- */

EXPORT BOOL BitBlt(HANDLE hdc, int32_t x, int32_t y, int32_t w, int32_t h,
                   HANDLE src, int32_t xs, int32_t ys, int32_t rop)
{
    (void)hdc; (void)x; (void)y; (void)w; (void)h; (void)src; (void)xs; (void)ys; (void)rop;
    return 1;
}

EXPORT int32_t GetPixel(HANDLE hdc, int32_t x, int32_t y) { (void)hdc; (void)x; (void)y; return 0; }

/* Returns the colour set, as Windows does. */
EXPORT int32_t SetPixel(HANDLE hdc, int32_t x, int32_t y, int32_t color)
{
    (void)hdc; (void)x; (void)y;
    return color;
}

/*
 * Under Mono, Region.FromHrgn(h) wraps h as a libgdiplus region (and throws
 * for 0), so the "HRGN" handed out is a libgdiplus rectangle region of the
 * requested bounds (corners stay square). Mono's Region then owns it, so
 * DeleteObject leaves it alone. Returns 0 if libgdiplus is not there.
 */
EXPORT HANDLE CreateRoundRectRgn(int32_t x1, int32_t y1, int32_t x2, int32_t y2,
                                 int32_t w, int32_t h)
{
    typedef struct { int32_t x, y, width, height; } GpRect;
    typedef int (*create_rect_fn)(const GpRect *, void **);
    static create_rect_fn create_rect;
    GpRect rect = { x1, y1, x2 - x1, y2 - y1 };
    void *region = 0;
    (void)w; (void)h;
    if (!create_rect) {
        void *lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (!lib) lib = dlopen("libgdiplus.so", RTLD_LAZY);
        if (lib) create_rect = (create_rect_fn)dlsym(lib, "GdipCreateRegionRectI");
    }
    /* Fails (returns 0) until System.Drawing has started libgdiplus. */
    if (create_rect && create_rect(&rect, &region) != 0)
        region = 0;
    return region;
}

EXPORT BOOL DeleteObject(HANDLE obj) { (void)obj; return 1; }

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
EXPORT void MoveMemory(void *dest, const void *src, int32_t size) { RtlMoveMemory(dest, src, size); }
EXPORT void CopyMemory(void *dest, const void *src, int32_t size) { RtlMoveMemory(dest, src, size); }
EXPORT void ZeroMemory(void *dest, int32_t size) { if (size > 0) memset(dest, 0, (size_t)size); }
EXPORT void FillMemory(void *dest, int32_t size, uint8_t fill) { if (size > 0) memset(dest, fill, (size_t)size); }

#define VOLUME_SERIAL 0x534F4C56u /* "SOLV": fixed, the same on every machine */

static void put_str(char *buf, uint32_t size, const char *s)
{
    if (!buf || size == 0) return;
    strncpy(buf, s, size - 1);
    buf[size - 1] = 0;
}

static void put_wstr(uint16_t *buf, uint32_t size, const char *s)
{
    uint32_t i = 0;
    if (!buf || size == 0) return;
    for (; s[i] && i + 1 < size; i++) buf[i] = (uint16_t)(unsigned char)s[i];
    buf[i] = 0;
}

/* CharSet.Auto/Ansi under Mono on Linux: strings are char*. */
EXPORT BOOL GetVolumeInformationA(const char *root, char *name, uint32_t name_size,
                                  uint32_t *serial, uint32_t *max_component,
                                  uint32_t *flags, char *fs_name, uint32_t fs_size)
{
    (void)root;
    put_str(name, name_size, "");
    put_str(fs_name, fs_size, "NTFS");
    if (serial) *serial = VOLUME_SERIAL;
    if (max_component) *max_component = 255;
    if (flags) *flags = 0;
    return 1;
}

EXPORT BOOL GetVolumeInformation(const char *root, char *name, uint32_t name_size,
                                 uint32_t *serial, uint32_t *max_component,
                                 uint32_t *flags, char *fs_name, uint32_t fs_size)
{
    return GetVolumeInformationA(root, name, name_size, serial, max_component,
                                 flags, fs_name, fs_size);
}

/* CharSet.Unicode: UTF-16 buffers. */
EXPORT BOOL GetVolumeInformationW(const uint16_t *root, uint16_t *name, uint32_t name_size,
                                  uint32_t *serial, uint32_t *max_component,
                                  uint32_t *flags, uint16_t *fs_name, uint32_t fs_size)
{
    (void)root;
    put_wstr(name, name_size, "");
    put_wstr(fs_name, fs_size, "NTFS");
    if (serial) *serial = VOLUME_SERIAL;
    if (max_component) *max_component = 255;
    if (flags) *flags = 0;
    return 1;
}
