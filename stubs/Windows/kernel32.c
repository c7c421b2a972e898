/*
 * Stand-in for the kernel32.dll functions the recorder calls, for runs off Windows: power requests
 * (SleepGuard) and waitable timers (WakeTimers). Each handle keeps its real state: a request's
 * active counts per type, a timer's due time and whether it is armed. Built into the test output as
 * kernel32.dll.so, where .NET's DllImport probing finds it for "kernel32.dll". StubRequestActive and
 * StubTimerState let a test read that state.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef int BOOL;
enum { REQUEST = 0x52455131, TIMER = 0x54494d31 };

typedef struct {
    int kind;
    int active[4];      /* power request: how often each request type is set */
    int armed;          /* timer: set and not cancelled */
    int64_t due;        /* timer: absolute due time as a UTC file time */
    int resume;         /* timer: whether it wakes the system */
} Handle;

static Handle *as(void *handle, int kind)
{
    Handle *h = handle;
    if (h == NULL || h == (void *)-1 || h->kind != kind) { errno = EINVAL; return NULL; }
    return h;
}

static Handle *create(int kind)
{
    Handle *h = calloc(1, sizeof *h);
    if (h == NULL) return NULL;
    h->kind = kind;
    return h;
}

/* Now as a file time: 100-nanosecond intervals since 1601-01-01 UTC. */
static int64_t file_time_now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return ((int64_t)now.tv_sec + 11644473600LL) * 10000000LL + now.tv_nsec / 100;
}

void *PowerCreateRequest(const void *context) { (void)context; return create(REQUEST); }

BOOL PowerSetRequest(void *request, int type)
{
    Handle *h = as(request, REQUEST);
    if (h == NULL || type < 0 || type > 3) return 0;
    h->active[type]++;
    return 1;
}

BOOL PowerClearRequest(void *request, int type)
{
    Handle *h = as(request, REQUEST);
    if (h == NULL || type < 0 || type > 3 || h->active[type] == 0) { errno = EINVAL; return 0; }
    h->active[type]--;
    return 1;
}

void *CreateWaitableTimerW(const void *attributes, BOOL manual_reset, const uint16_t *name)
{
    (void)attributes; (void)manual_reset; (void)name;
    return create(TIMER);
}

/* A positive due time is absolute, a negative one relative to now. */
BOOL SetWaitableTimer(void *timer, const int64_t *due, int period, void *routine, void *argument, BOOL resume)
{
    Handle *h = as(timer, TIMER);
    (void)period; (void)routine; (void)argument;
    if (h == NULL || due == NULL) return 0;
    h->due = *due >= 0 ? *due : file_time_now() - *due;
    h->resume = resume;
    h->armed = 1;
    return 1;
}

BOOL CancelWaitableTimer(void *timer)
{
    Handle *h = as(timer, TIMER);
    if (h == NULL) return 0;
    h->armed = 0;
    return 1;
}

BOOL CloseHandle(void *handle)
{
    Handle *h = handle;
    if (h == NULL || h == (void *)-1 || (h->kind != REQUEST && h->kind != TIMER)) { errno = EINVAL; return 0; }
    h->kind = 0;
    free(h);
    return 1;
}

void *LocalFree(void *memory) { free(memory); return NULL; }

int StubRequestActive(void *request, int type)
{
    Handle *h = as(request, REQUEST);
    return h == NULL || type < 0 || type > 3 ? -1 : h->active[type];
}

/* Whether the timer is armed to wake the system; its due time goes to *due. */
int StubTimerState(void *timer, int64_t *due)
{
    Handle *h = as(timer, TIMER);
    if (h == NULL) return -1;
    *due = h->due;
    return h->armed && h->resume;
}
