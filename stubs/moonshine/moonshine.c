/*
 * STAND-IN for the Moonshine speech library (libmoonshine), so the "Smaller" transcription path
 * (src/Core/MoonshineNative.cs, MoonshineTranscriber.cs) can run where the real library can't be
 * had. Written only from the declarations in MoonshineNative.cs: the ten entry points and the
 * Option, Transcript, Line and SpeakerSpan layouts it marshals.
 *
 * It is no recogniser. Each stream keeps the audio it is given and cuts it into lines at silence
 * (10 ms windows; a line closes after 0.5 s of silence, or when the stream stops). A line's text
 * says where it starts and how long it is; it is partial while open and complete once closed.
 * Loaded with a diarization_model_dir, a closed line gets a speaker index: lines whose pitch
 * (zero crossings) lies within 15% of an earlier speaker's share that speaker.
 *
 * Build (as .ci/run does): gcc -shared -fPIC -O2 -o bin/libmoonshine.so moonshine.c -lpthread -lm
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* The layouts MoonshineNative.cs declares (sequential, natural alignment). */
typedef struct { const char *name; const char *value; } Option;

typedef struct
{
    float start_time, duration;
    uint64_t speaker_id;
    uint32_t speaker_index;
    uint64_t start_char, end_char;
} SpeakerSpan;

typedef struct
{
    char *text;
    float *audio_data;
    size_t audio_data_count;
    float start_time, duration;
    uint64_t id;
    int8_t is_complete, is_updated, is_new, has_text_changed, have_speakers_changed;
    SpeakerSpan *speaker_spans;
    uint64_t speaker_span_count;
    uint32_t last_transcription_latency_ms;
    void *words;
    uint64_t word_count;
} Line;

typedef struct { Line *lines; uint64_t line_count; } Transcript;

enum
{
    OK = 0,
    E_NO_MODEL_DIR = -2,
    E_BAD_HANDLE = -3,
    E_BAD_ARGUMENT = -4,
    E_NO_MEMORY = -5,
    E_TOO_MANY = -6,
};

#define MAX_HANDLES 64
#define MAX_SPEAKERS 16
#define WINDOW_SECONDS 0.01
#define CLOSING_SILENCE 0.5
#define VOICE_RMS 0.01

/* One line as the stream knows it, and what it reported last time. */
typedef struct
{
    size_t start, end; /* samples, end exclusive (end of the last voiced window) */
    int complete, speaker; /* speaker -1 until assigned */
    char text[64];
    int reported, reported_complete, reported_speaker;
    char reported_text[64];
    SpeakerSpan span;
} Seg;

typedef struct
{
    int used, started, stopped, rate;
    float *audio;
    size_t count, cap, scanned, silent; /* samples scanned so far; silent samples after the open line */
    Seg *segs;
    size_t nsegs, cap_segs;
    Line *out;
    Transcript transcript;
} Stream;

typedef struct
{
    int used, diarize, nspeakers;
    double speaker_hz[MAX_SPEAKERS];
    Stream streams[MAX_HANDLES];
} Transcriber;

static Transcriber g_transcribers[MAX_HANDLES];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

int moonshine_get_version(void) { return 30000; }

const char *moonshine_error_to_string(int code)
{
    switch (code)
    {
    case OK: return "ok";
    case E_NO_MODEL_DIR: return "model directory not found";
    case E_BAD_HANDLE: return "no such transcriber or stream";
    case E_BAD_ARGUMENT: return "bad argument";
    case E_NO_MEMORY: return "out of memory";
    case E_TOO_MANY: return "too many transcribers or streams";
    default: return NULL;
    }
}

static int is_dir(const char *path)
{
    struct stat st;
    return path != NULL && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

int moonshine_load_transcriber_from_files(const char *path, uint32_t arch, const Option *options,
                                          uint64_t count, int32_t header_version)
{
    (void)arch;
    (void)header_version;
    if (!is_dir(path)) return E_NO_MODEL_DIR;
    int diarize = 0;
    for (uint64_t i = 0; options != NULL && i < count; i++)
        if (options[i].name != NULL && strcmp(options[i].name, "diarization_model_dir") == 0)
            diarize = 1;
    pthread_mutex_lock(&g_lock);
    int h = E_TOO_MANY;
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!g_transcribers[i].used)
        {
            memset(&g_transcribers[i], 0, sizeof g_transcribers[i]);
            g_transcribers[i].used = 1;
            g_transcribers[i].diarize = diarize;
            h = i;
            break;
        }
    pthread_mutex_unlock(&g_lock);
    return h;
}

static void clear_stream(Stream *s)
{
    free(s->audio);
    free(s->segs);
    free(s->out);
    memset(s, 0, sizeof *s);
}

void moonshine_free_transcriber(int t)
{
    pthread_mutex_lock(&g_lock);
    if (t >= 0 && t < MAX_HANDLES && g_transcribers[t].used)
    {
        for (int i = 0; i < MAX_HANDLES; i++) clear_stream(&g_transcribers[t].streams[i]);
        g_transcribers[t].used = 0;
    }
    pthread_mutex_unlock(&g_lock);
}

/* The stream for a pair of handles, or NULL. Called under g_lock. */
static Stream *find(int t, int s)
{
    if (t < 0 || t >= MAX_HANDLES || !g_transcribers[t].used || s < 0 || s >= MAX_HANDLES) return NULL;
    Stream *st = &g_transcribers[t].streams[s];
    return st->used ? st : NULL;
}

int moonshine_create_stream(int t, uint32_t flags)
{
    (void)flags;
    pthread_mutex_lock(&g_lock);
    int h = E_BAD_HANDLE;
    if (t >= 0 && t < MAX_HANDLES && g_transcribers[t].used)
    {
        h = E_TOO_MANY;
        for (int i = 0; i < MAX_HANDLES; i++)
            if (!g_transcribers[t].streams[i].used)
            {
                g_transcribers[t].streams[i].used = 1;
                g_transcribers[t].streams[i].rate = 16000;
                h = i;
                break;
            }
    }
    pthread_mutex_unlock(&g_lock);
    return h;
}

/* Runs op on the stream under the lock: E_BAD_HANDLE when there is none. */
static int with_stream(int t, int s, int (*op)(Transcriber *, Stream *, void *), void *arg)
{
    pthread_mutex_lock(&g_lock);
    Stream *st = find(t, s);
    int r = st != NULL ? op(&g_transcribers[t], st, arg) : E_BAD_HANDLE;
    pthread_mutex_unlock(&g_lock);
    return r;
}

static int op_free(Transcriber *tr, Stream *s, void *arg) { (void)tr; (void)arg; clear_stream(s); return OK; }
static int op_start(Transcriber *tr, Stream *s, void *arg) { (void)tr; (void)arg; s->started = 1; s->stopped = 0; return OK; }
static int op_stop(Transcriber *tr, Stream *s, void *arg) { (void)tr; (void)arg; s->stopped = 1; return OK; }

int moonshine_free_stream(int t, int s) { return with_stream(t, s, op_free, NULL); }
int moonshine_start_stream(int t, int s) { return with_stream(t, s, op_start, NULL); }
int moonshine_stop_stream(int t, int s) { return with_stream(t, s, op_stop, NULL); }

typedef struct { const float *data; uint64_t length; int32_t rate; } Chunk;

static int op_add(Transcriber *tr, Stream *s, void *arg)
{
    (void)tr;
    const Chunk *c = arg;
    if (c->rate <= 0 || (c->data == NULL && c->length > 0)) return E_BAD_ARGUMENT;
    if (s->count + c->length > s->cap)
    {
        size_t cap = s->cap ? s->cap : 16000;
        while (cap < s->count + c->length) cap *= 2;
        float *grown = realloc(s->audio, cap * sizeof *grown);
        if (grown == NULL) return E_NO_MEMORY;
        s->audio = grown;
        s->cap = cap;
    }
    if (c->length > 0) memcpy(s->audio + s->count, c->data, c->length * sizeof *c->data);
    s->count += c->length;
    s->rate = c->rate;
    return OK;
}

int moonshine_transcribe_add_audio_to_stream(int t, int s, const float *data, uint64_t length,
                                             int32_t rate, uint32_t flags)
{
    (void)flags;
    Chunk c = { data, length, rate };
    return with_stream(t, s, op_add, &c);
}

static Seg *open_seg(Stream *s)
{
    return s->nsegs > 0 && !s->segs[s->nsegs - 1].complete ? &s->segs[s->nsegs - 1] : NULL;
}

/* The pitch of a line's audio from its zero crossings, matched to a known speaker or a new one. */
static int speaker_of(Transcriber *tr, const Stream *s, const Seg *g)
{
    size_t crossings = 0;
    for (size_t i = g->start + 1; i < g->end; i++)
        crossings += (s->audio[i - 1] < 0) != (s->audio[i] < 0);
    double hz = crossings / 2.0 / ((double)(g->end - g->start) / s->rate);
    for (int k = 0; k < tr->nspeakers; k++)
        if (fabs(hz - tr->speaker_hz[k]) <= 0.15 * tr->speaker_hz[k]) return k;
    if (tr->nspeakers == MAX_SPEAKERS) return MAX_SPEAKERS - 1;
    tr->speaker_hz[tr->nspeakers] = hz;
    return tr->nspeakers++;
}

static void close_seg(Transcriber *tr, Stream *s, Seg *g)
{
    g->complete = 1;
    if (tr->diarize) g->speaker = speaker_of(tr, s, g);
}

/* Scans the whole windows not yet scanned: voiced ones open or extend a line, and enough
 * silence after a line closes it. */
static int scan(Transcriber *tr, Stream *s)
{
    size_t window = s->rate >= 100 ? (size_t)(s->rate * WINDOW_SECONDS) : 1;
    size_t closing = (size_t)(s->rate * CLOSING_SILENCE);
    for (; s->scanned + window <= s->count; s->scanned += window)
    {
        double sum = 0;
        for (size_t i = 0; i < window; i++) sum += (double)s->audio[s->scanned + i] * s->audio[s->scanned + i];
        Seg *g = open_seg(s);
        if (sqrt(sum / window) >= VOICE_RMS)
        {
            if (g == NULL)
            {
                if (s->nsegs == s->cap_segs)
                {
                    size_t cap = s->cap_segs ? s->cap_segs * 2 : 8;
                    Seg *grown = realloc(s->segs, cap * sizeof *grown);
                    if (grown == NULL) return E_NO_MEMORY;
                    s->segs = grown;
                    s->cap_segs = cap;
                }
                g = &s->segs[s->nsegs++];
                memset(g, 0, sizeof *g);
                g->start = s->scanned;
                g->speaker = g->reported_speaker = -1;
            }
            g->end = s->scanned + window;
            s->silent = 0;
        }
        else if (g != NULL && (s->silent += window) >= closing)
            close_seg(tr, s, g);
    }
    Seg *g = open_seg(s);
    if (s->stopped && g != NULL) close_seg(tr, s, g);
    return OK;
}

static int op_transcribe(Transcriber *tr, Stream *s, void *arg)
{
    Transcript **out = arg;
    int r = scan(tr, s);
    if (r != OK) return r;
    Line *lines = realloc(s->out, (s->nsegs ? s->nsegs : 1) * sizeof *lines);
    if (lines == NULL) return E_NO_MEMORY;
    s->out = lines;
    for (size_t i = 0; i < s->nsegs; i++)
    {
        Seg *g = &s->segs[i];
        Line *l = &lines[i];
        memset(l, 0, sizeof *l);
        l->start_time = (float)((double)g->start / s->rate);
        l->duration = (float)((double)(g->end - g->start) / s->rate);
        snprintf(g->text, sizeof g->text, "speech at %.2f s, %.2f s long", l->start_time, l->duration);
        l->text = g->text;
        l->id = i;
        l->is_complete = (int8_t)g->complete;
        l->is_new = (int8_t)!g->reported;
        l->has_text_changed = (int8_t)(!g->reported || strcmp(g->text, g->reported_text) != 0);
        l->have_speakers_changed = (int8_t)(g->speaker != g->reported_speaker);
        l->is_updated = (int8_t)(l->is_new || l->has_text_changed || l->have_speakers_changed
                                 || g->complete != g->reported_complete);
        if (g->speaker >= 0)
        {
            g->span = (SpeakerSpan){ l->start_time, l->duration, (uint64_t)g->speaker, (uint32_t)g->speaker,
                                     0, strlen(g->text) };
            l->speaker_spans = &g->span;
            l->speaker_span_count = 1;
        }
        g->reported = 1;
        g->reported_complete = g->complete;
        g->reported_speaker = g->speaker;
        memcpy(g->reported_text, g->text, sizeof g->text);
    }
    s->transcript.lines = lines;
    s->transcript.line_count = s->nsegs;
    *out = &s->transcript;
    return OK;
}

int moonshine_transcribe_stream(int t, int s, uint32_t flags, Transcript **transcript)
{
    (void)flags;
    if (transcript == NULL) return E_BAD_ARGUMENT;
    return with_stream(t, s, op_transcribe, transcript);
}
