/* Stand-in for Windows' Powrprof.dll PowerRegisterSuspendResumeNotification: the machine's suspend and resume come from a file. */
/* Each line appended to POWER_EVENT_FILE (default /tmp/power-events) after registration is one power event:
   "suspend" calls the callback with PBT_APMSUSPEND, "resume" with PBT_APMRESUMEAUTOMATIC then PBT_APMRESUMESUSPEND. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <pthread.h>
#include <unistd.h>

#define DEVICE_NOTIFY_CALLBACK 2
#define PBT_APMSUSPEND 4
#define PBT_APMRESUMESUSPEND 7
#define PBT_APMRESUMEAUTOMATIC 18

typedef uint32_t (*DeviceNotifyCallbackRoutine)(void *context, uint32_t type, void *setting);

typedef struct {
    DeviceNotifyCallbackRoutine Callback;
    void *Context;
} DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS;

typedef struct {
    DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient;
    char path[4096];
    long offset;
} Registration;

static long file_size(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fclose(f);
    return n;
}

typedef struct {
    DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient;
    int resume;
} Event;

/* One event on a thread of its own that ends after it, as Windows calls back on a system thread
   (a runtime that attached the thread to call managed code sees it leave). */
static void *deliver(void *arg)
{
    Event *e = arg;
    if (e->resume) {
        e->recipient.Callback(e->recipient.Context, PBT_APMRESUMEAUTOMATIC, NULL);
        e->recipient.Callback(e->recipient.Context, PBT_APMRESUMESUSPEND, NULL);
    } else {
        e->recipient.Callback(e->recipient.Context, PBT_APMSUSPEND, NULL);
    }
    free(e);
    return NULL;
}

/* Polls the event file and delivers each new line to the registered callback, in order. */
static void *watch(void *arg)
{
    Registration *r = arg;
    char line[256];
    for (;;) {
        usleep(200 * 1000);
        FILE *f = fopen(r->path, "rb");
        if (!f) continue;
        if (fseek(f, r->offset, SEEK_SET) == 0) {
            while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
                r->offset = ftell(f);
                line[strcspn(line, "\r\n")] = 0;
                int resume = strcmp(line, "resume") == 0;
                if (!resume && strcmp(line, "suspend") != 0) continue;
                Event *e = malloc(sizeof *e);
                if (!e) continue;
                e->recipient = r->recipient;
                e->resume = resume;
                pthread_t thread;
                if (pthread_create(&thread, NULL, deliver, e) != 0) { free(e); continue; }
                pthread_join(thread, NULL);
            }
        }
        fclose(f);
    }
    return NULL;
}

/* Returns 0 (ERROR_SUCCESS) and a handle; ERROR_INVALID_PARAMETER (87) for anything but a callback recipient. */
uint32_t PowerRegisterSuspendResumeNotification(uint32_t flags, DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS *recipient, void **registrationHandle)
{
    if (flags != DEVICE_NOTIFY_CALLBACK || recipient == NULL || recipient->Callback == NULL || registrationHandle == NULL)
        return 87;
    Registration *r = calloc(1, sizeof *r);
    if (!r) return 8;
    r->recipient = *recipient;
    const char *path = getenv("POWER_EVENT_FILE");
    snprintf(r->path, sizeof r->path, "%s", (path && *path) ? path : "/tmp/power-events");
    r->offset = file_size(r->path);
    pthread_t thread;
    if (pthread_create(&thread, NULL, watch, r) != 0) { free(r); return 8; }
    pthread_detach(thread);
    *registrationHandle = r;
    return 0;
}
