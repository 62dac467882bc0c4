/* Stand-in for winmm's waveOut API ([media]), built as libwinmm.dll.so so that NAudio's
 * [DllImport("winmm.dll")] finds it on Linux. It offers the calls NAudio's WaveOutEvent makes
 * (waveOutOpen, waveOutPrepareHeader, waveOutWrite, waveOutUnprepareHeader, waveOutReset,
 * waveOutClose) and takes the PCM buffers as a sound card would: a worker thread holds each
 * written buffer for its duration (bytes / avgBytesPerSec), appends its bytes to the file named
 * by SOLVEREN_WINMM_OUT (default /tmp/solveren-winmm.raw) and marks it WHDR_DONE, 20 ms before
 * its end as an audio engine takes data one period ahead; the next buffer starts where it ends,
 * so the stream still runs at the audio's pace. Closing a stream appends one line (format and
 * bytes played) to "<out>.log".
 * The CALLBACK_EVENT handle is a .NET wait handle that native code cannot signal here;
 * WaveOutEvent waits on it with a timeout (its latency, 300 ms) and then polls the header flags,
 * which suffices; the 20 ms lead lets that poll find a buffer done instead of missing it by a hair. */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { MMSYSERR_NOERROR = 0, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7, MMSYSERR_INVALPARAM = 11,
       WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
#define LEAD_NS 20000000L /* 20 ms, like an audio engine taking data one period ahead */

typedef struct __attribute__((packed)) {
    uint16_t tag, channels;
    uint32_t rate, avgBytes;
    uint16_t blockAlign, bits, extra;
} WAVEFORMATEX;

typedef struct WAVEHDR {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    struct WAVEHDR *next;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t thread;
    WAVEHDR *head, *tail;
    WAVEFORMATEX fmt;
    int fd, quit;
    unsigned gen;          /* bumped by waveOutReset to abort the buffer being played */
    struct timespec clock; /* when the audio queued so far finishes playing */
    uint64_t bytes;
    char out[4096];
} Dev;

static void set_flags(WAVEHDR *h, uint32_t set, uint32_t clear)
{
    __atomic_store_n(&h->flags, (h->flags | set) & ~clear, __ATOMIC_RELEASE);
}

static void *worker(void *arg)
{
    Dev *d = arg;
    pthread_mutex_lock(&d->mu);
    while (!d->quit) {
        if (!d->head) { pthread_cond_wait(&d->cv, &d->mu); continue; }
        WAVEHDR *h = d->head;
        struct timespec now, *t = &d->clock;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (t->tv_sec < now.tv_sec || (t->tv_sec == now.tv_sec && t->tv_nsec < now.tv_nsec)) *t = now;
        uint64_t ns = (uint64_t)h->length * 1000000000ull / d->fmt.avgBytes + t->tv_nsec;
        t->tv_sec += ns / 1000000000ull;
        t->tv_nsec = ns % 1000000000ull;
        struct timespec due = *t; /* the buffer is taken one engine period before it ends */
        if (due.tv_nsec >= LEAD_NS) due.tv_nsec -= LEAD_NS; else { due.tv_sec--; due.tv_nsec += 1000000000 - LEAD_NS; }
        unsigned gen = d->gen;
        while (!d->quit && d->gen == gen && pthread_cond_timedwait(&d->cv, &d->mu, &due) == 0) {}
        if (d->quit || d->gen != gen) continue; /* reset: the buffer was returned unplayed */
        if (d->fd >= 0 && write(d->fd, h->data, h->length) < 0) {}
        d->bytes += h->length;
        d->head = h->next;
        if (!d->head) d->tail = NULL;
        set_flags(h, WHDR_DONE, WHDR_INQUEUE);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

int waveOutOpen(Dev **phwo, uintptr_t device, const WAVEFORMATEX *fmt, uintptr_t callback,
                uintptr_t instance, uint32_t flags)
{
    (void)device; (void)callback; (void)instance; (void)flags;
    if (!phwo || !fmt) return MMSYSERR_INVALPARAM;
    if (!fmt->avgBytes || !fmt->channels) return WAVERR_BADFORMAT;
    Dev *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    const char *out = getenv("SOLVEREN_WINMM_OUT");
    snprintf(d->out, sizeof d->out, "%s", out && *out ? out : "/tmp/solveren-winmm.raw");
    d->fd = open(d->out, O_WRONLY | O_CREAT | O_APPEND, 0644);
    d->fmt = *fmt;
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_mutex_init(&d->mu, NULL);
    if (pthread_create(&d->thread, NULL, worker, d)) {
        if (d->fd >= 0) close(d->fd);
        free(d);
        return MMSYSERR_NOMEM;
    }
    *phwo = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Dev *d, WAVEHDR *h, unsigned size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    set_flags(h, WHDR_PREPARED, 0);
    return MMSYSERR_NOERROR;
}

int waveOutWrite(Dev *d, WAVEHDR *h, unsigned size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->flags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (h->flags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->mu);
    h->next = NULL;
    set_flags(h, WHDR_INQUEUE, WHDR_DONE);
    if (d->tail) d->tail->next = h; else d->head = h;
    d->tail = h;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

int waveOutReset(Dev *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    for (WAVEHDR *h = d->head; h; h = h->next) set_flags(h, WHDR_DONE, WHDR_INQUEUE);
    d->head = d->tail = NULL;
    d->gen++;
    clock_gettime(CLOCK_MONOTONIC, &d->clock);
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Dev *d, WAVEHDR *h, unsigned size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (h->flags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    set_flags(h, 0, WHDR_PREPARED);
    return MMSYSERR_NOERROR;
}

/* Returns any buffers still queued (the caller frees them next), stops the worker and logs. */
int waveOutClose(Dev *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    waveOutReset(d);
    pthread_mutex_lock(&d->mu);
    d->quit = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    if (d->fd >= 0) close(d->fd);
    char log[4200];
    snprintf(log, sizeof log, "%s.log", d->out);
    FILE *f = fopen(log, "a");
    if (f) {
        fprintf(f, "tag=%u channels=%u rate=%u bits=%u avgBytesPerSec=%u blockAlign=%u bytes=%llu\n",
                d->fmt.tag, d->fmt.channels, d->fmt.rate, d->fmt.bits, d->fmt.avgBytes,
                d->fmt.blockAlign, (unsigned long long)d->bytes);
        fclose(f);
    }
    pthread_cond_destroy(&d->cv);
    pthread_mutex_destroy(&d->mu);
    free(d);
    return MMSYSERR_NOERROR;
}
