/* Stand-in for the speech engine's C API (libmsc) that voice_rec's text_to_speech calls, built
 * into libmsc.so beside the program when it runs under Mono. The speech itself comes from
 * Debian's espeak-ng (Mandarin voice "cmn"), resampled to 16 kHz, 16-bit mono PCM, and handed
 * out in pieces as QTTSAudioGet is called. MSPLogin only lets the program go on. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define PIECE 8000
#define NOSESSION 10108
#define BADTEXT 10109
#define NOSPEECH 10110

struct session {
    char id[32];
    short *pcm;      /* 16 kHz samples of the text put */
    long bytes, given;
    struct session *next;
};

static struct session *sessions;
static int lastid;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int MSPLogin(const char *usr, const char *pwd, const char *params)
{
    return 0;
}

static struct session *find(const char *id)
{
    struct session *s;
    pthread_mutex_lock(&lock);
    for (s = sessions; s && id; s = s->next)
        if (strcmp(s->id, id) == 0) break;
    pthread_mutex_unlock(&lock);
    return s;
}

const char *QTTSSessionBegin(const char *params, int *errorCode)
{
    struct session *s = calloc(1, sizeof *s);
    pthread_mutex_lock(&lock);
    snprintf(s->id, sizeof s->id, "msc-session-%d", ++lastid);
    s->next = sessions;
    sessions = s;
    pthread_mutex_unlock(&lock);
    *errorCode = 0;
    return s->id;
}

/* Runs espeak-ng for text and returns its WAV output; *len gets its size. */
static unsigned char *espeak(const char *text, long *len)
{
    int fd[2];
    long cap = 1 << 16;
    ssize_t n;
    unsigned char *buf = malloc(cap);
    pid_t pid;
    *len = 0;
    if (pipe(fd) != 0) return buf;
    pid = fork();
    if (pid == 0) {
        dup2(fd[1], 1);
        close(fd[0]);
        close(fd[1]);
        execlp("espeak-ng", "espeak-ng", "-v", "cmn", "--stdout", "--", text, (char *)NULL);
        _exit(127);
    }
    close(fd[1]);
    while ((n = read(fd[0], buf + *len, cap - *len)) > 0) {
        *len += n;
        if (*len == cap) buf = realloc(buf, cap *= 2);
    }
    close(fd[0]);
    waitpid(pid, NULL, 0);
    return buf;
}

int QTTSTextPut(const char *sessionID, const char *textString, unsigned int textLen, const char *params)
{
    struct session *s = find(sessionID);
    unsigned char *wav, *p;
    long len, rate = 0, count, i, out;
    if (!s) return NOSESSION;
    /* Mono hands the text over as UTF-8 whatever textLen counted, so the whole string is taken. */
    if (!textString || textLen == 0 || textString[0] == 0) return BADTEXT;
    wav = espeak(textString, &len);
    /* Walk the RIFF chunks for the sample rate (fmt) and the samples (data). */
    for (p = wav + 12; len >= 44 && p + 8 <= wav + len; ) {
        long size = p[4] | p[5] << 8 | p[6] << 16 | (long)p[7] << 24;
        if (memcmp(p, "fmt ", 4) == 0) rate = p[12] | p[13] << 8 | p[14] << 16;
        if (memcmp(p, "data", 4) == 0) {
            short *in = (short *)(p + 8);
            count = (wav + len - (p + 8)) / 2;
            if (rate <= 0 || count <= 0) break;
            out = count * 16000 / rate;
            s->pcm = malloc(out * 2 + 2);
            for (i = 0; i < out; i++) {
                double at = (double)i * rate / 16000;
                long k = (long)at;
                double f = at - k;
                short b = k + 1 < count ? in[k + 1] : in[k];
                s->pcm[i] = (short)(in[k] * (1 - f) + b * f);
            }
            s->bytes = out * 2;
            break;
        }
        p += 8 + size + (size & 1);
    }
    free(wav);
    return s->bytes > 0 ? 0 : NOSPEECH;
}

const void *QTTSAudioGet(const char *sessionID, long long *audioLen, int *synthStatus, int *errorCode)
{
    struct session *s = find(sessionID);
    long n;
    const void *piece;
    if (!s || !s->pcm) {
        *errorCode = NOSESSION;
        *audioLen = 0;
        return NULL;
    }
    n = s->bytes - s->given < PIECE ? s->bytes - s->given : PIECE;
    piece = (const char *)s->pcm + s->given;
    s->given += n;
    *audioLen = n;
    *synthStatus = s->given >= s->bytes ? 2 : 1;
    *errorCode = 0;
    return piece;
}

int QTTSSessionEnd(const char *sessionID, const char *hints)
{
    struct session **at, *s;
    pthread_mutex_lock(&lock);
    for (at = &sessions; (s = *at) != NULL; at = &s->next)
        if (strcmp(s->id, sessionID) == 0) break;
    if (s) *at = s->next;
    pthread_mutex_unlock(&lock);
    if (!s) return NOSESSION;
    free(s->pcm);
    free(s);
    return 0;
}
