/*
 * Stand-in for the Windows host: the few user32.dll and kernel32.dll calls Mio makes, so its
 * shortcut and keyboard listener run under Mono on Linux. Not a Windows rebuild: there is no
 * keyboard, no foreground window and no global hotkey delivery here. Built as libuser32.so;
 * Mono finds it beside the assembly that declares the DllImport or on LD_LIBRARY_PATH, and the
 * kernel32 entries resolve from it once it is loaded.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define WM_QUIT 0x0012
#define WM_TIMER 0x0113

typedef struct {
    void *hwnd;
    uint32_t message;
    uintptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t x, y;
    uint32_t privateValue;
} MSG;

typedef struct Posted { MSG msg; struct Posted *next; } Posted;
typedef struct Timer { uintptr_t id; uint32_t interval; struct timespec due; struct Timer *next; } Timer;
typedef struct Queue { uint32_t thread; Posted *first, *last; Timer *timers; pthread_cond_t changed; struct Queue *next; } Queue;
typedef struct HotKey { void *window; int id; uint32_t mods, key; struct HotKey *next; } HotKey;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Queue *queues;
static HotKey *hotkeys;
static intptr_t hooks;

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void *GetModuleHandle(const char *name) { (void)name; return (void *)1; }

int RegisterHotKey(void *window, int id, uint32_t mods, uint32_t key) {
    mods &= ~0x4000u;
    pthread_mutex_lock(&lock);
    for (HotKey *h = hotkeys; h; h = h->next)
        if ((h->window == window && h->id == id) || (h->mods == mods && h->key == key)) { pthread_mutex_unlock(&lock); return 0; }
    HotKey *h = malloc(sizeof *h);
    h->window = window; h->id = id; h->mods = mods; h->key = key; h->next = hotkeys; hotkeys = h;
    pthread_mutex_unlock(&lock);
    return 1;
}

int UnregisterHotKey(void *window, int id) {
    int found = 0;
    pthread_mutex_lock(&lock);
    for (HotKey **p = &hotkeys; *p; p = &(*p)->next)
        if ((*p)->window == window && (*p)->id == id) { HotKey *h = *p; *p = h->next; free(h); found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

static Queue *find(uint32_t thread) {
    for (Queue *q = queues; q; q = q->next) if (q->thread == thread) return q;
    return NULL;
}

/* The calling thread's queue, created on first use; the lock is held. */
static Queue *own(void) {
    uint32_t thread = GetCurrentThreadId();
    Queue *q = find(thread);
    if (!q) {
        q = calloc(1, sizeof *q);
        q->thread = thread;
        pthread_condattr_t attributes;
        pthread_condattr_init(&attributes);
        pthread_condattr_setclock(&attributes, CLOCK_MONOTONIC);
        pthread_cond_init(&q->changed, &attributes);
        q->next = queues; queues = q;
    }
    return q;
}

/* Creates the calling thread's queue; nothing is ever waiting in it here. */
int PeekMessage(MSG *msg, void *window, uint32_t min, uint32_t max, uint32_t remove) {
    (void)msg; (void)window; (void)min; (void)max; (void)remove;
    pthread_mutex_lock(&lock);
    own();
    pthread_mutex_unlock(&lock);
    return 0;
}

int PostThreadMessage(uint32_t thread, uint32_t message, uintptr_t w, intptr_t l) {
    pthread_mutex_lock(&lock);
    Queue *q = find(thread);
    if (q) {
        Posted *p = calloc(1, sizeof *p);
        p->msg.message = message; p->msg.wParam = w; p->msg.lParam = l;
        if (q->last) q->last->next = p; else q->first = p;
        q->last = p;
        pthread_cond_signal(&q->changed);
    }
    pthread_mutex_unlock(&lock);
    return q != NULL;
}

static void later(struct timespec *t, uint32_t ms) {
    clock_gettime(CLOCK_MONOTONIC, t);
    t->tv_sec += ms / 1000; t->tv_nsec += (long)(ms % 1000) * 1000000L;
    if (t->tv_nsec >= 1000000000L) { t->tv_sec++; t->tv_nsec -= 1000000000L; }
}

static int before(const struct timespec *a, const struct timespec *b) {
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

/* Blocks until a posted message or a due timer tick; returns 0 for WM_QUIT. */
int GetMessage(MSG *msg, void *window, uint32_t min, uint32_t max) {
    (void)window; (void)min; (void)max;
    pthread_mutex_lock(&lock);
    Queue *q = own();
    for (;;) {
        if (q->first) {
            Posted *p = q->first;
            q->first = p->next;
            if (!q->first) q->last = NULL;
            *msg = p->msg;
            free(p);
            break;
        }
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        Timer *next = NULL;
        for (Timer *t = q->timers; t; t = t->next) if (!next || before(&t->due, &next->due)) next = t;
        if (next && !before(&now, &next->due)) {
            MSG tick = { 0 };
            tick.message = WM_TIMER; tick.wParam = next->id;
            *msg = tick;
            later(&next->due, next->interval);
            break;
        }
        if (next) pthread_cond_timedwait(&q->changed, &lock, &next->due);
        else pthread_cond_wait(&q->changed, &lock);
    }
    pthread_mutex_unlock(&lock);
    return msg->message == WM_QUIT ? 0 : 1;
}

uintptr_t SetTimer(void *window, uintptr_t id, uint32_t ms, void *callback) {
    (void)window; (void)callback;
    pthread_mutex_lock(&lock);
    Queue *q = own();
    Timer *t = q->timers;
    while (t && t->id != id) t = t->next;
    if (!t) { t = calloc(1, sizeof *t); t->id = id; t->next = q->timers; q->timers = t; }
    t->interval = ms;
    later(&t->due, ms);
    pthread_cond_signal(&q->changed);
    pthread_mutex_unlock(&lock);
    return id;
}

int KillTimer(void *window, uintptr_t id) {
    (void)window;
    int found = 0;
    pthread_mutex_lock(&lock);
    Queue *q = find(GetCurrentThreadId());
    for (Timer **p = q ? &q->timers : NULL; p && *p; p = &(*p)->next)
        if ((*p)->id == id) { Timer *t = *p; *p = t->next; free(t); found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

int TranslateMessage(MSG *msg) { (void)msg; return 0; }
intptr_t DispatchMessage(MSG *msg) { (void)msg; return 0; }

void *SetWindowsHookEx(int kind, void *callback, void *module, uint32_t thread) {
    (void)kind; (void)callback; (void)module; (void)thread;
    pthread_mutex_lock(&lock);
    intptr_t hook = ++hooks;
    pthread_mutex_unlock(&lock);
    return (void *)hook;
}

int UnhookWindowsHookEx(void *hook) { (void)hook; return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { (void)hook; (void)code; (void)w; (void)l; return 0; }

void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid) { (void)window; if (pid) *pid = 0; return 0; }
int16_t GetAsyncKeyState(int key) { (void)key; return 0; }
int SystemParametersInfo(uint32_t action, uint32_t param, void *value, uint32_t flags) { (void)action; (void)param; (void)value; (void)flags; return 1; }
