/* Stand-in for MediaLib.dll, the native media engine of RendaBex. It has no codec: a "video
   packet" is an H.264-style unit (start code, NAL header 0x65 for a key frame or 0x41, width and
   height as 16-bit little-endian, then the BGRA pixels) and an "audio packet" is the 16-bit PCM as
   it came. The muxer file is the line "MLSTUB 1", one line of JSON with the streams, then records
   of type, flags, time stamp (ms), length and data. Capture devices are what the environment
   variables MEDIALIB_AUDIO_DEVICES and MEDIALIB_VIDEO_DEVICES list (a tone and generated frames);
   the screen and windows are grabbed from the X display with XGetImage. No sound is played and
   nothing is drawn: frames and samples only go to the callbacks. */
#define _GNU_SOURCE
#include "common.h"
#include <pthread.h>
#include <strings.h>
#include <math.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef void (*MediaEncodeOutputDelegate)(void *ctx, int type, const void *data, int len, int flags, long long ts, void *userdata);
typedef void (*VideoDisplayDelegate)(const void *data, int width, int height, int linesize, void *userdata);
typedef void (*AudioOutputDelegate)(const void *data, int bytes, int channels, int sampleRate, void *userdata);
typedef void (*MediaEventDelegate)(void *ctx, int ev, const void *data, int len, void *userdata);
typedef int (*ReadDelegate)(void *userdata, void *buff, int size);
typedef long long (*SeekDelegate)(void *userdata, long long offset, int whence);

enum { MEV_Finished, MEV_PosChanged, MEV_PlayerClosed, MEV_TranscodeStart };

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static void sleep_ms(int ms) { usleep(ms * 1000); }

/* A text that the library keeps until the next call of the same function, as UTF-16. */
static wchar16 *keep_text(wchar16 **slot, const char *s)
{
    free(*slot);
    return *slot = w16dup(s);
}

void ML_Initialize(void) {}
void ML_Uninitialize(void) {}

int ML_IsKeyFrame(const unsigned char *p, int len)
{
    for (int i = 0; i + 3 < len; i++) {
        if (p[i] || p[i + 1] || p[i + 2] != 1) continue;
        int type = p[i + 3] & 0x1F;
        if (type >= 1 && type <= 5) return type == 5;
        i += 2;
    }
    return 0;
}

/* Video packets. */
static unsigned char *video_packet(const unsigned char *bgra, int w, int h, int stride, int key, int *len)
{
    *len = 9 + w * h * 4;
    unsigned char *p = malloc(*len);
    memcpy(p, "\0\0\0\1", 4);
    p[4] = key ? 0x65 : 0x41;
    p[5] = w & 255; p[6] = w >> 8; p[7] = h & 255; p[8] = h >> 8;
    for (int y = 0; y < h; y++) memcpy(p + 9 + y * w * 4, bgra + (long)y * stride, w * 4);
    return p;
}

/* The pixels of a video packet, or NULL when it is none. */
static const unsigned char *video_pixels(const unsigned char *p, int len, int *w, int *h)
{
    if (len < 9 || memcmp(p, "\0\0\0\1", 4)) return NULL;
    *w = p[5] | p[6] << 8;
    *h = p[7] | p[8] << 8;
    return len >= 9 + *w * *h * 4 ? p + 9 : NULL;
}

/* Nearest-pixel scaling of packed BGRA to dw x dh (0 keeps that size), brightness moved by den %. */
static unsigned char *scale(const unsigned char *src, int sw, int sh, int *dw, int *dh, int den)
{
    if (*dw <= 0) *dw = sw;
    if (*dh <= 0) *dh = sh;
    unsigned char *d = malloc((long)*dw * *dh * 4);
    for (int y = 0; y < *dh; y++)
        for (int x = 0; x < *dw; x++) {
            const unsigned char *s = src + ((long)(y * sh / *dh) * sw + x * sw / *dw) * 4;
            unsigned char *o = d + ((long)y * *dw + x) * 4;
            for (int c = 0; c < 3; c++) {
                int v = s[c] + s[c] * den / 100;
                o[c] = v < 0 ? 0 : v > 255 ? 255 : v;
            }
            o[3] = s[3];
        }
    return d;
}

/* The muxer file. */
typedef struct {
    FILE *f;
    pthread_mutex_t lock;
} Muxer;

static Muxer *muxer_open(const wchar16 *filePath, const char *streams)
{
    char *path = u8(filePath);
    FILE *f = path ? fopen(path, "wb") : NULL;
    free(path);
    if (!f) return NULL;
    fprintf(f, "MLSTUB 1\n%s\n", streams);
    fflush(f);
    Muxer *m = calloc(1, sizeof *m);
    m->f = f;
    pthread_mutex_init(&m->lock, NULL);
    return m;
}

static void muxer_close(Muxer *m)
{
    fclose(m->f);
    pthread_mutex_destroy(&m->lock);
    free(m);
}

static void muxer_write(Muxer *m, int type, int flags, long long ts, const void *data, int len)
{
    unsigned char head[14];
    head[0] = type;
    head[1] = flags;
    for (int i = 0; i < 8; i++) head[2 + i] = (unsigned long long)ts >> (8 * i);
    for (int i = 0; i < 4; i++) head[10 + i] = (unsigned)len >> (8 * i);
    pthread_mutex_lock(&m->lock);
    fwrite(head, 1, 14, m->f);
    fwrite(data, 1, len, m->f);
    fflush(m->f);
    pthread_mutex_unlock(&m->lock);
}

/* Encoders: each packet goes to the muxer fed by the encoder (if any), then to the callback. */
typedef struct {
    int video, width, height, fps, gop, channels, sampleRate, paused, forceKey, destroyed;
    long long frames, samples;
    MediaEncodeOutputDelegate fn;
    void *owner, *ud;
    Muxer *mux;
} Encoder;

static Encoder *encoder_new(int video, const wchar16 *cfg, MediaEncodeOutputDelegate fn, void *ud)
{
    char *c = u8(cfg);
    Encoder *e = calloc(1, sizeof *e);
    e->video = video;
    e->width = json_num(c, "width", 0);
    e->height = json_num(c, "height", 0);
    e->fps = json_num(c, "fps", 25);
    e->gop = json_num(c, "gop", e->fps > 0 ? e->fps : 25);
    e->channels = json_num(c, "channels", 2);
    e->sampleRate = json_num(c, "sampleRate", 44100);
    e->fn = fn;
    e->owner = e;
    e->ud = ud;
    free(c);
    return e;
}

static void encoder_emit(Encoder *e, int type, const void *data, int len, int flags, long long ts)
{
    Muxer *m = e->mux;
    if (m) muxer_write(m, type, flags, ts, data, len);
    if (e->fn) e->fn(e->owner, type, data, len, flags, ts, e->ud);
}

static void encode_frame(Encoder *e, int w, int h, int stride, const unsigned char *data, long long ts)
{
    if (e->paused) return;
    int key = e->forceKey || e->gop <= 0 || e->frames % e->gop == 0, len;
    e->forceKey = 0;
    e->frames++;
    unsigned char *pkt = video_packet(data, w, h, stride, key, &len);
    encoder_emit(e, 0, pkt, len, key ? 2 : 1, ts);
    free(pkt);
}

/* An encoder that a muxer still writes from is freed when that muxer is destroyed. */
static void encoder_destroy(Encoder *e) { if (e->mux) e->destroyed = 1; else free(e); }
static void encoder_unmux(Encoder *e) { if (e->destroyed) free(e); else e->mux = NULL; }

void *ML_VideoEncoder_Create(const wchar16 *cfg, MediaEncodeOutputDelegate fn, void *ud) { return encoder_new(1, cfg, fn, ud); }
void ML_VideoEncoder_PushFrame(Encoder *e, int w, int h, int stride, const unsigned char *data, long long ts) { encode_frame(e, w, h, stride, data, ts); }
void ML_VideoEncoder_GenerateKeyFrame(Encoder *e) { e->forceKey = 1; }
void ML_VideoEncoder_SetPause(Encoder *e, int bPause) { e->paused = bPause; }
void ML_VideoEncoder_Destroy(Encoder *e) { encoder_destroy(e); }

void *ML_AudioEncoder_Create(const wchar16 *cfg, MediaEncodeOutputDelegate fn, void *ud) { return encoder_new(0, cfg, fn, ud); }
void ML_AudioEncoder_SetPause(Encoder *e, int bPause) { e->paused = bPause; }
void ML_AudioEncoder_Destroy(Encoder *e) { encoder_destroy(e); }

void ML_AudioEncoder_PushFrame(Encoder *e, const void *ptr, int len)
{
    if (e->paused) return;
    long long ts = e->sampleRate > 0 ? e->samples * 1000 / e->sampleRate : 0;
    e->samples += len / (2 * (e->channels > 0 ? e->channels : 1));
    encoder_emit(e, 1, ptr, len, 0, ts);
}

static void streams_json(char *out, size_t size, int video, int width, int height, int audio, int channels, int sampleRate)
{
    char v[128] = "", a[128] = "";
    if (video) snprintf(v, sizeof v, "\"video\":{\"width\":%d,\"height\":%d}", width, height);
    if (audio) snprintf(a, sizeof a, "\"audio\":{\"channels\":%d,\"sampleRate\":%d}", channels, sampleRate);
    snprintf(out, size, "{%s%s%s}", v, video && audio ? "," : "", a);
}

typedef struct {
    Muxer *m;
    Encoder *venc, *aenc;
} MuxerCtx;

void *ML_Muxer_CreateFromEncoder(const wchar16 *filePath, Encoder *venc, Encoder *aenc)
{
    char streams[300];
    streams_json(streams, sizeof streams, venc != NULL, venc ? venc->width : 0, venc ? venc->height : 0,
                 aenc != NULL, aenc ? aenc->channels : 0, aenc ? aenc->sampleRate : 0);
    Muxer *m = muxer_open(filePath, streams);
    if (!m) return NULL;
    MuxerCtx *ctx = calloc(1, sizeof *ctx);
    ctx->m = m;
    if ((ctx->venc = venc)) venc->mux = m;
    if ((ctx->aenc = aenc)) aenc->mux = m;
    return ctx;
}

void *ML_Muxer_CreateFromConfig(const wchar16 *filePath, const wchar16 *cfg)
{
    char *c = u8(cfg), streams[300];
    streams_json(streams, sizeof streams, json_at(c, "video") != NULL, json_num(c, "width", 0), json_num(c, "height", 0),
                 json_at(c, "audio") != NULL, json_num(c, "channels", 2), json_num(c, "sampleRate", 44100));
    free(c);
    Muxer *m = muxer_open(filePath, streams);
    if (!m) return NULL;
    MuxerCtx *ctx = calloc(1, sizeof *ctx);
    ctx->m = m;
    return ctx;
}

void ML_Muxer_PushPkt(MuxerCtx *ctx, int type, const void *data, int len, long long ts)
{
    muxer_write(ctx->m, type, type == 0 ? (ML_IsKeyFrame(data, len) ? 2 : 1) : 0, ts, data, len);
}

void ML_Muxer_Destroy(MuxerCtx *ctx)
{
    if (ctx->venc) encoder_unmux(ctx->venc);
    if (ctx->aenc) encoder_unmux(ctx->aenc);
    muxer_close(ctx->m);
    free(ctx);
}

/* Devices and windows. */
static wchar16 *audioDevicesText, *videoDevicesText, *windowsText;

void *ML_EnumAudioInputDevices(void)
{
    const char *s = getenv("MEDIALIB_AUDIO_DEVICES");
    return keep_text(&audioDevicesText, s ? s : "");
}

void *ML_EnumVideoInputDevices(void)
{
    const char *s = getenv("MEDIALIB_VIDEO_DEVICES");
    return keep_text(&videoDevicesText, s ? s : "");
}

static void json_escape(char *out, size_t size, const char *s)
{
    size_t o = 0;
    for (; *s && o + 7 < size; s++) {
        if (*s == '"' || *s == '\\') { out[o++] = '\\'; out[o++] = *s; }
        else if ((unsigned char)*s < 0x20) o += sprintf(out + o, "\\u%04x", *s);
        else out[o++] = *s;
    }
    out[o] = 0;
}

void *ML_EnumWindows(void)
{
    Display *d = XOpenDisplay(NULL);
    size_t cap = 4096, len = 1;
    char *json = malloc(cap);
    strcpy(json, "[");
    Window root, parent, *children = NULL;
    unsigned n = 0;
    if (d && XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) {
        for (unsigned i = 0; i < n; i++) {
            char *name = NULL, title[1024], item[1400];
            XWindowAttributes wa;
            if (!XFetchName(d, children[i], &name) || !name || !*name || !XGetWindowAttributes(d, children[i], &wa)) {
                if (name) XFree(name);
                continue;
            }
            json_escape(title, sizeof title, name);
            XFree(name);
            len += snprintf(item, sizeof item, "%s{\"hwnd\":%lu,\"title\":\"%s\",\"x\":%d,\"y\":%d,\"width\":%d,\"height\":%d}",
                            len > 1 ? "," : "", children[i], title, wa.x, wa.y, wa.width, wa.height);
            if (len + 2 > cap) json = realloc(json, cap = len * 2 + 2);
            strcat(json, item);
        }
        XFree(children);
    }
    if (d) XCloseDisplay(d);
    strcat(json, "]");
    wchar16 *r = keep_text(&windowsText, json);
    free(json);
    return r;
}

/* BGRA of the X window (the root window for the screen), or NULL. */
static unsigned char *grab(Display *d, Window w, int *width, int *height)
{
    XWindowAttributes wa;
    if (!XGetWindowAttributes(d, w, &wa)) return NULL;
    XImage *img = XGetImage(d, w, 0, 0, wa.width, wa.height, AllPlanes, ZPixmap);
    if (!img) return NULL;
    unsigned char *p = malloc((long)wa.width * wa.height * 4);
    for (int y = 0; y < wa.height; y++)
        for (int x = 0; x < wa.width; x++) {
            unsigned long px = XGetPixel(img, x, y);
            unsigned char *o = p + ((long)y * wa.width + x) * 4;
            o[0] = px & 255; o[1] = px >> 8 & 255; o[2] = px >> 16 & 255; o[3] = 255;
        }
    XDestroyImage(img);
    *width = wa.width;
    *height = wa.height;
    return p;
}

typedef struct {
    pthread_t thread;
    volatile int stop;
    Display *d;
    volatile Window hwnd;
    int device, fps, width, height;
    VideoDisplayDelegate fn;
    void *ud;
} VideoSource;

static void *video_source_run(void *arg)
{
    VideoSource *s = arg;
    for (long long n = 0; !s->stop; n++) {
        long long next = now_ms() + 1000 / s->fps;
        int w = s->width, h = s->height;
        unsigned char *frame;
        if (s->device) {
            frame = malloc((long)w * h * 4);
            for (long i = 0; i < (long)w * h; i++) {
                frame[i * 4] = (i % w + n * 8) & 255;
                frame[i * 4 + 1] = (i / w + n * 4) & 255;
                frame[i * 4 + 2] = n * 16 & 255;
                frame[i * 4 + 3] = 255;
            }
        } else frame = grab(s->d, s->hwnd ? s->hwnd : DefaultRootWindow(s->d), &w, &h);
        if (frame) s->fn(frame, w, h, w * 4, s->ud);
        free(frame);
        while (!s->stop && now_ms() < next) sleep_ms(2);
    }
    return NULL;
}

void *ML_VideoSource_Create(const wchar16 *cfg, VideoDisplayDelegate fn, void *ud)
{
    char *c = u8(cfg), type[32], device[512], quoted[520];
    json_str(c, "type", type, sizeof type);
    json_str(c, "device", device, sizeof device);
    VideoSource *s = calloc(1, sizeof *s);
    s->fps = json_num(c, "fps", 10);
    if (s->fps <= 0) s->fps = 10;
    s->width = json_num(c, "width", 320);
    s->height = json_num(c, "height", 240);
    s->hwnd = strcmp(type, "window") ? 0 : (Window)json_num(c, "hwnd", 0);
    s->fn = fn;
    s->ud = ud;
    free(c);
    if (!strcmp(type, "device")) {
        const char *list = getenv("MEDIALIB_VIDEO_DEVICES");
        snprintf(quoted, sizeof quoted, "\"%s\"", device);
        s->device = 1;
        if (!list || !*device || !strstr(list, quoted)) { free(s); return NULL; }
    } else if (!(s->d = XOpenDisplay(NULL))) { free(s); return NULL; }
    pthread_create(&s->thread, NULL, video_source_run, s);
    return s;
}

void *ML_VideoSource_GetCaptureWindow(VideoSource *s) { return (void *)s->hwnd; }
void ML_VideoSource_ResetWindow(VideoSource *s, void *hWnd) { s->hwnd = (Window)hWnd; }

void ML_VideoSource_Destroy(VideoSource *s)
{
    s->stop = 1;
    pthread_join(s->thread, NULL);
    if (s->d) XCloseDisplay(s->d);
    free(s);
}

typedef struct {
    pthread_t thread;
    volatile int stop, started;
    int channels, sampleRate, tone;
    AudioOutputDelegate fn;
    void *ud;
} AudioSource;

static void *audio_source_run(void *arg)
{
    AudioSource *s = arg;
    int frames = s->sampleRate / 50;
    short *pcm = calloc((size_t)frames * s->channels, sizeof(short));
    for (long long t = 0; !s->stop; t += frames) {
        long long next = now_ms() + 20;
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < s->channels; c++)
                pcm[i * s->channels + c] = s->tone ? (short)(8000 * sin(2 * M_PI * 440 * (t + i) / s->sampleRate)) : 0;
        s->fn(pcm, frames * s->channels * 2, s->channels, s->sampleRate, s->ud);
        while (!s->stop && now_ms() < next) sleep_ms(2);
    }
    free(pcm);
    return NULL;
}

void *ML_AudioSource_Create(const wchar16 *cfg, AudioOutputDelegate fn, void *ud)
{
    char *c = u8(cfg), devId[128];
    AudioSource *s = calloc(1, sizeof *s);
    s->channels = json_num(c, "channels", 2);
    s->sampleRate = json_num(c, "sampleRate", 44100);
    s->tone = json_num(c, "type", 0) == 0;
    s->fn = fn;
    s->ud = ud;
    json_str(c, "devId", devId, sizeof devId);
    free(c);
    const char *list = getenv("MEDIALIB_AUDIO_DEVICES");
    if (s->channels <= 0 || s->sampleRate < 50 || (s->tone && (!*devId || !list || !strcasestr(list, devId)))) {
        free(s);
        return NULL;
    }
    return s;
}

void ML_AudioSource_Start(AudioSource *s)
{
    if (s->started) return;
    s->started = 1;
    pthread_create(&s->thread, NULL, audio_source_run, s);
}

void ML_AudioSource_Destroy(AudioSource *s)
{
    s->stop = 1;
    if (s->started) pthread_join(s->thread, NULL);
    free(s);
}

/* The player. */
typedef struct {
    VideoDisplayDelegate fnVideoDisplay;
    AudioOutputDelegate fnAudioOutput;
    MediaEventDelegate fnMediaEvent;
    void *userdata;
    int muteAudio;
} MediaPlayerOutputContext;

typedef struct {
    int type, len;
    long long ts;
    const unsigned char *data;
} Packet;

typedef struct {
    MediaPlayerOutputContext out;
    pthread_t thread;
    pthread_mutex_t lock;
    volatile int stop, running, paused;
    unsigned char *file;
    Packet *pkts;
    int count, next, channels, sampleRate;
    long long base, pausedAt;
    int outW, outH, den;
    MediaEncodeOutputDelegate fnTranscode;
    int transW, transH;
} Player;

void *ML_Player_Create(MediaPlayerOutputContext *output)
{
    Player *p = calloc(1, sizeof *p);
    p->out = *output;
    p->channels = 2;
    p->sampleRate = 44100;
    pthread_mutex_init(&p->lock, NULL);
    return p;
}

static void player_event(Player *p, int ev, const void *data, int len)
{
    if (p->out.fnMediaEvent) p->out.fnMediaEvent(p, ev, data, len, p->out.userdata);
}

/* Shows one packet: video to the display (and the transcoder), audio to the output. */
static void player_show(Player *p, int type, const unsigned char *data, int len, long long ts)
{
    if (type == 1) {
        if (!p->out.muteAudio && p->out.fnAudioOutput) p->out.fnAudioOutput(data, len, p->channels, p->sampleRate, p->out.userdata);
        return;
    }
    int w, h, ow = p->outW, oh = p->outH;
    const unsigned char *px = video_pixels(data, len, &w, &h);
    if (!px) return;
    unsigned char *frame = scale(px, w, h, &ow, &oh, p->den);
    if (p->out.fnVideoDisplay) p->out.fnVideoDisplay(frame, ow, oh, ow * 4, p->out.userdata);
    if (p->fnTranscode) {
        int tw = p->transW, th = p->transH, plen;
        unsigned char *t = scale(frame, ow, oh, &tw, &th, 0);
        unsigned char *pkt = video_packet(t, tw, th, tw * 4, ML_IsKeyFrame(data, len), &plen);
        p->fnTranscode(p, 0, pkt, plen, pkt[4] == 0x65 ? 2 : 1, ts, p->out.userdata);
        free(pkt);
        free(t);
    }
    free(frame);
}

static void *player_run(void *arg)
{
    Player *p = arg;
    if (p->fnTranscode) player_event(p, MEV_TranscodeStart, NULL, 0);
    while (!p->stop) {
        pthread_mutex_lock(&p->lock);
        Packet *k = p->next < p->count ? &p->pkts[p->next] : NULL;
        int due = k && !p->paused && now_ms() - p->base >= k->ts;
        if (due) p->next++;
        pthread_mutex_unlock(&p->lock);
        if (!k) break;
        if (!due) { sleep_ms(2); continue; }
        player_show(p, k->type, k->data, k->len, k->ts);
        long long pos = k->ts * 1000;
        player_event(p, MEV_PosChanged, &pos, 8);
    }
    if (!p->stop) player_event(p, MEV_Finished, NULL, 0);
    return NULL;
}

static void player_stop(Player *p)
{
    if (p->running) {
        p->stop = 1;
        pthread_join(p->thread, NULL);
        p->running = 0;
    }
    free(p->file);
    free(p->pkts);
    p->file = NULL;
    p->pkts = NULL;
    p->count = p->next = 0;
}

/* Takes a muxer file's bytes and starts playing them; 0 when they are not a muxer file. */
static int player_start(Player *p, unsigned char *file, long size)
{
    player_stop(p);
    unsigned char *eol = size > 9 && !memcmp(file, "MLSTUB 1\n", 9) ? memchr(file + 9, '\n', size - 9) : NULL;
    if (!eol) { free(file); return 0; }
    *eol = 0;
    p->channels = json_num((char *)file + 9, "channels", 2);
    p->sampleRate = json_num((char *)file + 9, "sampleRate", 44100);
    int cap = 64;
    p->pkts = malloc(cap * sizeof(Packet));
    for (unsigned char *r = eol + 1; r + 14 <= file + size;) {
        Packet k = { r[0], 0, 0, r + 14 };
        for (int i = 7; i >= 0; i--) k.ts = k.ts << 8 | r[2 + i];
        for (int i = 3; i >= 0; i--) k.len = k.len << 8 | r[10 + i];
        if (k.len < 0 || r + 14 + k.len > file + size) break;
        if (p->count == cap) p->pkts = realloc(p->pkts, (cap *= 2) * sizeof(Packet));
        p->pkts[p->count++] = k;
        r += 14 + k.len;
    }
    p->file = file;
    p->stop = p->paused = 0;
    p->base = now_ms();
    p->running = 1;
    pthread_create(&p->thread, NULL, player_run, p);
    return 1;
}

static int player_open_path(Player *p, const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    unsigned char *data = malloc(size + 1);
    fseek(f, 0, SEEK_SET);
    size = fread(data, 1, size, f);
    fclose(f);
    return player_start(p, data, size);
}

int ML_Player_OpenFile(Player *p, const wchar16 *filePath)
{
    char *path = u8(filePath);
    int ok = player_open_path(p, path);
    free(path);
    return ok;
}

int ML_Player_OpenConfig(Player *p, const wchar16 *cfg)
{
    char *c = u8(cfg), file[4096];
    int ok = 0;
    if (json_str(c, "file", file, sizeof file)) ok = player_open_path(p, file);
    else if (json_num(c, "live", 0)) { player_stop(p); ok = 1; }
    free(c);
    return ok;
}

int ML_Player_OpenIO(Player *p, ReadDelegate fnRead, SeekDelegate fnSeek, void *ud)
{
    long long size = fnSeek(ud, 0, 0x10000);
    if (size <= 0 || fnSeek(ud, 0, 0) != 0) return 0;
    unsigned char *data = malloc(size + 1);
    long got = 0;
    for (int n; got < size && (n = fnRead(ud, data + got, (int)(size - got))) > 0;) got += n;
    return player_start(p, data, got);
}

int ML_Player_Close(Player *p)
{
    player_stop(p);
    player_event(p, MEV_PlayerClosed, NULL, 0);
    return 1;
}

void ML_Player_Destroy(Player *p)
{
    player_stop(p);
    pthread_mutex_destroy(&p->lock);
    free(p);
}

long long ML_Player_GetDuration(Player *p)
{
    pthread_mutex_lock(&p->lock);
    long long d = 0;
    for (int i = 0; i < p->count; i++) if (p->pkts[i].ts > d) d = p->pkts[i].ts;
    pthread_mutex_unlock(&p->lock);
    return d * 1000;
}

void ML_Player_Seek(Player *p, long long seekTo)
{
    pthread_mutex_lock(&p->lock);
    long long ms = seekTo / 1000;
    p->next = 0;
    while (p->next < p->count && p->pkts[p->next].ts < ms) p->next++;
    p->base = (p->paused ? p->pausedAt : now_ms()) - ms;
    pthread_mutex_unlock(&p->lock);
}

void ML_Player_Pause(Player *p, int bp)
{
    pthread_mutex_lock(&p->lock);
    if (bp && !p->paused) p->pausedAt = now_ms();
    if (!bp && p->paused) p->base += now_ms() - p->pausedAt;
    p->paused = bp;
    pthread_mutex_unlock(&p->lock);
}

void ML_Player_PushPacket(Player *p, int type, const unsigned char *data, int len, long long ts)
{
    player_show(p, type, data, len, ts);
}

void ML_Player_SetOutput(Player *p, int width, int height, int den)
{
    p->outW = width;
    p->outH = height;
    p->den = den < -100 ? -100 : den > 100 ? 100 : den;
}

void ML_Player_SetTranscode(Player *p, MediaEncodeOutputDelegate fnEncode, int dstWidth, int dstHeight)
{
    p->fnTranscode = fnEncode;
    p->transW = dstWidth;
    p->transH = dstHeight;
}

/* The screen recorder: grabs the X screen at fps, scales and encodes it into a muxer file. */
typedef struct {
    pthread_t thread;
    volatile int stop;
    Display *d;
    Encoder *enc;
    Muxer *mux;
} ScreenRecorder;

static void *recorder_run(void *arg)
{
    ScreenRecorder *r = arg;
    long long start = now_ms();
    while (!r->stop) {
        long long next = now_ms() + 1000 / r->enc->fps;
        int w, h, ow = r->enc->width, oh = r->enc->height;
        unsigned char *frame = r->enc->paused ? NULL : grab(r->d, DefaultRootWindow(r->d), &w, &h);
        if (frame) {
            unsigned char *scaled = scale(frame, w, h, &ow, &oh, 0);
            encode_frame(r->enc, ow, oh, ow * 4, scaled, now_ms() - start);
            free(scaled);
            free(frame);
        }
        while (!r->stop && now_ms() < next) sleep_ms(2);
    }
    return NULL;
}

void *ML_ScreenRecorder_Create(const wchar16 *cfg, const wchar16 *filePath, MediaEncodeOutputDelegate fn, void *ud)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return NULL;
    Encoder *e = encoder_new(1, cfg, fn, ud);
    if (e->fps <= 0) e->fps = 10;
    if (e->width <= 0) e->width = DisplayWidth(d, DefaultScreen(d));
    if (e->height <= 0) e->height = DisplayHeight(d, DefaultScreen(d));
    char streams[300];
    streams_json(streams, sizeof streams, 1, e->width, e->height, 0, 0, 0);
    Muxer *m = muxer_open(filePath, streams);
    if (!m) { XCloseDisplay(d); free(e); return NULL; }
    ScreenRecorder *r = calloc(1, sizeof *r);
    r->d = d;
    r->enc = e;
    r->mux = e->mux = m;
    e->owner = r;
    pthread_create(&r->thread, NULL, recorder_run, r);
    return r;
}

int ML_ScreenRecorder_GetConfig(ScreenRecorder *r, wchar16 *cfg)
{
    char s[128];
    snprintf(s, sizeof s, "{\"fps\":%d,\"width\":%d,\"height\":%d}", r->enc->fps, r->enc->width, r->enc->height);
    w16(cfg, s, 1024);
    return 1;
}

void ML_ScreenRecorder_GenerateKeyFrame(ScreenRecorder *r) { r->enc->forceKey = 1; }
void ML_ScreenRecorder_SetPause(ScreenRecorder *r, int bp) { r->enc->paused = bp; }

void ML_ScreenRecorder_Destroy(ScreenRecorder *r)
{
    r->stop = 1;
    pthread_join(r->thread, NULL);
    muxer_close(r->mux);
    free(r->enc);
    XCloseDisplay(r->d);
    free(r);
}
