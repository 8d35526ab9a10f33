/* Stand-in for Windows' sound device (winmm.dll waveOut*): no audio output; it takes the PCM buffers the mod writes, holds each for its
   playing time (a thread marks it done, or waveOutReset does) and keeps a tally the driver reads (StandIn.SoundDevice). Built by Stubs.csproj
   as libwinmm.dll.so, the name .NET probes for [DllImport("winmm.dll")] off Windows. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSecond; uint16_t blockAlign, bits, extra; } WaveFormat;
typedef struct { char *data; uint32_t length, recorded; void *user; uint32_t flags, loops; void *next, *reserved; } WaveHeader;
typedef struct { WaveFormat format; WaveHeader *volatile header; volatile int stop; } Device;

enum { Done = 1, Prepared = 2 };
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int32_t opened, written, stopped, open_now, peak, last_peak, last_rate, last_channels;
static int64_t frames;

static void *hold(void *arg)
{
    Device *device = arg;
    WaveHeader *header = device->header;
    uint32_t perSecond = device->format.bytesPerSecond ? device->format.bytesPerSecond : 1;
    int64_t ms = (int64_t)header->length * 1000 / perSecond;
    for (int64_t waited = 0; waited < ms && !device->stop; waited += 5)
    {
        struct timespec pause = { 0, 5 * 1000000L };
        nanosleep(&pause, NULL);
    }
    __atomic_or_fetch(&header->flags, Done, __ATOMIC_SEQ_CST);
    __atomic_store_n(&device->header, NULL, __ATOMIC_SEQ_CST);
    return NULL;
}

uint32_t waveOutOpen(Device **out, intptr_t id, const WaveFormat *format, void *callback, void *instance, uint32_t flags)
{
    Device *device = calloc(1, sizeof(Device));
    if (!device || !format) return 1;
    device->format = *format;
    *out = device;
    pthread_mutex_lock(&lock);
    opened++; open_now++;
    last_rate = (int32_t)format->rate; last_channels = format->channels;
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t waveOutPrepareHeader(Device *device, WaveHeader *header, uint32_t size) { header->flags |= Prepared; return 0; }

uint32_t waveOutWrite(Device *device, WaveHeader *header, uint32_t size)
{
    if (!device || !header || !(header->flags & Prepared)) return 34; /* WAVERR_UNPREPARED */
    int loudest = 0;
    if (device->format.bits == 16)
    {
        const int16_t *pcm = (const int16_t *)header->data;
        for (uint32_t i = 0; i < header->length / 2; i++) { int v = abs(pcm[i]); if (v > loudest) loudest = v; }
    }
    pthread_mutex_lock(&lock);
    written++;
    frames += device->format.blockAlign ? header->length / device->format.blockAlign : 0;
    if (loudest > peak) peak = loudest;
    last_peak = loudest;
    pthread_mutex_unlock(&lock);
    header->flags &= ~(uint32_t)Done;
    device->stop = 0;
    device->header = header;
    pthread_t thread;
    if (pthread_create(&thread, NULL, hold, device) != 0) { header->flags |= Done; device->header = NULL; return 0; }
    pthread_detach(thread);
    return 0;
}

uint32_t waveOutReset(Device *device)
{
    if (__atomic_load_n(&device->header, __ATOMIC_SEQ_CST))
    {
        pthread_mutex_lock(&lock);
        stopped++;
        pthread_mutex_unlock(&lock);
    }
    device->stop = 1;
    while (__atomic_load_n(&device->header, __ATOMIC_SEQ_CST)) { struct timespec pause = { 0, 1000000L }; nanosleep(&pause, NULL); }
    return 0;
}

uint32_t waveOutUnprepareHeader(Device *device, WaveHeader *header, uint32_t size)
{
    if (device->header == header) return 33; /* WAVERR_STILLPLAYING */
    header->flags &= ~(uint32_t)Prepared;
    return 0;
}

uint32_t waveOutClose(Device *device)
{
    waveOutReset(device);
    pthread_mutex_lock(&lock);
    open_now--;
    pthread_mutex_unlock(&lock);
    free(device);
    return 0;
}

/* The tally: devices opened, buffers written, buffers stopped before their end, frames written, loudest 16-bit sample (of all,
   and of the last buffer), devices open now, last rate and channels. */
void standin_sound_tally(int32_t *out_opened, int32_t *out_written, int32_t *out_stopped, int64_t *out_frames, int32_t *out_peak, int32_t *out_last_peak, int32_t *out_open, int32_t *out_rate, int32_t *out_channels)
{
    pthread_mutex_lock(&lock);
    *out_opened = opened; *out_written = written; *out_stopped = stopped; *out_frames = frames; *out_peak = peak; *out_last_peak = last_peak;
    *out_open = open_now; *out_rate = last_rate; *out_channels = last_channels;
    pthread_mutex_unlock(&lock);
}
