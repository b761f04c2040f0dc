/* Sustituto del micrófono (winmm.dll) para máquinas sin él: Mono lo carga como libwinmm.so.
   El sonido sale del wav 16 kHz mono 16 bits que indica RESOLUTOR_MICROFONO y se entrega en
   tiempo real (32000 bytes/s) a los buffers encolados, en orden; acabado el fichero, silencio.
   Compilar: gcc -shared -fPIC -O2 -o libwinmm.so stubs/winmm/winmm.c -lpthread */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define WHDR_DONE 1

typedef struct WaveHdr {
    char *lpData;
    int dwBufferLength, dwBytesRecorded;
    void *dwUser;
    int dwFlags, dwLoops;
    struct WaveHdr *lpNext;
    void *reserved;
} WaveHdr;

typedef struct {
    FILE *f;
    long resta;            /* bytes de audio que quedan en el fichero */
    WaveHdr *cab, *cola;   /* buffers encolados; cab es el que se está llenando */
    pthread_mutex_t m;
    pthread_t hilo;
    volatile int activo;
} Disp;

/* Abre el wav y lo deja al principio del bloque "data". */
static FILE *abrir(long *resta)
{
    const char *ruta = getenv("RESOLUTOR_MICROFONO");
    FILE *f = ruta ? fopen(ruta, "rb") : NULL;
    unsigned char c[12];
    if (!f) return NULL;
    if (fread(c, 1, 12, f) == 12 && !memcmp(c, "RIFF", 4) && !memcmp(c + 8, "WAVE", 4))
        while (fread(c, 1, 8, f) == 8) {
            long t = c[4] | c[5] << 8 | c[6] << 16 | (long)c[7] << 24;
            if (!memcmp(c, "data", 4)) { *resta = t; return f; }
            fseek(f, t + (t & 1), SEEK_CUR);
        }
    fclose(f);
    return NULL;
}

static double ahora(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Cada 5 ms entrega lo que toca según el reloj; si no hay buffers, ese audio se pierde. */
static void *entregar(void *p)
{
    Disp *d = p;
    double t0 = ahora();
    long hecho = 0;
    while (d->activo) {
        usleep(5000);
        long meta = (long)((ahora() - t0) * 16000) * 2;
        pthread_mutex_lock(&d->m);
        while (hecho < meta && d->cab) {
            WaveHdr *h = d->cab;
            long n = h->dwBufferLength - h->dwBytesRecorded, k, l;
            if (n > meta - hecho) n = meta - hecho;
            char *dst = h->lpData + h->dwBytesRecorded;
            k = n < d->resta ? n : d->resta;
            l = k > 0 ? (long)fread(dst, 1, k, d->f) : 0;
            d->resta = l < k ? 0 : d->resta - l;
            memset(dst + l, 0, n - l);
            h->dwBytesRecorded += n;
            hecho += n;
            if (h->dwBytesRecorded >= h->dwBufferLength) { h->dwFlags |= WHDR_DONE; d->cab = h->lpNext; }
        }
        hecho = meta;
        pthread_mutex_unlock(&d->m);
    }
    return NULL;
}

static void parar(Disp *d)
{
    if (d->activo) { d->activo = 0; pthread_join(d->hilo, NULL); }
}

int waveInGetNumDevs(void)
{
    long r;
    FILE *f = abrir(&r);
    if (f) fclose(f);
    return f != NULL;
}

int waveInOpen(Disp **h, int dispositivo, void *formato, void *cb, void *inst, int flags)
{
    long r;
    FILE *f = abrir(&r);
    if (!f) return 2;   /* MMSYSERR_BADDEVICEID */
    Disp *d = calloc(1, sizeof *d);
    d->f = f;
    d->resta = r;
    pthread_mutex_init(&d->m, NULL);
    *h = d;
    return 0;
}

int waveInPrepareHeader(Disp *d, WaveHdr *h, int tam) { return 0; }
int waveInUnprepareHeader(Disp *d, WaveHdr *h, int tam) { return 0; }

int waveInAddBuffer(Disp *d, WaveHdr *h, int tam)
{
    pthread_mutex_lock(&d->m);
    h->dwFlags &= ~WHDR_DONE;
    h->dwBytesRecorded = 0;
    h->lpNext = NULL;
    if (d->cab) d->cola->lpNext = h; else d->cab = h;
    d->cola = h;
    pthread_mutex_unlock(&d->m);
    return 0;
}

int waveInStart(Disp *d)
{
    if (d->activo) return 0;
    d->activo = 1;
    if (pthread_create(&d->hilo, NULL, entregar, d)) d->activo = 0;
    return !d->activo;
}

int waveInStop(Disp *d) { parar(d); return 0; }

/* Para y devuelve todos los buffers encolados (el parcial con lo que lleva), vaciando la cola. */
int waveInReset(Disp *d)
{
    parar(d);
    pthread_mutex_lock(&d->m);
    for (WaveHdr *h = d->cab, *n; h; h = n) { n = h->lpNext; h->dwFlags |= WHDR_DONE; }
    d->cab = d->cola = NULL;
    pthread_mutex_unlock(&d->m);
    return 0;
}

int waveInClose(Disp *d)
{
    parar(d);
    fclose(d->f);
    pthread_mutex_destroy(&d->m);
    free(d);
    return 0;
}
