// Stand-in for the Windows wave-out device (winmm): plays written buffers in real time (44 100 four-byte frames a second), marks each done when played, and appends it to the file named by SLAYER_WAVE_OUT.
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define BYTES_PER_SECOND (44100.0 * 4.0)
#define QUEUE 64
#define WHDR_DONE 1

// The 64-bit WAVEHDR as SlayerAudio writes it: lpData at 0, dwBufferLength at 8, dwFlags at 24.
#define HDR_DATA(h) (*(char **)((char *)(h) + 0))
#define HDR_LENGTH(h) (*(uint32_t *)((char *)(h) + 8))
#define HDR_FLAGS(h) ((uint32_t *)((char *)(h) + 24))

typedef struct {
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    int running;
    void *queue[QUEUE];    // written headers, in play order
    double ends[QUEUE];    // the time each one finishes playing
    int head, count;
    double end;            // when the last queued buffer finishes
    FILE *out;
} Device;

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void mark_done(void *header) { __atomic_fetch_or(HDR_FLAGS(header), WHDR_DONE, __ATOMIC_SEQ_CST); }

// Marks each buffer done once its play time has passed; sleeps until the next one is due.
static void *play(void *arg) {
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (d->running) {
        double t = now();
        while (d->count > 0 && d->ends[d->head] <= t) {
            void *header = d->queue[d->head];
            if (d->out) { fwrite(HDR_DATA(header), 1, HDR_LENGTH(header), d->out); fflush(d->out); }
            mark_done(header);
            d->head = (d->head + 1) % QUEUE;
            d->count--;
        }
        double due = d->count > 0 ? d->ends[d->head] : t + 0.1;
        struct timespec until;
        clock_gettime(CLOCK_MONOTONIC, &until);
        double wait = due - t;
        until.tv_sec += (time_t)wait;
        until.tv_nsec += (long)((wait - (time_t)wait) * 1e9);
        if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
        pthread_cond_timedwait(&d->wake, &d->lock, &until);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(void **device, uint32_t id, const void *format, void *callback, void *instance, uint32_t flags) {
    (void)id; (void)format; (void)callback; (void)instance; (void)flags;
    Device *d = calloc(1, sizeof *d);
    const char *path = getenv("SLAYER_WAVE_OUT");
    if (path && *path) d->out = fopen(path, "ab");
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &attr);
    pthread_condattr_destroy(&attr);
    d->running = 1;
    pthread_create(&d->thread, NULL, play, d);
    *device = d;
    return 0;
}

int waveOutPrepareHeader(void *device, void *header, int size) {
    (void)device; (void)header; (void)size;
    return 0;
}

int waveOutWrite(void *device, void *header, int size) {
    (void)size;
    Device *d = device;
    pthread_mutex_lock(&d->lock);
    double t = now();
    d->end = (d->end > t ? d->end : t) + HDR_LENGTH(header) / BYTES_PER_SECOND;
    int slot = (d->head + d->count) % QUEUE;
    d->queue[slot] = header;
    d->ends[slot] = d->end;
    d->count++;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

// Stops playing: every queued buffer is handed back done, unplayed.
int waveOutReset(void *device) {
    Device *d = device;
    pthread_mutex_lock(&d->lock);
    for (; d->count > 0; d->count--, d->head = (d->head + 1) % QUEUE) mark_done(d->queue[d->head]);
    d->end = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutClose(void *device) {
    Device *d = device;
    pthread_mutex_lock(&d->lock);
    d->running = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->out) fclose(d->out);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return 0;
}
