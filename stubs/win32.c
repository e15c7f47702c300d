/* Stand-in for the Windows system libraries (user32, kernel32, gdi32, winmm, advapi32,
 * wtsapi32) that the program calls through P/Invoke. Mono loads it through the <dllmap>
 * entries of the program's .config. Only the exports the program calls are here, each doing
 * the plain Linux equivalent or answering as a desktop without that Windows service would.
 * Mono reads errno as the last Win32 error, so failures set errno to the Win32 code. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t wchar16;

/* UTF-16 from Mono's Unicode marshalling to a UTF-8 path. */
static void narrow(const wchar16 *text, char *out, size_t size) {
    size_t n = 0;
    for (; *text && n + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00); text++;
        }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* kernel32 */
int MoveFileExW(const wchar16 *from, const wchar16 *to, uint32_t flags) {
    char a[4096], b[4096];
    narrow(from, a, sizeof a); narrow(to, b, sizeof b);
    if (rename(a, b) == 0) return 1;
    errno = errno == ENOENT ? 2 : 5;
    return 0;
}
void *LoadLibraryExW(const wchar16 *file, void *reserved, uint32_t flags) {
    char path[4096];
    narrow(file, path, sizeof path);
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (!module) errno = 126;
    return module;
}
void *GetProcAddress(void *module, const char *name) {
    void *address = dlsym(module, name);
    if (!address) errno = 127;
    return address;
}
void RtlMoveMemory(void *to, const void *from, size_t count) { memmove(to, from, count); }
uint32_t SetThreadExecutionState(uint32_t flags) { static uint32_t state = 0x80000000u; uint32_t previous = state; state = flags; return previous; }
void *GetModuleHandleW(const wchar16 *name) { return dlopen(NULL, RTLD_NOW); }
int CloseHandle(void *handle) { return 1; }

/* winmm: the Linux timer is already precise. */
uint32_t timeBeginPeriod(uint32_t period) { return 0; }
uint32_t timeEndPeriod(uint32_t period) { return 0; }

/* user32: one desktop named Default, always the input desktop. */
static int desktop;
void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { return &desktop; }
int SetThreadDesktop(void *handle) { return handle == &desktop; }
int CloseDesktop(void *handle) { return handle == &desktop; }
int GetUserObjectInformationW(void *handle, int index, wchar16 *value, uint32_t length, uint32_t *needed) {
    static const wchar16 name[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    *needed = sizeof name;
    if (handle != &desktop || index != 2 || length < sizeof name) { errno = 122; return 0; }
    memcpy(value, name, sizeof name);
    return 1;
}
/* No message reaches a native window here; Windows Forms under Mono draws its own controls. */
intptr_t SendMessageW(void *window, uint32_t message, intptr_t wparam, const void *lparam) { return 0; }
void *GetForegroundWindow(void) { return NULL; }
typedef struct { uint32_t size, time; } LastInput;
/* No input arrives here other than what the program itself applies. */
int GetLastInputInfo(LastInput *info) { info->time = 0; return 1; }
