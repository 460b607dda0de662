/*
 * Stand-in for Windows CE (coredll.dll, btdrt.dll) and desktop Windows (kernel32.dll,
 * user32.dll): only the functions the library calls. One library, loaded under each of those
 * names (the others are links to it), so all share one state. Strings arrive as UTF-8; the last
 * error is errno. What the device shows or is given lives in the device folder: $DEVICE_DIR,
 * else "device" in the working folder.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/sysinfo.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define WIN_ERROR_FILE_NOT_FOUND 2
#define WIN_ERROR_INVALID_HANDLE 6
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define KEYEVENTF_KEYUP 2
#define MAX_HANDLES 1024
#define MAX_NAME 64

typedef int32_t BOOL;

typedef struct
{
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct
{
    uint32_t vkCode, scanCode, flags, time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

typedef int32_t (*HOOKPROC)(int32_t code, int32_t wParam, KBDLLHOOKSTRUCT *lParam);

typedef struct
{
    int32_t dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys, dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual;
} MEMORYSTATUS;

typedef struct
{
    uint32_t dwSize, dwFlags, dwMaxMessages, cbMaxMessage;
    BOOL bReadAccess;
} MSGQUEUEOPTIONS;

typedef struct
{
    int32_t channel, flocal;
    int64_t device;
    int32_t imtu, iminmtu, imaxmtu, isendquota, irecvquota;
    uint8_t uuidService[16];
    int32_t uiportflags;
} PORTEMUPortParams;

/* ------------------------------------------------------------------ the device folder */

static void device_path(char *buf, size_t size, const char *name)
{
    const char *dir = getenv("DEVICE_DIR");
    snprintf(buf, size, "%s/%s", dir && *dir ? dir : "device", name);
}

static void device_write(const char *name, const char *mode, const char *text)
{
    char path[PATH_MAX];
    device_path(path, sizeof path, name);
    FILE *f = fopen(path, mode);
    if (f)
    {
        fprintf(f, "%s\n", text);
        fclose(f);
    }
}

/* Reads the file's lines into lines[max]; returns their number, 0 for a missing file. */
static int device_lines(const char *name, char lines[][MAX_NAME], int max)
{
    char path[PATH_MAX];
    device_path(path, sizeof path, name);
    FILE *f = fopen(path, "r");
    int n = 0;
    if (!f)
        return 0;
    while (n < max && fgets(lines[n], MAX_NAME, f))
    {
        lines[n][strcspn(lines[n], "\r\n")] = 0;
        if (lines[n][0])
            n++;
    }
    fclose(f);
    return n;
}

/* ------------------------------------------------------------------ handles */

enum { H_FREE, H_FILE, H_QUEUE, H_NOTIFY, H_DRIVER, H_PORT };

struct record
{
    struct record *next;
    BOOL attached;
    char name[MAX_NAME];
};

struct queue
{
    pthread_mutex_t lock;
    pthread_cond_t cond;
    struct record *first, *last;
    int closed, watching;
    char names[64][MAX_NAME];
    int count;
};

struct relay
{
    pthread_t thread;
    int master, slave, sock, stop;
    char link[PATH_MAX];
};

struct handle
{
    intptr_t value;
    int type, fd, port;
    struct queue *queue;
    struct relay *relay;
};

static pthread_mutex_t handles_lock = PTHREAD_MUTEX_INITIALIZER;
static struct handle handles[MAX_HANDLES];
static intptr_t next_handle;

/* A new handle; values are never reused, and differ from run to run. */
static struct handle *handle_new(int type)
{
    pthread_mutex_lock(&handles_lock);
    if (!next_handle)
        next_handle = ((intptr_t)(getpid() & 0x7FFF) << 16) + 0x100;
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i].type == H_FREE)
        {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].type = type;
            handles[i].value = next_handle++;
            pthread_mutex_unlock(&handles_lock);
            return &handles[i];
        }
    }
    pthread_mutex_unlock(&handles_lock);
    return NULL;
}

/* The handle of that value and type (any type for H_FREE), else NULL with the last error set. */
static struct handle *handle_get(void *value, int type)
{
    pthread_mutex_lock(&handles_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i].type != H_FREE && handles[i].value == (intptr_t)value && (type == H_FREE || handles[i].type == type))
        {
            pthread_mutex_unlock(&handles_lock);
            return &handles[i];
        }
    }
    pthread_mutex_unlock(&handles_lock);
    errno = WIN_ERROR_INVALID_HANDLE;
    return NULL;
}

static void handle_free(struct handle *h)
{
    pthread_mutex_lock(&handles_lock);
    h->type = H_FREE;
    pthread_mutex_unlock(&handles_lock);
}

/* ------------------------------------------------------------------ clock */

static pthread_mutex_t clock_lock = PTHREAD_MUTEX_INITIALIZER;
static int64_t clock_offset_ms;

static int64_t device_now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    pthread_mutex_lock(&clock_lock);
    int64_t now = (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000 + clock_offset_ms;
    pthread_mutex_unlock(&clock_lock);
    return now;
}

static void fill_time(SYSTEMTIME *st, const struct tm *tm, int64_t ms)
{
    st->wYear = tm->tm_year + 1900;
    st->wMonth = tm->tm_mon + 1;
    st->wDayOfWeek = tm->tm_wday;
    st->wDay = tm->tm_mday;
    st->wHour = tm->tm_hour;
    st->wMinute = tm->tm_min;
    st->wSecond = tm->tm_sec;
    st->wMilliseconds = ms % 1000;
}

void GetSystemTime(SYSTEMTIME *st)
{
    int64_t now = device_now_ms();
    time_t secs = now / 1000;
    struct tm tm;
    gmtime_r(&secs, &tm);
    fill_time(st, &tm, now);
}

void GetLocalTime(SYSTEMTIME *st)
{
    int64_t now = device_now_ms();
    time_t secs = now / 1000;
    struct tm tm;
    tzset();
    localtime_r(&secs, &tm);
    fill_time(st, &tm, now);
}

/* Moves the device clock to the given UTC time; the machine's clock is not touched. */
uint32_t SetSystemTime(const SYSTEMTIME *st)
{
    static const int days[] = { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
    int leap = (st->wYear % 4 == 0 && st->wYear % 100 != 0) || st->wYear % 400 == 0;
    if (st->wYear < 1601 || st->wMonth < 1 || st->wMonth > 12 || st->wDay < 1
        || st->wDay > days[st->wMonth - 1] - (st->wMonth == 2 && !leap)
        || st->wHour > 23 || st->wMinute > 59 || st->wSecond > 59 || st->wMilliseconds > 999)
        return 0;
    struct tm tm = { 0 };
    tm.tm_year = st->wYear - 1900;
    tm.tm_mon = st->wMonth - 1;
    tm.tm_mday = st->wDay;
    tm.tm_hour = st->wHour;
    tm.tm_min = st->wMinute;
    tm.tm_sec = st->wSecond;
    int64_t wanted = (int64_t)timegm(&tm) * 1000 + st->wMilliseconds;
    int64_t offset = wanted - device_now_ms();
    pthread_mutex_lock(&clock_lock);
    clock_offset_ms += offset;
    pthread_mutex_unlock(&clock_lock);
    return 1;
}

/* ------------------------------------------------------------------ power, display, memory */

int32_t SetSystemPowerState(const char *state, int32_t flags, int32_t options)
{
    char text[MAX_NAME];
    if (state)
        snprintf(text, sizeof text, "%s", state);
    else
        snprintf(text, sizeof text, "0x%X", (unsigned)flags);
    device_write("power", "w", text);
    return 0;
}

void *GetDC(void *hwnd)
{
    return (void *)1;
}

int32_t ReleaseDC(void *hwnd, void *hdc)
{
    return hdc == (void *)1;
}

/* 0x1805 with ContrastSet writes the 16-bit register value (bytes 4 and 5) to "display". */
int32_t ExtEscape(void *hdc, int32_t escape, int32_t cbInput, const uint8_t *in, int32_t cbOutput, void *out)
{
    char text[16];
    if (escape != 0x1805 || cbInput < 6 || !in || in[0] != 1)
        return 0;
    snprintf(text, sizeof text, "%d", in[4] | in[5] << 8);
    device_write("display", "w", text);
    return 1;
}

static int32_t cap(unsigned long long value)
{
    return value > INT32_MAX ? INT32_MAX : (int32_t)value;
}

void GlobalMemoryStatus(MEMORYSTATUS *m)
{
    struct sysinfo si;
    sysinfo(&si);
    unsigned long long unit = si.mem_unit;
    m->dwMemoryLoad = si.totalram ? (int32_t)(100 - si.freeram * 100 / si.totalram) : 0;
    m->dwTotalPhys = cap(si.totalram * unit);
    m->dwAvailPhys = cap(si.freeram * unit);
    m->dwTotalPageFile = cap(si.totalswap * unit);
    m->dwAvailPageFile = cap(si.freeswap * unit);
    m->dwTotalVirtual = cap((si.totalram + si.totalswap) * unit);
    m->dwAvailVirtual = cap((si.freeram + si.freeswap) * unit);
}

/* ------------------------------------------------------------------ input */

struct hook
{
    struct hook *next;
    int keyboard;
    HOOKPROC proc;
};

static pthread_mutex_t hooks_lock = PTHREAD_MUTEX_INITIALIZER;
static struct hook *hooks; /* newest first; unhooked ones are unlinked, not freed */

void *SetWindowsHookEx(int32_t idHook, HOOKPROC callback, void *hInstance, uint32_t threadId)
{
    struct hook *h = calloc(1, sizeof *h);
    h->keyboard = idHook == 13 || idHook == 20;
    h->proc = callback;
    pthread_mutex_lock(&hooks_lock);
    h->next = hooks;
    hooks = h;
    pthread_mutex_unlock(&hooks_lock);
    return h;
}

BOOL UnhookWindowsHookEx(void *hook)
{
    BOOL found = 0;
    pthread_mutex_lock(&hooks_lock);
    for (struct hook **p = &hooks; *p; p = &(*p)->next)
    {
        if (*p == hook)
        {
            *p = (*p)->next;
            found = 1;
            break;
        }
    }
    pthread_mutex_unlock(&hooks_lock);
    return found;
}

/* The first keyboard hook after the given one (NULL: from the newest), else NULL. */
static struct hook *next_keyboard_hook(struct hook *after)
{
    struct hook *found = NULL;
    pthread_mutex_lock(&hooks_lock);
    int passed = after == NULL;
    for (struct hook *h = hooks; h && !found; h = h->next)
    {
        if (passed && h->keyboard)
            found = h;
        if (h == after)
            passed = 1;
    }
    pthread_mutex_unlock(&hooks_lock);
    return found;
}

int32_t CallNextHookEx(void *hook, int32_t code, int32_t wParam, KBDLLHOOKSTRUCT *lParam)
{
    struct hook *next = next_keyboard_hook(hook);
    return next ? next->proc(code, wParam, lParam) : 0;
}

/* Runs the key through the keyboard hooks; unless one swallows it, it goes to "input". */
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, int32_t extra)
{
    KBDLLHOOKSTRUCT info = { vk, scan, flags, (uint32_t)device_now_ms(), (uintptr_t)extra };
    int up = (flags & KEYEVENTF_KEYUP) != 0;
    struct hook *first = next_keyboard_hook(NULL);
    if (first && first->proc(0, up ? WM_KEYUP : WM_KEYDOWN, &info) != 0)
        return;
    char text[32];
    snprintf(text, sizeof text, "key %s %02X", up ? "up" : "down", vk);
    device_write("input", "a", text);
}

void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t buttons, uint32_t extra)
{
    char text[64];
    snprintf(text, sizeof text, "mouse %X %u %u %u", flags, dx, dy, buttons);
    device_write("input", "a", text);
}

int32_t SendMessage(void *hwnd, int32_t msg, BOOL wParam, int32_t lParam)
{
    char text[64];
    snprintf(text, sizeof text, "message %lX %X %d %d", (unsigned long)(uintptr_t)hwnd, (unsigned)msg, wParam, lParam);
    device_write("input", "a", text);
    return 0;
}

intptr_t LoadKeyboardLayout(const char *klid, uint32_t flags)
{
    char *end;
    if (!klid || !*klid)
        return 0;
    unsigned long id = strtoul(klid, &end, 16);
    return *end ? 0 : (intptr_t)id;
}

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW);
}

/* ------------------------------------------------------------------ windows */

void *FindWindow(const char *className, const char *title)
{
    char lines[256][MAX_NAME];
    int n = device_lines("windows", lines, 256);
    for (int i = 0; title && i < n; i++)
    {
        if (strcmp(lines[i], title) == 0)
            return (void *)(intptr_t)(i + 1);
    }
    return NULL;
}

BOOL SetForegroundWindow(void *hwnd)
{
    char lines[256][MAX_NAME];
    int n = device_lines("windows", lines, 256);
    intptr_t i = (intptr_t)hwnd;
    if (i < 1 || i > n)
        return 0;
    device_write("foreground", "w", lines[i - 1]);
    return 1;
}

/* ------------------------------------------------------------------ digital I/O files */

void *CreateFile(const char *name, int32_t access, int32_t share, void *security, int32_t disposition, int32_t flags, void *templ)
{
    char path[PATH_MAX];
    if (!name || strlen(name) != 5 || strncmp(name, "DIO", 3) != 0 || name[3] < '1' || name[3] > '3' || name[4] != ':')
    {
        errno = WIN_ERROR_FILE_NOT_FOUND;
        return (void *)(intptr_t)-1;
    }
    char file[5] = { 'D', 'I', 'O', name[3], 0 };
    device_path(path, sizeof path, file);
    int fd = open(path, O_RDWR | O_CREAT, 0644);
    struct stat st;
    if (fd >= 0 && fstat(fd, &st) == 0 && st.st_size < 8)
        ftruncate(fd, 8);
    struct handle *h = fd >= 0 ? handle_new(H_FILE) : NULL;
    if (!h)
    {
        if (fd >= 0)
            close(fd);
        errno = WIN_ERROR_FILE_NOT_FOUND;
        return (void *)(intptr_t)-1;
    }
    h->fd = fd;
    return (void *)h->value;
}

/* Selects the port that reads and writes go to. */
int32_t SetFilePointer(void *file, int32_t distance, int32_t *high, int32_t method)
{
    struct handle *h = handle_get(file, H_FILE);
    if (!h)
        return -1;
    h->port = distance;
    return distance;
}

BOOL ReadFile(void *file, int8_t *buffer, int32_t count, int32_t *read, void *overlapped)
{
    struct handle *h = handle_get(file, H_FILE);
    ssize_t n = h ? pread(h->fd, buffer, count, h->port) : -1;
    if (n < 0)
    {
        errno = WIN_ERROR_INVALID_HANDLE;
        return 0;
    }
    *read = (int32_t)n;
    return 1;
}

BOOL WriteFile(void *file, const int8_t *buffer, int32_t count, int32_t *written, void *overlapped)
{
    struct handle *h = handle_get(file, H_FILE);
    ssize_t n = h ? pwrite(h->fd, buffer, count, h->port) : -1;
    if (n < 0)
    {
        errno = WIN_ERROR_INVALID_HANDLE;
        return 0;
    }
    *written = (int32_t)n;
    return 1;
}

BOOL CloseHandle(void *object)
{
    struct handle *h = handle_get(object, H_FILE);
    if (!h)
        return 0;
    close(h->fd);
    handle_free(h);
    return 1;
}

/* ------------------------------------------------------------------ device notifications */

/* Queue structures are not freed when closed, so a wait still running on one stays safe. */
void *CreateMsgQueue(const char *name, MSGQUEUEOPTIONS *options)
{
    struct handle *h = handle_new(H_QUEUE);
    if (!h)
        return NULL;
    h->queue = calloc(1, sizeof *h->queue);
    pthread_mutex_init(&h->queue->lock, NULL);
    pthread_cond_init(&h->queue->cond, NULL);
    return (void *)h->value;
}

/* With the queue locked: appends a record and wakes the waiters. */
static void queue_put(struct queue *q, const char *name, BOOL attached)
{
    struct record *r = calloc(1, sizeof *r);
    memcpy(r->name, name, strnlen(name, sizeof r->name - 1));
    r->attached = attached;
    if (q->last)
        q->last->next = r;
    else
        q->first = r;
    q->last = r;
    pthread_cond_broadcast(&q->cond);
}

static int name_in(char names[][MAX_NAME], int count, const char *name)
{
    for (int i = 0; i < count; i++)
    {
        if (strcmp(names[i], name) == 0)
            return 1;
    }
    return 0;
}

/* With the queue locked: queues a record for each device plugged or unplugged since last time. */
static void queue_watch(struct queue *q)
{
    char now[64][MAX_NAME];
    int n = device_lines("devices", now, 64);
    for (int i = 0; i < n; i++)
    {
        if (!name_in(q->names, q->count, now[i]))
            queue_put(q, now[i], 1);
    }
    for (int i = 0; i < q->count; i++)
    {
        if (!name_in(now, n, q->names[i]))
            queue_put(q, q->names[i], 0);
    }
    memcpy(q->names, now, sizeof now);
    q->count = n;
}

void *RequestDeviceNotifications(const uint8_t *devclass, void *msgQueue, BOOL all)
{
    struct handle *qh = handle_get(msgQueue, H_QUEUE);
    struct handle *h = qh ? handle_new(H_NOTIFY) : NULL;
    if (!h)
        return NULL;
    struct queue *q = qh->queue;
    h->queue = q;
    pthread_mutex_lock(&q->lock);
    q->count = device_lines("devices", q->names, 64);
    for (int i = 0; all && i < q->count; i++)
        queue_put(q, q->names[i], 1);
    q->watching = 1;
    pthread_mutex_unlock(&q->lock);
    return (void *)h->value;
}

BOOL StopDeviceNotifications(void *notifications)
{
    struct handle *h = handle_get(notifications, H_NOTIFY);
    if (!h)
        return 0;
    pthread_mutex_lock(&h->queue->lock);
    h->queue->watching = 0;
    pthread_mutex_unlock(&h->queue->lock);
    handle_free(h);
    return 1;
}

static void add_ms(struct timespec *ts, int ms)
{
    clock_gettime(CLOCK_REALTIME, ts);
    ts->tv_sec += ms / 1000;
    ts->tv_nsec += (long)(ms % 1000) * 1000000;
    if (ts->tv_nsec >= 1000000000)
    {
        ts->tv_sec++;
        ts->tv_nsec -= 1000000000;
    }
}

/* 0 once a record is queued, WAIT_TIMEOUT when the time is up, WAIT_FAILED once closed. */
uint32_t WaitForSingleObject(void *object, int32_t milliseconds)
{
    struct handle *h = handle_get(object, H_QUEUE);
    if (!h)
        return WAIT_FAILED;
    struct queue *q = h->queue;
    uint32_t result;
    int waited = 0;
    pthread_mutex_lock(&q->lock);
    for (;;)
    {
        if (q->closed)
        {
            result = WAIT_FAILED;
            break;
        }
        if (q->watching)
            queue_watch(q);
        if (q->first)
        {
            result = 0;
            break;
        }
        if (milliseconds >= 0 && waited >= milliseconds)
        {
            result = WAIT_TIMEOUT;
            break;
        }
        int step = milliseconds >= 0 && milliseconds - waited < 100 ? milliseconds - waited : 100;
        struct timespec ts;
        add_ms(&ts, step);
        pthread_cond_timedwait(&q->cond, &q->lock, &ts);
        waited += step;
    }
    pthread_mutex_unlock(&q->lock);
    if (result == WAIT_FAILED)
        errno = WIN_ERROR_INVALID_HANDLE;
    return result;
}

/* The oldest record as a DEVDETAIL: class GUID, reserved, attached (byte 20), name length in
 * bytes (24), UTF-16 name with its terminator (28). */
BOOL ReadMsgQueue(void *msgQueue, uint8_t *buffer, uint32_t size, uint32_t *read, int32_t timeout, uint32_t *flags)
{
    struct handle *h = handle_get(msgQueue, H_QUEUE);
    if (!h)
        return 0;
    struct queue *q = h->queue;
    struct timespec ts;
    add_ms(&ts, timeout < 0 ? 0 : timeout);
    pthread_mutex_lock(&q->lock);
    int rc = 0;
    while (!q->first && !q->closed && rc == 0)
        rc = timeout < 0 ? pthread_cond_wait(&q->cond, &q->lock) : pthread_cond_timedwait(&q->cond, &q->lock, &ts);
    struct record *r = q->closed ? NULL : q->first;
    if (r)
    {
        q->first = r->next;
        if (!q->first)
            q->last = NULL;
    }
    pthread_mutex_unlock(&q->lock);
    if (!r)
    {
        errno = WIN_ERROR_INVALID_HANDLE;
        return 0;
    }
    uint32_t length = (uint32_t)strlen(r->name);
    uint32_t total = 28 + (length + 1) * 2;
    uint8_t record[28 + MAX_NAME * 2] = { 0 };
    memcpy(record + 20, &r->attached, 4);
    int32_t cbName = (int32_t)length * 2;
    memcpy(record + 24, &cbName, 4);
    for (uint32_t i = 0; i < length; i++)
        record[28 + i * 2] = (uint8_t)r->name[i];
    free(r);
    memcpy(buffer, record, total < size ? total : size);
    *read = total < size ? total : size;
    *flags = 0;
    return 1;
}

BOOL CloseMsgQueue(void *msgQueue)
{
    struct handle *h = handle_get(msgQueue, H_QUEUE);
    if (!h)
        return 0;
    pthread_mutex_lock(&h->queue->lock);
    h->queue->closed = 1;
    pthread_cond_broadcast(&h->queue->cond);
    pthread_mutex_unlock(&h->queue->lock);
    handle_free(h);
    return 1;
}

/* ------------------------------------------------------------------ drivers and Bluetooth */

/* A driver manager that loads nothing: each activation gets a handle of its own. */
void *ActivateDevice(const char *key, uint32_t clientInfo)
{
    struct handle *h = handle_new(H_DRIVER);
    return h ? (void *)h->value : NULL;
}

BOOL DeactivateDevice(void *device)
{
    struct handle *h = handle_get(device, H_DRIVER);
    if (!h)
        return 0;
    handle_free(h);
    return 1;
}

int32_t BthTerminateIdleConnections(void)
{
    return 0;
}

/* ------------------------------------------------------------------ Bluetooth virtual COM ports */

/* Copies bytes both ways between the terminal and the device's connection until stopped. */
static void *relay_run(void *arg)
{
    struct relay *r = arg;
    char buffer[4096];
    while (!r->stop)
    {
        struct pollfd fds[2] = { { r->master, POLLIN, 0 }, { r->sock, POLLIN, 0 } };
        if (poll(fds, 2, 100) <= 0)
            continue;
        for (int i = 0; i < 2; i++)
        {
            if (!(fds[i].revents & (POLLIN | POLLHUP | POLLERR)))
                continue;
            ssize_t n = read(fds[i].fd, buffer, sizeof buffer);
            if (n <= 0)
                return NULL;
            int to = i == 0 ? r->sock : r->master;
            for (ssize_t done = 0, w; done < n; done += w)
            {
                if ((w = write(to, buffer + done, n - done)) <= 0)
                    return NULL;
            }
        }
    }
    return NULL;
}

/* The device's TCP port from the "bluetooth" file, 0 when unknown or it has none. */
static int device_port(int64_t address)
{
    char path[PATH_MAX], line[4096];
    device_path(path, sizeof path, "bluetooth");
    FILE *f = fopen(path, "r");
    int port = 0;
    while (f && !port && fgets(line, sizeof line, f))
    {
        char *fields[4];
        char *save = NULL;
        int n = 0;
        for (char *t = strtok_r(line, "\t", &save); t && n < 4; t = strtok_r(NULL, "\t", &save))
            fields[n++] = t;
        if (n == 4 && (int64_t)strtoull(fields[0], NULL, 16) == address)
            port = atoi(fields[3]);
    }
    if (f)
        fclose(f);
    return port;
}

/* Makes a pseudo-terminal, links <prefix><index> in the working folder to it and relays it to
 * the device's port on 127.0.0.1; 0 when the device is unknown, has no port or does not answer. */
void *RegisterBluetoothCOMPort(const char *prefix, int32_t index, PORTEMUPortParams *params)
{
    int port = device_port(params->device);
    if (!port)
        return NULL;
    struct sockaddr_in addr = { 0 };
    addr.sin_family = AF_INET;
    addr.sin_port = htons(port);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    int sock = socket(AF_INET, SOCK_STREAM, 0);
    if (sock < 0 || connect(sock, (struct sockaddr *)&addr, sizeof addr) != 0)
    {
        if (sock >= 0)
            close(sock);
        return NULL;
    }
    struct relay *r = calloc(1, sizeof *r);
    r->sock = sock;
    r->master = posix_openpt(O_RDWR | O_NOCTTY);
    grantpt(r->master);
    unlockpt(r->master);
    r->slave = open(ptsname(r->master), O_RDWR | O_NOCTTY);
    struct termios tio;
    tcgetattr(r->slave, &tio);
    cfmakeraw(&tio);
    tcsetattr(r->slave, TCSANOW, &tio);
    snprintf(r->link, sizeof r->link, "%s%d", prefix, index);
    unlink(r->link);
    symlink(ptsname(r->master), r->link);
    struct handle *h = handle_new(H_PORT);
    h->relay = r;
    pthread_create(&r->thread, NULL, relay_run, r);
    return (void *)h->value;
}

int32_t DeregisterBluetoothCOMPort(void *port)
{
    struct handle *h = handle_get(port, H_PORT);
    if (!h)
        return 0;
    struct relay *r = h->relay;
    handle_free(h);
    r->stop = 1;
    pthread_join(r->thread, NULL);
    close(r->sock);
    close(r->slave);
    close(r->master);
    unlink(r->link);
    free(r);
    return 1;
}
