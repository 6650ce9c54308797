/* Stand-in for Windows, which these machines lack: the few entry points of kernel32, user32, msvcrt
   and the native half of evnotro that the module, its example and its tests call. The build compiles
   this file into libkernel32.so and copies it to libuser32.so, libmsvcrt.so and libevnotro.so; free
   and strlen come from the C library. */
#define _GNU_SOURCE
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

int InterlockedExchange(int *target, int value) { return __atomic_exchange_n(target, value, __ATOMIC_SEQ_CST); }

unsigned GetCurrentThreadId(void) { return (unsigned)gettid(); }

void Sleep(unsigned ms)
{
    struct timespec t = { ms / 1000, ms % 1000 * 1000000L };
    nanosleep(&t, NULL);
}

typedef struct { int manual, set; } event;

void *CreateEventA(void *attributes, int manualReset, int initialState, const char *name)
{
    event *e = malloc(sizeof *e);
    e->manual = manualReset;
    e->set = initialState;
    return e;
}

int SetEvent(event *e)
{
    __atomic_store_n(&e->set, 1, __ATOMIC_SEQ_CST);
    return 1;
}

/* Returns the index of a signalled handle (an auto-reset event is reset), else 258, WAIT_TIMEOUT. */
unsigned MsgWaitForMultipleObjects(unsigned count, event **handles, int waitAll, unsigned ms, unsigned wakeMask)
{
    for (unsigned waited = 0;; waited++) {
        for (unsigned i = 0; i < count; i++) {
            event *e = handles[i];
            if (e->manual ? __atomic_load_n(&e->set, __ATOMIC_SEQ_CST) : __atomic_exchange_n(&e->set, 0, __ATOMIC_SEQ_CST))
                return i;
        }
        if (waited >= ms)
            return 258;
        Sleep(1);
    }
}

void *new(unsigned size) { return malloc(size); }
void delete(void *p) { free(p); }
char *_strdup(const char *s) { return strdup(s); }
int _mbscmp(const unsigned char *a, const unsigned char *b) { return strcmp((const char *)a, (const char *)b); }

/* The native start of evnotro; counts its calls by reason (1 = process attach, 0 = detach). */
int crt_calls[4];
int _DllMainCRTStartup(void *instance, unsigned reason, void *reserved)
{
    crt_calls[reason & 3]++;
    return 1;
}
