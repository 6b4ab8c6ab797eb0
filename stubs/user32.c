/*
 * Stand-in for the Windows desktop (user32.dll and gdi32.dll) on other hosts: the csproj builds this
 * one file twice, as user32.dll and gdi32.dll beside the program, which is what .NET loads for the
 * program's [DllImport("user32.dll")] and [DllImport("gdi32.dll")]. Only the functions that the
 * program declares are here. It reads these lines of the host file named by STUB_HOST_FILE (one item
 * a line, TAB-separated, the kind first; read again whenever its last write time changes):
 *   window      handle  pid  visible(0|1)  left  top  right  bottom  title   (EnumWindows' order)
 *   foreground  handle
 *   dpi         dots-per-inch (every window's; 96 without the line)
 *   mouse       x  y  left-button-down(0|1)
 *   screen      path of a binary PPM (P6): the desktop from (0,0); its size is the one monitor
 * Device contexts and bitmaps are plain memory: BitBlt copies from the screen image (black outside
 * it) and GetDIBits hands out 32-bit BGRA rows.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int BOOL;
typedef intptr_t HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t size; RECT monitor; RECT work; uint32_t flags; } MONITORINFO;
typedef struct {
    uint32_t size; int32_t width; int32_t height; uint16_t planes; uint16_t bit_count;
    uint32_t compression; uint32_t size_image; int32_t x_pels; int32_t y_pels; uint32_t used; uint32_t important;
} BITMAPINFOHEADER;
typedef BOOL (*ENUMWINDOWSPROC)(HANDLE window, HANDLE parameter);

typedef struct {
    HANDLE handle;
    uint32_t pid;
    int visible;
    RECT rect;
    uint16_t title[512];
    int title_length;
} Window;

#define MAX_WINDOWS 256
#define MAX_OBJECTS 256
#define SCREEN_DC ((HANDLE)0x5C0)
#define MONITOR ((HANDLE)0x30)
#define STOCK_BITMAP ((HANDLE)0x5B0)
#define FIRST_OBJECT 0x1000

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static struct timespec loaded_time;
static int loaded;
static Window windows[MAX_WINDOWS];
static int window_count;
static HANDLE foreground;
static uint32_t dpi = 96;
static POINT mouse;
static int mouse_down;
static char screen_path[4096];
static struct timespec screen_time;
static int screen_width, screen_height;
static unsigned char *screen_rgb;

/* A DC (selected >= 0 names its bitmap, -1 none) or a bitmap (pixels != NULL). */
typedef struct { int used; int width, height; unsigned char *pixels; HANDLE selected; } Object;
static Object objects[MAX_OBJECTS];

static int utf8_to_utf16(const char *text, uint16_t *out, int capacity)
{
    int length = 0;
    const unsigned char *p = (const unsigned char *)text;
    while (*p && length < capacity - 1) {
        uint32_t code;
        if (*p < 0x80) code = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { code = ((p[0] & 0x1F) << 6) | (p[1] & 0x3F); p += 2; }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2]) { code = ((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if ((*p & 0xF8) == 0xF0 && p[1] && p[2] && p[3]) {
            code = ((p[0] & 0x07) << 18) | ((p[1] & 0x3F) << 12) | ((p[2] & 0x3F) << 6) | (p[3] & 0x3F); p += 4;
        } else { code = 0xFFFD; p++; }
        if (code >= 0x10000) {
            if (length + 2 >= capacity) break;
            code -= 0x10000;
            out[length++] = (uint16_t)(0xD800 | (code >> 10));
            out[length++] = (uint16_t)(0xDC00 | (code & 0x3FF));
        } else {
            out[length++] = (uint16_t)code;
        }
    }
    return length;
}

/* Splits a line at TABs in place; returns the field count. */
static int split(char *line, char **fields, int most)
{
    int count = 0;
    fields[count++] = line;
    for (char *p = line; *p && count < most; p++) {
        if (*p == '\t') { *p = '\0'; fields[count++] = p + 1; }
    }
    return count;
}

static void load_screen(void)
{
    struct stat info;
    if (screen_path[0] == '\0' || stat(screen_path, &info) != 0) {
        free(screen_rgb);
        screen_rgb = NULL;
        screen_width = screen_height = 0;
        return;
    }
    if (screen_rgb && info.st_mtim.tv_sec == screen_time.tv_sec && info.st_mtim.tv_nsec == screen_time.tv_nsec) return;
    FILE *file = fopen(screen_path, "rb");
    if (!file) return;
    int width = 0, height = 0, maximum = 0, field = 0;
    char magic[3] = { 0 };
    if (fread(magic, 1, 2, file) == 2 && magic[0] == 'P' && magic[1] == '6') {
        int values[3];
        while (field < 3) {
            int c = fgetc(file);
            if (c == EOF) break;
            if (c == '#') { while (c != '\n' && c != EOF) c = fgetc(file); continue; }
            if (c >= '0' && c <= '9') {
                int value = 0;
                while (c >= '0' && c <= '9') { value = value * 10 + (c - '0'); c = fgetc(file); }
                values[field++] = value;
            }
        }
        if (field == 3) { width = values[0]; height = values[1]; maximum = values[2]; }
    }
    unsigned char *rgb = width > 0 && height > 0 && maximum == 255 ? malloc((size_t)width * height * 3) : NULL;
    if (rgb && fread(rgb, 3, (size_t)width * height, file) == (size_t)width * height) {
        free(screen_rgb);
        screen_rgb = rgb;
        screen_width = width;
        screen_height = height;
        screen_time = info.st_mtim;
    } else {
        free(rgb);
    }
    fclose(file);
}

/* Reads the host file again when its last write time has changed. Call with the gate held. */
static void refresh(void)
{
    const char *path = getenv("STUB_HOST_FILE");
    struct stat info;
    if (!path || stat(path, &info) != 0) {
        if (loaded) { window_count = 0; foreground = 0; dpi = 96; mouse_down = 0; screen_path[0] = '\0'; }
        loaded = 0;
        load_screen();
        return;
    }
    if (!loaded || info.st_mtim.tv_sec != loaded_time.tv_sec || info.st_mtim.tv_nsec != loaded_time.tv_nsec) {
        FILE *file = fopen(path, "r");
        if (file) {
            char line[8192];
            window_count = 0; foreground = 0; dpi = 96; mouse.x = mouse.y = 0; mouse_down = 0; screen_path[0] = '\0';
            while (fgets(line, sizeof line, file)) {
                line[strcspn(line, "\r\n")] = '\0';
                char *fields[10];
                int count = split(line, fields, 10);
                if (strcmp(fields[0], "window") == 0 && count >= 9 && window_count < MAX_WINDOWS) {
                    Window *window = &windows[window_count++];
                    window->handle = (HANDLE)strtoll(fields[1], NULL, 10);
                    window->pid = (uint32_t)strtoul(fields[2], NULL, 10);
                    window->visible = atoi(fields[3]);
                    window->rect.left = atoi(fields[4]);
                    window->rect.top = atoi(fields[5]);
                    window->rect.right = atoi(fields[6]);
                    window->rect.bottom = atoi(fields[7]);
                    window->title_length = utf8_to_utf16(fields[8], window->title, 512);
                } else if (strcmp(fields[0], "foreground") == 0 && count >= 2) {
                    foreground = (HANDLE)strtoll(fields[1], NULL, 10);
                } else if (strcmp(fields[0], "dpi") == 0 && count >= 2) {
                    dpi = (uint32_t)strtoul(fields[1], NULL, 10);
                } else if (strcmp(fields[0], "mouse") == 0 && count >= 4) {
                    mouse.x = atoi(fields[1]);
                    mouse.y = atoi(fields[2]);
                    mouse_down = atoi(fields[3]);
                } else if (strcmp(fields[0], "screen") == 0 && count >= 2) {
                    snprintf(screen_path, sizeof screen_path, "%s", fields[1]);
                }
            }
            fclose(file);
            loaded = 1;
            loaded_time = info.st_mtim;
        }
    }
    load_screen();
}

static Window *find_window(HANDLE handle)
{
    for (int index = 0; index < window_count; index++) {
        if (windows[index].handle == handle) return &windows[index];
    }
    return NULL;
}

static Object *find_object(HANDLE handle)
{
    intptr_t index = handle - FIRST_OBJECT;
    return index >= 0 && index < MAX_OBJECTS && objects[index].used ? &objects[index] : NULL;
}

static HANDLE new_object(int width, int height, unsigned char *pixels)
{
    for (int index = 0; index < MAX_OBJECTS; index++) {
        if (!objects[index].used) {
            objects[index] = (Object){ 1, width, height, pixels, -1 };
            return FIRST_OBJECT + index;
        }
    }
    free(pixels);
    return 0;
}

/* user32 */

BOOL EnumWindows(ENUMWINDOWSPROC callback, HANDLE parameter)
{
    HANDLE handles[MAX_WINDOWS];
    pthread_mutex_lock(&gate);
    refresh();
    int count = window_count;
    for (int index = 0; index < count; index++) handles[index] = windows[index].handle;
    pthread_mutex_unlock(&gate);
    for (int index = 0; index < count; index++) {
        if (!callback(handles[index], parameter)) break;
    }
    return 1;
}

BOOL IsWindowVisible(HANDLE handle)
{
    pthread_mutex_lock(&gate);
    refresh();
    Window *window = find_window(handle);
    BOOL visible = window && window->visible;
    pthread_mutex_unlock(&gate);
    return visible;
}

uint32_t GetWindowThreadProcessId(HANDLE handle, uint32_t *process_id)
{
    pthread_mutex_lock(&gate);
    refresh();
    Window *window = find_window(handle);
    uint32_t pid = window ? window->pid : 0;
    pthread_mutex_unlock(&gate);
    if (process_id) *process_id = pid;
    return pid;
}

int GetWindowTextLength(HANDLE handle)
{
    pthread_mutex_lock(&gate);
    refresh();
    Window *window = find_window(handle);
    int length = window ? window->title_length : 0;
    pthread_mutex_unlock(&gate);
    return length;
}

int GetWindowText(HANDLE handle, uint16_t *text, int max_count)
{
    if (!text || max_count <= 0) return 0;
    pthread_mutex_lock(&gate);
    refresh();
    Window *window = find_window(handle);
    int length = window ? window->title_length : 0;
    if (length > max_count - 1) length = max_count - 1;
    if (window) memcpy(text, window->title, (size_t)length * sizeof(uint16_t));
    text[length] = 0;
    pthread_mutex_unlock(&gate);
    return length;
}

BOOL GetWindowRect(HANDLE handle, RECT *rect)
{
    pthread_mutex_lock(&gate);
    refresh();
    Window *window = find_window(handle);
    if (window) *rect = window->rect;
    pthread_mutex_unlock(&gate);
    return window != NULL;
}

HANDLE GetForegroundWindow(void)
{
    pthread_mutex_lock(&gate);
    refresh();
    HANDLE handle = foreground;
    pthread_mutex_unlock(&gate);
    return handle;
}

uint32_t GetDpiForWindow(HANDLE handle)
{
    (void)handle;
    pthread_mutex_lock(&gate);
    refresh();
    uint32_t value = dpi;
    pthread_mutex_unlock(&gate);
    return value;
}

BOOL SetProcessDPIAware(void)
{
    return 1;
}

int16_t GetAsyncKeyState(int virtual_key)
{
    pthread_mutex_lock(&gate);
    refresh();
    int down = virtual_key == 1 && mouse_down;
    pthread_mutex_unlock(&gate);
    return down ? (int16_t)0x8000 : 0;
}

BOOL GetCursorPos(POINT *point)
{
    pthread_mutex_lock(&gate);
    refresh();
    *point = mouse;
    pthread_mutex_unlock(&gate);
    return 1;
}

/* The one monitor is the screen image; without one there is none. */
HANDLE MonitorFromPoint(POINT point, uint32_t flags)
{
    (void)point;
    (void)flags;
    pthread_mutex_lock(&gate);
    refresh();
    HANDLE monitor = screen_rgb ? MONITOR : 0;
    pthread_mutex_unlock(&gate);
    return monitor;
}

BOOL GetMonitorInfo(HANDLE monitor, MONITORINFO *info)
{
    pthread_mutex_lock(&gate);
    refresh();
    BOOL found = monitor == MONITOR && screen_rgb != NULL;
    if (found) {
        info->monitor = (RECT){ 0, 0, screen_width, screen_height };
        info->work = info->monitor;
        info->flags = 1;
    }
    pthread_mutex_unlock(&gate);
    return found;
}

HANDLE GetDC(HANDLE window)
{
    return window == 0 ? SCREEN_DC : 0;
}

int ReleaseDC(HANDLE window, HANDLE dc)
{
    (void)window;
    return dc == SCREEN_DC;
}

/* gdi32 */

HANDLE CreateCompatibleDC(HANDLE dc)
{
    (void)dc;
    pthread_mutex_lock(&gate);
    HANDLE handle = new_object(0, 0, NULL);
    pthread_mutex_unlock(&gate);
    return handle;
}

HANDLE CreateCompatibleBitmap(HANDLE dc, int width, int height)
{
    (void)dc;
    if (width <= 0 || height <= 0) return 0;
    unsigned char *pixels = calloc((size_t)width * height, 4);
    if (!pixels) return 0;
    pthread_mutex_lock(&gate);
    HANDLE handle = new_object(width, height, pixels);
    pthread_mutex_unlock(&gate);
    return handle;
}

HANDLE SelectObject(HANDLE dc, HANDLE value)
{
    pthread_mutex_lock(&gate);
    Object *context = find_object(dc);
    HANDLE previous = 0;
    if (context && !context->pixels && (value == STOCK_BITMAP || find_object(value))) {
        previous = context->selected < 0 ? STOCK_BITMAP : context->selected;
        context->selected = value == STOCK_BITMAP ? -1 : value;
    }
    pthread_mutex_unlock(&gate);
    return previous;
}

BOOL BitBlt(HANDLE destination, int x, int y, int width, int height, HANDLE source, int source_x, int source_y, uint32_t operation)
{
    (void)operation;
    pthread_mutex_lock(&gate);
    refresh();
    Object *context = find_object(destination);
    Object *bitmap = context && context->selected >= 0 ? find_object(context->selected) : NULL;
    BOOL done = bitmap && source == SCREEN_DC;
    for (int row = 0; done && row < height; row++) {
        for (int column = 0; column < width; column++) {
            int to_x = x + column, to_y = y + row, from_x = source_x + column, from_y = source_y + row;
            if (to_x < 0 || to_y < 0 || to_x >= bitmap->width || to_y >= bitmap->height) continue;
            unsigned char *to = bitmap->pixels + ((size_t)to_y * bitmap->width + to_x) * 4;
            if (screen_rgb && from_x >= 0 && from_y >= 0 && from_x < screen_width && from_y < screen_height) {
                const unsigned char *from = screen_rgb + ((size_t)from_y * screen_width + from_x) * 3;
                to[0] = from[2];
                to[1] = from[1];
                to[2] = from[0];
            } else {
                to[0] = to[1] = to[2] = 0;
            }
            to[3] = 0;
        }
    }
    pthread_mutex_unlock(&gate);
    return done;
}

int GetDIBits(HANDLE dc, HANDLE handle, uint32_t start, uint32_t lines, unsigned char *pixels, BITMAPINFOHEADER *info, uint32_t usage)
{
    (void)dc;
    (void)usage;
    pthread_mutex_lock(&gate);
    Object *bitmap = find_object(handle);
    int copied = 0;
    if (bitmap && bitmap->pixels && info->bit_count == 32 && info->width == bitmap->width) {
        int top_down = info->height < 0;
        for (uint32_t line = 0; line < lines && start + line < (uint32_t)bitmap->height; line++) {
            /* Line 0 of a bottom-up bitmap is its last row. */
            uint32_t row = top_down ? start + line : (uint32_t)bitmap->height - 1 - (start + line);
            memcpy(pixels + (size_t)line * bitmap->width * 4, bitmap->pixels + (size_t)row * bitmap->width * 4, (size_t)bitmap->width * 4);
            copied++;
        }
    }
    pthread_mutex_unlock(&gate);
    return copied;
}

BOOL DeleteObject(HANDLE handle)
{
    pthread_mutex_lock(&gate);
    Object *object = find_object(handle);
    if (object) { free(object->pixels); object->used = 0; }
    pthread_mutex_unlock(&gate);
    return object != NULL;
}

BOOL DeleteDC(HANDLE dc)
{
    return DeleteObject(dc);
}
