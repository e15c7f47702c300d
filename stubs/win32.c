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
/* No system-wide keyboard hook exists here: capturing Windows shortcuts is refused. */
void *SetWindowsHookExW(int kind, void *callback, void *module, uint32_t thread) { errno = 50; /* not supported */ return NULL; }
int UnhookWindowsHookEx(void *hook) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t message, void *info) { return 0; }
typedef struct { uint32_t size, time; } LastInput;
/* No input arrives here other than what the program itself applies. */
int GetLastInputInfo(LastInput *info) { info->time = 0; return 1; }

/* The X display of the session (DISPLAY), opened on first use; libX11, libXtst and libgdiplus
 * are loaded at run time. Calls from several threads share one connection under a lock. */
#include <pthread.h>
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static void *display, *x11, *xtst;
static unsigned long (*x_root)(void *);
static int (*x_screen)(void *), (*x_width)(void *, int), (*x_height)(void *, int), (*x_flush)(void *);
static int (*x_query_pointer)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned int *);
static unsigned long (*x_font_cursor)(void *, unsigned int);
static int (*x_motion)(void *, int, int, int, unsigned long), (*x_button)(void *, unsigned int, int, unsigned long), (*x_key)(void *, unsigned int, int, unsigned long);
static void *open_display(void) {
    if (display) return display;
    if (!x11) x11 = dlopen("libX11.so.6", RTLD_NOW);
    if (!xtst) xtst = dlopen("libXtst.so.6", RTLD_NOW);
    if (!x11 || !xtst) return NULL;
    void *(*x_open)(const char *) = dlsym(x11, "XOpenDisplay");
    x_root = dlsym(x11, "XDefaultRootWindow"); x_screen = dlsym(x11, "XDefaultScreen");
    x_width = dlsym(x11, "XDisplayWidth"); x_height = dlsym(x11, "XDisplayHeight"); x_flush = dlsym(x11, "XFlush");
    x_query_pointer = dlsym(x11, "XQueryPointer"); x_font_cursor = dlsym(x11, "XCreateFontCursor");
    x_motion = dlsym(xtst, "XTestFakeMotionEvent"); x_button = dlsym(xtst, "XTestFakeButtonEvent"); x_key = dlsym(xtst, "XTestFakeKeyEvent");
    display = x_open(NULL);
    return display;
}

/* Cursor, host side: the pointer position from X11 and one arrow shape. An icon handle is what
 * Mono's System.Drawing takes one to be, a libgdiplus bitmap. */
typedef struct { int32_t x, y; } Point;
typedef struct { uint32_t size, flags; void *handle; Point position; } CursorInfo;
typedef struct { int32_t icon; uint32_t hot_x, hot_y; void *mask, *color; } IconInfo;
typedef struct { int32_t type, width, height, width_bytes; uint16_t planes, bits; void *pixels; } NativeBitmap;
static void *arrow;
static void *arrow_shape(void) {
    static uint32_t pixels[32 * 32];
    if (arrow) return arrow;
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_NOW);
    int (*create)(int, int, int, int, void *, void **) = gdiplus ? dlsym(gdiplus, "GdipCreateBitmapFromScan0") : NULL;
    /* A white arrow with a black outline, tip at the top left. */
    for (int y = 0; y < 20; y++)
        for (int x = 0; x <= y && x < 13; x++)
            pixels[y * 32 + x] = x == 0 || x == y || y == 19 || (x == 12) ? 0xFF000000u : 0xFFFFFFFFu;
    if (create) create(32, 32, 32 * 4, 0x26200A /* 32bpp ARGB */, pixels, &arrow);
    return arrow;
}
int GetCursorInfo(CursorInfo *info) {
    unsigned long root, child; int x = 0, y = 0, wx, wy; unsigned int mask;
    pthread_mutex_lock(&x_lock);
    if (open_display()) x_query_pointer(display, x_root(display), &root, &child, &x, &y, &wx, &wy, &mask);
    pthread_mutex_unlock(&x_lock);
    info->handle = arrow_shape();
    info->flags = info->handle ? 1 : 0;
    info->position.x = x; info->position.y = y;
    return 1;
}
void *CopyIcon(void *icon) { if (!icon) errno = 1402; return icon; }
int GetIconInfo(void *icon, IconInfo *info) {
    memset(info, 0, sizeof *info);
    info->color = icon;
    return icon != NULL;
}
int DestroyIcon(void *icon) { return 1; }

/* gdi32: bitmaps and device contexts as plain memory. The arrow reads as a 32x32 bitmap. */
typedef struct { uint32_t magic; int32_t width, height; void *pixels; } Bitmap;
#define BITMAP_MAGIC 0x424D4150u
static Bitmap *new_bitmap(int width, int height, int bits) {
    Bitmap *bitmap = calloc(1, sizeof(Bitmap));
    bitmap->magic = BITMAP_MAGIC; bitmap->width = width; bitmap->height = height < 0 ? -height : height;
    bitmap->pixels = calloc((size_t)bitmap->height, (size_t)(width * bits + 31) / 32 * 4);
    return bitmap;
}
typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bits; } BitmapHeader;
void *CreateDIBSection(void *dc, const BitmapHeader *header, uint32_t usage, void **pixels, void *section, uint32_t offset) {
    Bitmap *bitmap = new_bitmap(header->width, header->height, header->bits);
    *pixels = bitmap->pixels;
    return bitmap;
}
void *CreateBitmap(int width, int height, uint32_t planes, uint32_t bits, const void *data) {
    Bitmap *bitmap = new_bitmap(width, height, bits);
    if (data) memcpy(bitmap->pixels, data, (size_t)bitmap->height * ((width * bits + 15) / 16 * 2));
    return bitmap;
}
int GetObjectW(void *item, int size, NativeBitmap *out) {
    Bitmap *bitmap = item;
    if (!item || size < (int)sizeof(NativeBitmap)) { errno = 87; return 0; }
    memset(out, 0, sizeof *out);
    out->width = out->height = 32; out->planes = 1; out->bits = 32; out->width_bytes = 128;
    if (item != arrow && bitmap->magic == BITMAP_MAGIC) { out->width = bitmap->width; out->height = bitmap->height; }
    return sizeof(NativeBitmap);
}
int DeleteObject(void *item) {
    Bitmap *bitmap = item;
    if (item != arrow && bitmap && bitmap->magic == BITMAP_MAGIC) { bitmap->magic = 0; free(bitmap->pixels); free(bitmap); }
    return 1;
}
static int stock_bitmap;
typedef struct { void *selected; } DeviceContext;
void *CreateCompatibleDC(void *dc) { DeviceContext *context = calloc(1, sizeof *context); context->selected = &stock_bitmap; return context; }
int DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *item) { DeviceContext *context = dc; void *previous = context->selected; context->selected = item; return previous; }

/* Cursor, viewer side: a cursor made from a shape is the X arrow; X draws it over the window.
 * No layered windows here, so the overlay of a remote pointer position is not drawn. */
void *CreateIconIndirect(const IconInfo *info) {
    unsigned long cursor = 0;
    pthread_mutex_lock(&x_lock);
    if (open_display()) { cursor = x_font_cursor(display, 68 /* XC_left_ptr */); x_flush(display); }
    pthread_mutex_unlock(&x_lock);
    if (!cursor) errno = 1402;
    return (void *)cursor;
}
void *GetCursor(void) { return NULL; }
void *SetCursor(void *cursor) { return NULL; }
int UpdateLayeredWindow(void) { return 1; }
int SetWindowPos(void) { return 1; }
int ShowWindow(void) { return 1; }

/* SendInput: pointer and keys go to the X display through XTest. Absolute coordinates span
 * 0..65535 across the screen; scan codes are the PC set 1 codes, which X keycodes follow at an
 * offset of 8, with the extended keys at their own places. */
typedef struct { uint32_t type; uint32_t pad; union {
    struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mouse;
    struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } key; } u; } Input;
static unsigned int keycode(int scan, int extended) {
    static const unsigned char e0[][2] = { {0x1C, 96}, {0x1D, 97}, {0x35, 98}, {0x37, 99}, {0x38, 100}, {0x47, 102}, {0x48, 103},
        {0x49, 104}, {0x4B, 105}, {0x4D, 106}, {0x4F, 107}, {0x50, 108}, {0x51, 109}, {0x52, 110}, {0x53, 111},
        {0x5B, 125}, {0x5C, 126}, {0x5D, 127} };
    if (extended) {
        for (size_t i = 0; i < sizeof e0 / sizeof e0[0]; i++) if (e0[i][0] == scan) return e0[i][1] + 8;
        return 0;
    }
    return scan + 8;
}
static void click(unsigned int button, int count) {
    for (int i = 0; i < count; i++) { x_button(display, button, 1, 0); x_button(display, button, 0, 0); }
}
uint32_t SendInput(uint32_t count, const Input *inputs, int size) {
    uint32_t sent = 0;
    if (size != (int)sizeof(Input)) { errno = 87; return 0; }
    pthread_mutex_lock(&x_lock);
    if (!open_display()) { pthread_mutex_unlock(&x_lock); errno = 5; return 0; }
    for (; sent < count; sent++) {
        const Input *input = &inputs[sent];
        if (input->type == 0) {
            uint32_t f = input->u.mouse.flags;
            int screen = x_screen(display);
            if ((f & 0x8001) == 0x8001)
                x_motion(display, screen, (int)(((int64_t)input->u.mouse.dx * (x_width(display, screen) - 1) + 32767) / 65535),
                    (int)(((int64_t)input->u.mouse.dy * (x_height(display, screen) - 1) + 32767) / 65535), 0);
            static const uint32_t down[] = { 0x2, 0x20, 0x8 }, up[] = { 0x4, 0x40, 0x10 };
            for (int b = 0; b < 3; b++) { if (f & down[b]) x_button(display, b + 1, 1, 0); if (f & up[b]) x_button(display, b + 1, 0, 0); }
            if (f & 0x180) x_button(display, input->u.mouse.data == 2 ? 9 : 8, (f & 0x80) != 0, 0);
            int delta = (int16_t)input->u.mouse.data;
            if (f & 0x800) click(delta > 0 ? 4 : 5, (abs(delta) + 119) / 120);
            if (f & 0x1000) click(delta > 0 ? 7 : 6, (abs(delta) + 119) / 120);
        } else if (input->type == 1 && (input->u.key.flags & 0x8)) {
            unsigned int code = keycode(input->u.key.scan, input->u.key.flags & 1);
            if (code) x_key(display, code, !(input->u.key.flags & 2), 0);
        }
    }
    x_flush(display);
    pthread_mutex_unlock(&x_lock);
    return sent;
}

/* Clipboard: a format is the X atom of its name, as in Mono's Windows Forms. A thread follows
 * the owner of the CLIPBOARD selection (XFixes); each change by another program counts one
 * sequence number and reaches every listener window as WM_CLIPBOARDUPDATE, posted the way
 * Mono posts messages. */
typedef struct { int type; unsigned long serial; int send_event; void *display; unsigned long window, message_type; int format; long data[5]; } ClientMessage;
typedef union { int type; ClientMessage client; long pad[24]; } XEvent;
static volatile uint32_t sequence;
static unsigned long listeners[16], watcher_window, marker_atom;
static void *watcher;
static unsigned long atom(void *d, const char *name) { unsigned long (*intern)(void *, const char *, int) = dlsym(x11, "XInternAtom"); return intern(d, name, 0); }
/* A client message of the given type to a window, carrying the window and a value. */
static void post(void *d, unsigned long window, unsigned long type, long value) {
    int (*send)(void *, unsigned long, int, long, XEvent *) = dlsym(x11, "XSendEvent");
    XEvent event; memset(&event, 0, sizeof event);
    event.client.type = 33; /* ClientMessage */
    event.client.window = window; event.client.format = 32;
    event.client.message_type = type;
    event.client.data[0] = (long)window; event.client.data[1] = value;
    send(d, window, 0, 0, &event);
    x_flush(d);
}
/* A connection of its own with a 1x1 window to receive on, or NULL. */
static void *open_connection(unsigned long *window) {
    void *(*x_open)(const char *) = dlsym(x11, "XOpenDisplay");
    unsigned long (*create)(void *, unsigned long, int, int, unsigned, unsigned, unsigned, unsigned long, unsigned long) = dlsym(x11, "XCreateSimpleWindow");
    void *d = x_open(NULL);
    if (d) *window = create(d, x_root(d), 0, 0, 1, 1, 0, 0, 0);
    return d;
}
static volatile uint32_t marks_seen;
static void *watch(void *unused) {
    int (*next)(void *, XEvent *) = dlsym(x11, "XNextEvent");
    for (;;) {
        XEvent event;
        next(watcher, &event);
        if (event.type == 33 && event.client.message_type == marker_atom) { marks_seen = (uint32_t)event.client.data[1]; continue; }
        if (event.type == 33) continue;
        /* A clipboard that this process's own windows took (the same X client as a listener
         * window) is not counted: that is how a clipboard written from the peer is told apart
         * here, since the program's UI thread cannot answer its own TARGETS request. */
        unsigned long owner = (unsigned long)event.pad[6];
        int own = 0;
        pthread_mutex_lock(&x_lock);
        for (int i = 0; i < 16; i++) if (listeners[i] && owner && (listeners[i] & ~0x1FFFFFul) == (owner & ~0x1FFFFFul)) own = 1;
        if (!own) {
            sequence++;
            for (int i = 0; i < 16; i++) if (listeners[i]) post(display, listeners[i], atom(display, "_SWF_PostMessageAtom"), 0x031D);
        }
        pthread_mutex_unlock(&x_lock);
    }
    return NULL;
}
/* Under x_lock: starts the watcher on its own connection. */
static int start_watcher(void) {
    if (watcher) return 1;
    void *xfixes = dlopen("libXfixes.so.3", RTLD_NOW);
    if (!open_display() || !xfixes) return 0;
    void (*select)(void *, unsigned long, unsigned long, unsigned long) = dlsym(xfixes, "XFixesSelectSelectionInput");
    void *d = open_connection(&watcher_window);
    if (!d) return 0;
    marker_atom = atom(d, "ALMETIA_CLIPBOARD_MARK");
    select(d, x_root(d), atom(d, "CLIPBOARD"), 1 /* XFixesSetSelectionOwnerNotifyMask */);
    x_flush(d);
    watcher = d;
    pthread_t thread;
    pthread_create(&thread, NULL, watch, NULL);
    return 1;
}
uint32_t RegisterClipboardFormatW(const wchar16 *name) {
    char text[512]; unsigned long value = 0;
    narrow(name, text, sizeof text);
    pthread_mutex_lock(&x_lock);
    if (open_display()) value = atom(display, text);
    pthread_mutex_unlock(&x_lock);
    if (!value) errno = 5;
    return (uint32_t)value;
}
int AddClipboardFormatListener(void *window) {
    pthread_mutex_lock(&x_lock);
    int added = 0;
    if (start_watcher()) for (int i = 0; i < 16 && !added; i++) if (!listeners[i]) { listeners[i] = (unsigned long)window; added = 1; }
    pthread_mutex_unlock(&x_lock);
    if (!added) errno = 8;
    return added;
}
int RemoveClipboardFormatListener(void *window) {
    pthread_mutex_lock(&x_lock);
    for (int i = 0; i < 16; i++) if (listeners[i] == (unsigned long)window) listeners[i] = 0;
    pthread_mutex_unlock(&x_lock);
    return 1;
}
/* The count includes every change the X server made before this call: a mark sent now reaches
 * the watcher after them. */
uint32_t GetClipboardSequenceNumber(void) {
    static uint32_t marks;
    pthread_mutex_lock(&x_lock);
    uint32_t mark = ++marks;
    int watching = watcher != NULL;
    if (watching) post(display, watcher_window, marker_atom, mark);
    pthread_mutex_unlock(&x_lock);
    for (int i = 0; watching && marks_seen != mark && i < 200; i++) { struct timespec pause = { 0, 5000000 }; nanosleep(&pause, NULL); }
    return sequence;
}
/* Whether the clipboard's owner offers the format, from its TARGETS; an owner that does not
 * answer within half a second offers nothing. */
int IsClipboardFormatAvailable(uint32_t format) {
    static void *d; static unsigned long window;
    int found = 0;
    pthread_mutex_lock(&x_lock);
    if (open_display() && !d) d = open_connection(&window);
    if (d) {
        int (*convert)(void *, unsigned long, unsigned long, unsigned long, unsigned long, unsigned long) = dlsym(x11, "XConvertSelection");
        int (*check)(void *, unsigned long, int, XEvent *) = dlsym(x11, "XCheckTypedWindowEvent");
        int (*get)(void *, unsigned long, unsigned long, long, long, int, unsigned long, unsigned long *, int *, unsigned long *, unsigned long *, unsigned char **) = dlsym(x11, "XGetWindowProperty");
        int (*release)(void *) = dlsym(x11, "XFree");
        unsigned long property = atom(d, "ALMETIA_TARGETS");
        convert(d, atom(d, "CLIPBOARD"), atom(d, "TARGETS"), property, window, 0);
        x_flush(d);
        XEvent event;
        for (int i = 0; i < 100; i++) {
            if (check(d, window, 31 /* SelectionNotify */, &event)) {
                unsigned long type, count, after; int bits; unsigned char *data = NULL;
                if (event.pad[7] != 0 && get(d, window, property, 0, 4096, 1, 0, &type, &bits, &count, &after, &data) == 0 && data) {
                    for (unsigned long n = 0; n < count; n++) if (((unsigned long *)data)[n] == format) found = 1;
                    release(data);
                }
                break;
            }
            struct timespec pause = { 0, 5000000 }; nanosleep(&pause, NULL);
        }
    }
    pthread_mutex_unlock(&x_lock);
    return found;
}

/* The session and token calls with which the program reads copied files as the signed-in
 * user: one session (0) with this process's user, its shell being this process, unelevated. */
#include <pwd.h>
#include <unistd.h>
void *GetShellWindow(void) { return (void *)1; }
uint32_t GetWindowThreadProcessId(void *window, uint32_t *process) { *process = (uint32_t)getpid(); return (uint32_t)getpid(); }
void *OpenProcess(uint32_t access, int inherit, uint32_t process) { if (process != (uint32_t)getpid()) { errno = 5; return NULL; } return (void *)2; }
int OpenProcessToken(void *process, uint32_t access, void **token) { *token = (void *)3; return 1; }
int GetTokenInformation(void *token, int kind, int32_t *value, int length, int *returned) {
    if (length < 4 || (kind != 12 && kind != 20)) { errno = 87; return 0; }
    *value = 0; *returned = 4;
    return 1;
}
int WTSQuerySessionInformationW(void *server, int session, int kind, wchar16 **buffer, int *bytes) {
    char host[256] = "";
    struct passwd *user = getpwuid(getuid());
    const char *text = kind == 5 && user ? user->pw_name : kind == 7 && gethostname(host, sizeof host) == 0 ? host : NULL;
    if (!text) { errno = 87; return 0; }
    size_t n = strlen(text);
    *buffer = calloc(n + 1, sizeof(wchar16));
    for (size_t i = 0; i < n; i++) (*buffer)[i] = (unsigned char)text[i];
    *bytes = (int)((n + 1) * sizeof(wchar16));
    return 1;
}
void WTSFreeMemory(void *buffer) { free(buffer); }
