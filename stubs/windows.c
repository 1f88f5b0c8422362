/* A stand-in for the Windows host, which these machines lack: the calls of user32, kernel32,
   advapi32 and dwmapi that the helper makes on the commands that run here, built into
   libuser32.so, libkernel32.so, libadvapi32.so and libdwmapi.so beside Renbevex.Helper.exe.
   It answers from the desktop described in the file named by WINDOWS_DESKTOP (README.md
   describes its records) and writes what changes back to that file. */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void *HWND;
typedef struct { uint32_t size, flags; HWND active, focus, capture, menu, move, caret; int32_t caret_rect[4]; } GUITHREADINFO;
typedef struct {
    uint32_t type;
    union {
        struct { uint16_t key, scan; uint32_t flags, time; uintptr_t extra; } keyboard;
        struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } mouse;
    };
} INPUT;

enum { Lines = 1024, Fields = 10 };
static char *fields[Lines][Fields], *storage[Lines];
static int counts[Lines], lines;

static int arity(const char *kind) {
    static const char *kinds[] = { "foreground", "held", "token", "child", "element", "window" };
    static const int sizes[] = { 2, 2, 3, 5, 9, 10 };
    for (int i = 0; i < 6; i++) if (!strcmp(kind, kinds[i])) return sizes[i];
    return Fields;
}

/* The file is read again on each call, so each of the four libraries sees what the others wrote.
   A record's fields are split by single spaces, its last field running to the end of the line. */
static void load(void) {
    for (int i = 0; i < lines; i++) free(storage[i]);
    lines = 0;
    FILE *file = fopen(getenv("WINDOWS_DESKTOP") ? getenv("WINDOWS_DESKTOP") : "", "r");
    if (!file) return;
    char *line = NULL, *space;
    size_t size = 0;
    while (lines < Lines && getline(&line, &size, file) >= 0) {
        line[strcspn(line, "\r\n")] = 0;
        char *rest = storage[lines] = strdup(line);
        int n = 0, count = Fields;
        while (n < count - 1 && (space = strchr(rest, ' '))) {
            *space = 0;
            fields[lines][n++] = rest;
            rest = space + 1;
            if (n == 1) count = arity(fields[lines][0]);
        }
        fields[lines][n++] = rest;
        counts[lines++] = n;
    }
    free(line);
    fclose(file);
}

static void save(void) {
    FILE *file = fopen(getenv("WINDOWS_DESKTOP"), "w");
    if (!file) return;
    for (int i = 0; i < lines; i++)
        for (int j = 0; j < counts[i]; j++) fprintf(file, "%s%s", fields[i][j], j + 1 < counts[i] ? " " : "\n");
    fclose(file);
}

static long long number(const char *text) { return strtoll(text, NULL, 0); }

static char *format(long long value) {
    char *text = malloc(24);
    snprintf(text, 24, "%lld", value);
    return text;
}

/* The first record of a kind whose field key holds value; with key 0, the first of that kind. */
static char **find(const char *kind, int key, long long value) {
    for (int i = 0; i < lines; i++)
        if (counts[i] == arity(kind) && !strcmp(fields[i][0], kind) && (!key || number(fields[i][key]) == value)) return fields[i];
    return NULL;
}

static char **window(HWND hwnd) { return find("window", 1, (intptr_t)hwnd); }

/* The top-level window of a window or of a child control. */
static char **top(HWND hwnd) {
    char **child = find("child", 1, (intptr_t)hwnd);
    return child ? find("window", 1, number(child[2])) : window(hwnd);
}

/* UTF-8 to UTF-16. With a buffer, at most count - 1 units and a null are written. */
static int widen(const char *text, uint16_t *buffer, int count) {
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p; ) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        uint16_t units[2] = { c, 0 };
        int size = c >= 0x10000 ? 2 : 1;
        if (size == 2) { units[0] = 0xD800 | (c - 0x10000) >> 10; units[1] = 0xDC00 | (c & 0x3FF); }
        if (buffer && n + size >= count) break;
        if (buffer) memcpy(buffer + n, units, size * sizeof *units);
        n += size;
    }
    if (buffer && count > 0) buffer[n] = 0;
    return n;
}

/* UTF-16 to UTF-8 with the file's escapes: \n for a line break and \\ for a backslash. */
static char *narrow(const uint16_t *units, int n) {
    char *text = malloc(4 * n + 1), *out = text;
    for (int i = 0; i < n; i++) {
        uint32_t c = units[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && units[i + 1] >= 0xDC00 && units[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (units[++i] - 0xDC00);
        if (c == '\n' || c == '\\') { *out++ = '\\'; *out++ = c == '\n' ? 'n' : '\\'; }
        else if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return text;
}

/* Replaces the element's selection with the text and puts the caret after it. A line break,
   "\r\n" or "\r" included, is stored as one "\n". */
static void replace(char **element, const uint16_t *text, int length) {
    char *plain = strdup(element[8]), *out = plain;
    for (const char *in = element[8]; *in; in++) *out++ = *in == '\\' && in[1] ? (*++in == 'n' ? '\n' : *in) : *in;
    *out = 0;
    int n = widen(plain, NULL, 0), added = 0;
    uint16_t *units = malloc((n + length + 1) * sizeof *units), *clean = malloc((length + 1) * sizeof *units);
    for (int i = 0; i < length; i++)
        if (text[i] != '\r' || i + 1 == length || text[i + 1] != '\n') clean[added++] = text[i] == '\r' ? '\n' : text[i];
    widen(plain, units, n + 1);
    long long start = number(element[6]), end = number(element[7]);
    if (start < 0 || start > end || end > n) start = end = n;
    memmove(units + start + added, units + end, (n - end) * sizeof *units);
    memcpy(units + start, clean, added * sizeof *units);
    element[6] = element[7] = format(start + added);
    element[8] = narrow(units, n - (end - start) + added);
    free(units);
    free(clean);
    free(plain);
    save();
}

/* The element that has keyboard focus: that of the foreground window's focus window, or of the
   window itself when it has none. */
static char **focused(void) {
    char **foreground = find("foreground", 0, 0), **top = foreground ? find("window", 1, number(foreground[1])) : NULL;
    return top ? find("element", 1, number(top[4]) ? number(top[4]) : number(top[1])) : NULL;
}

static uint32_t process_of(void *handle) { return handle == (void *)-1 ? (uint32_t)getpid() : *(uint32_t *)handle; }

HWND GetForegroundWindow(void) {
    load();
    char **foreground = find("foreground", 0, 0);
    return foreground ? (HWND)(intptr_t)number(foreground[1]) : NULL;
}

/* The thread id of a window is the handle of its top-level window. */
uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *process) {
    load();
    char **record = top(hwnd);
    if (process) *process = record ? number(record[2]) : 0;
    return record ? number(record[1]) : 0;
}

int GetGUIThreadInfo(uint32_t thread, GUITHREADINFO *info) {
    load();
    char **record = find("window", 1, thread);
    if (!record || info->size != sizeof *info) return 0;
    info->active = (HWND)(intptr_t)thread;
    info->focus = (HWND)(intptr_t)number(record[4]);
    return 1;
}

int GetClassNameW(HWND hwnd, uint16_t *name, int count) {
    load();
    char **child = find("child", 1, (intptr_t)hwnd), **record = window(hwnd);
    return child ? widen(child[3], name, count) : record ? widen(record[3], name, count) : 0;
}

/* -16 is GWL_STYLE and -20 GWL_EXSTYLE. */
intptr_t GetWindowLongPtrW(HWND hwnd, int index) {
    load();
    char **child = find("child", 1, (intptr_t)hwnd), **record = window(hwnd);
    if (child) return index == -16 ? number(child[4]) : 0;
    return !record ? 0 : index == -16 ? number(record[5]) : index == -20 ? number(record[6]) : 0;
}

int GetWindowTextLengthW(HWND hwnd) {
    load();
    char **record = window(hwnd);
    return record ? widen(record[9], NULL, 0) : 0;
}

int GetWindowTextW(HWND hwnd, uint16_t *text, int count) {
    load();
    char **record = window(hwnd);
    return record ? widen(record[9], text, count) : 0;
}

/* 4 is GW_OWNER. */
HWND GetWindow(HWND hwnd, uint32_t command) {
    load();
    char **record = window(hwnd);
    return record && command == 4 ? (HWND)(intptr_t)number(record[7]) : NULL;
}

int IsWindowVisible(HWND hwnd) {
    load();
    char **record = window(hwnd);
    return record && strchr(record[8], 'v');
}

int IsIconic(HWND hwnd) {
    load();
    char **record = window(hwnd);
    return record && strchr(record[8], 'i');
}

/* 9 is SW_RESTORE: the window is shown and no longer minimised. */
int ShowWindow(HWND hwnd, int command) {
    load();
    char **record = window(hwnd);
    int visible = record && strchr(record[8], 'v');
    if (record && command == 9) {
        record[8] = strchr(record[8], 'c') ? "vc" : "v";
        save();
    }
    return visible;
}

int SetForegroundWindow(HWND hwnd) {
    load();
    char **foreground = find("foreground", 0, 0);
    if (!window(hwnd)) return 0;
    if (!foreground && lines < Lines) {
        foreground = fields[lines];
        foreground[0] = "foreground";
        storage[lines] = NULL;
        counts[lines++] = 2;
    }
    foreground[1] = format((intptr_t)hwnd);
    save();
    return 1;
}

int EnumWindows(int (*callback)(HWND, intptr_t), intptr_t parameter) {
    load();
    HWND handles[Lines];
    int n = 0;
    for (int i = 0; i < lines; i++)
        if (counts[i] == arity("window") && !strcmp(fields[i][0], "window")) handles[n++] = (HWND)(intptr_t)number(fields[i][1]);
    for (int i = 0; i < n && callback(handles[i], parameter); i++) {}
    return 1;
}

short GetAsyncKeyState(int key) {
    load();
    return find("held", 1, key) ? (short)0x8000 : 0;
}

/* Unicode key downs (flag 4) type their unit and an Enter (0x0D) down a line break, into the
   focused element; key ups (flag 2) type nothing. */
uint32_t SendInput(uint32_t count, const INPUT *inputs, int size) {
    if (size != sizeof(INPUT)) return 0;
    load();
    uint16_t *typed = malloc((count + 1) * sizeof *typed);
    int n = 0;
    for (uint32_t i = 0; i < count; i++) {
        if (inputs[i].type != 1 || inputs[i].keyboard.flags & 2) continue;
        if (inputs[i].keyboard.flags & 4) typed[n++] = inputs[i].keyboard.scan;
        else if (inputs[i].keyboard.key == 0x0D) typed[n++] = '\n';
    }
    char **element = focused();
    if (element && n) replace(element, typed, n);
    free(typed);
    return count;
}

/* 0xC2 is EM_REPLACESEL. */
intptr_t SendMessageTimeoutW(HWND hwnd, uint32_t message, uintptr_t wparam, const uint16_t *text, uint32_t flags, uint32_t timeout, uintptr_t *result) {
    load();
    char **element = find("element", 1, (intptr_t)hwnd);
    if (message != 0xC2 || !element || !text) return 0;
    int n = 0;
    while (text[n]) n++;
    replace(element, text, n);
    if (result) *result = 0;
    return 1;
}

/* 14 is DWMWA_CLOAKED. */
int32_t DwmGetWindowAttribute(HWND hwnd, uint32_t attribute, void *value, uint32_t size) {
    load();
    char **record = window(hwnd);
    if (!record || attribute != 14 || size != 4) return (int32_t)0x80070057;
    *(uint32_t *)value = strchr(record[8], 'c') != NULL;
    return 0;
}

void *GetCurrentProcess(void) { return (void *)-1; }

/* A process handle holds its process id; it opens for a process that exists on this machine. */
void *OpenProcess(uint32_t access, int inherit, uint32_t process) {
    if ((int32_t)process <= 0 || (kill(process, 0) && errno != EPERM)) return NULL;
    uint32_t *handle = malloc(sizeof *handle);
    *handle = process;
    return handle;
}

int CloseHandle(void *handle) {
    if (handle && handle != (void *)-1) free(handle);
    return handle != NULL;
}

/* A token handle holds the id of its process, as a process handle does. */
int OpenProcessToken(void *process, uint32_t access, void **token) {
    if (!process) return 0;
    uint32_t *handle = malloc(sizeof *handle);
    *handle = process_of(process);
    *token = handle;
    return 1;
}

/* 20 is TokenElevation and 25 TokenIntegrityLevel. The label is a TOKEN_MANDATORY_LABEL
   followed by its SID: revision 1, one sub-authority, the mandatory label authority (16), and the
   level, 0x1000 low, 0x2000 medium or 0x3000 high. */
int GetTokenInformation(void *token, int type, void *buffer, uint32_t length, uint32_t *returned) {
    load();
    char **record = find("token", 1, *(uint32_t *)token);
    int elevated = record && !strcmp(record[2], "elevated"), low = record && !strcmp(record[2], "low");
    if (type == 20) {
        *returned = 4;
        if (length < 4) return 0;
        *(uint32_t *)buffer = elevated;
        return 1;
    }
    struct { void *sid; uint32_t attributes; uint8_t revision, count, authority[6]; uint32_t level; } *label = buffer;
    *returned = sizeof *label;
    if (type != 25 || length < sizeof *label) return 0;
    label->sid = &label->revision;
    label->attributes = 0x60;
    label->revision = label->count = 1;
    memset(label->authority, 0, 6);
    label->authority[5] = 16;
    label->level = elevated ? 0x3000 : low ? 0x1000 : 0x2000;
    return 1;
}
