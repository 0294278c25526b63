/* Stand-in for the Windows audio device API (winmm.dll waveOut*), for Linux builds: holds the six
   calls DrowPcmOutput imports. A device plays its written headers in order at the format's byte
   rate, without sound: a background thread marks each header WHDR_DONE once its buffer's playing
   time has passed. When DROW_WINMM_OUT names a file, the PCM bytes written are appended to it. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

typedef unsigned int MMRESULT;
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 0x10u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_NOMEM 7u
#define MMSYSERR_INVALPARAM 11u
#define WAVERR_BADFORMAT 32u
#define WAVERR_STILLPLAYING 33u
#define WAVERR_UNPREPARED 34u

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSecond; uint16_t blockAlign, bits, extra; } WAVEFORMATEX;
#pragma pack(pop)
typedef struct WAVEHDR { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct WAVEHDR *next; uintptr_t reserved; } WAVEHDR;

#define QUEUE 256
typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    int closing;
    uint32_t bytesPerSecond;
    FILE *out;
    WAVEHDR *queue[QUEUE];
    double ends[QUEUE], lastEnd;
    int head, count;
} Device;

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void set_flags(WAVEHDR *h, uint32_t flags) { __atomic_store_n(&h->flags, flags, __ATOMIC_RELEASE); }

static void *play(void *arg) {
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (d->count == 0) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        double end = d->ends[d->head];
        if (now() < end) {
            struct timespec t = { (time_t)end, (long)((end - (time_t)end) * 1e9) };
            pthread_cond_timedwait(&d->wake, &d->lock, &t);
            continue;
        }
        WAVEHDR *h = d->queue[d->head];
        set_flags(h, (h->flags & ~WHDR_INQUEUE) | WHDR_DONE);
        d->head = (d->head + 1) % QUEUE;
        d->count--;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

MMRESULT waveOutOpen(Device **device, unsigned int id, const WAVEFORMATEX *format, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    (void)id; (void)callback; (void)instance; (void)flags;
    if (!device || !format) return MMSYSERR_INVALPARAM;
    if (format->tag != 1 || !format->bytesPerSecond || !format->blockAlign) return WAVERR_BADFORMAT;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->bytesPerSecond = format->bytesPerSecond;
    const char *path = getenv("DROW_WINMM_OUT");
    if (path && *path) d->out = fopen(path, "ab");
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &attr);
    pthread_condattr_destroy(&attr);
    if (pthread_create(&d->thread, NULL, play, d)) { if (d->out) fclose(d->out); free(d); return MMSYSERR_NOMEM; }
    *device = d;
    return 0;
}

MMRESULT waveOutPrepareHeader(Device *d, WAVEHDR *h, unsigned int size) {
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h || !h->data) return MMSYSERR_INVALPARAM;
    set_flags(h, (h->flags & ~WHDR_DONE) | WHDR_PREPARED);
    return 0;
}

MMRESULT waveOutWrite(Device *d, WAVEHDR *h, unsigned int size) {
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->flags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (h->flags & WHDR_INQUEUE || d->count == QUEUE) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    if (d->out) { fwrite(h->data, 1, h->length, d->out); fflush(d->out); }
    double start = now() > d->lastEnd ? now() : d->lastEnd;
    d->lastEnd = start + (double)h->length / d->bytesPerSecond;
    int tail = (d->head + d->count) % QUEUE;
    d->queue[tail] = h;
    d->ends[tail] = d->lastEnd;
    d->count++;
    set_flags(h, (h->flags & ~WHDR_DONE) | WHDR_INQUEUE);
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

MMRESULT waveOutReset(Device *d) {
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (; d->count; d->count--, d->head = (d->head + 1) % QUEUE) {
        WAVEHDR *h = d->queue[d->head];
        set_flags(h, (h->flags & ~WHDR_INQUEUE) | WHDR_DONE);
    }
    d->lastEnd = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

MMRESULT waveOutUnprepareHeader(Device *d, WAVEHDR *h, unsigned int size) {
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (__atomic_load_n(&h->flags, __ATOMIC_ACQUIRE) & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    set_flags(h, h->flags & ~WHDR_PREPARED);
    return 0;
}

MMRESULT waveOutClose(Device *d) {
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->count) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    if (d->out) fclose(d->out);
    free(d);
    return 0;
}
