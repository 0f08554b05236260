/* Stand-in for winmm.dll, Windows' sound device API, which this machine lacks: the calls that
   NAudio's WaveOutEvent makes. It plays no sound. Every call succeeds, a written buffer is marked
   done at once, and opening and closing a device each print one line to stderr. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10

typedef struct
{
    int16_t formatTag;
    int16_t channels;
    int32_t samplesPerSecond;
    int32_t averageBytesPerSecond;
    int16_t blockAlign;
    int16_t bitsPerSample;
    int16_t extraSize;
} WaveFormat;

typedef struct
{
    char *data;
    int32_t bufferLength;
    int32_t bytesRecorded;
    intptr_t user;
    int32_t flags;
    int32_t loops;
    void *next;
    intptr_t reserved;
} WaveHeader;

/* A device handle points at the count of bytes written to it. */
int waveOutOpen(intptr_t *device, intptr_t deviceId, const WaveFormat *format, intptr_t callback, intptr_t instance, int flags)
{
    *device = (intptr_t)calloc(1, sizeof(long));
    fprintf(stderr, "[winmm] device open: format %d, %d Hz, %d channels, %d bits\n",
        format->formatTag, format->samplesPerSecond, format->channels, format->bitsPerSample);
    return 0;
}

int waveOutPrepareHeader(intptr_t device, WaveHeader *header, int size)
{
    header->flags |= WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(intptr_t device, WaveHeader *header, int size)
{
    header->flags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(intptr_t device, WaveHeader *header, int size)
{
    *(long *)device += header->bufferLength;
    header->flags = (header->flags | WHDR_DONE) & ~WHDR_INQUEUE;
    return 0;
}

int waveOutReset(intptr_t device)
{
    return 0;
}

int waveOutClose(intptr_t device)
{
    fprintf(stderr, "[winmm] device closed after %ld bytes played\n", *(long *)device);
    free((long *)device);
    return 0;
}
