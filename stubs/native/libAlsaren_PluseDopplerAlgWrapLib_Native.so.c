/* Stand-in for the native pulsed-wave Doppler library. Handles are allocated structs; set/get
 * parameter pairs store and return values (a string is kept as its number). UpdateDopplerDatas
 * takes time line currentTimeIndexInFrame of the frame (complex 16-bit samples through
 * dataVector32, else complex 32-bit samples through dataVector64, vectorSampleIncrement samples
 * apart): its audio is one complex float sample, the sum over the range gate, and its spectrum
 * line holds |I|+|Q| of each range sample (up to 256, saturating at 255); every line is enough
 * for a spectrum line. Playing audio sends the complex float samples it is given to the host's
 * audio device: the file named by the environment variable PDA_AUDIO_DEVICE, appended in the
 * layout of stored audio (none where it is not set). Storing audio writes the complex float samples
 * it is given to the file, one array after another (sampleLength samples of 8 bytes each: I then Q,
 * 32-bit floats of the machine's byte order), with no header; the PRFs are not written. The
 * parameters it reports taking are the pulse repetition frequency under the two names the
 * processors read it back by. */
#include <stdint.h>
#include <stdio.h>
#include "common.h"

#define MAX_PARAMS 64
#define MAX_LINE 256

typedef struct {
    void *image_pp;
    int names[MAX_PARAMS];
    double values[MAX_PARAMS];
    int count;
    float audio[2];
    uint8_t line[MAX_LINE];
    int line_length;
    int line_ready;
    double line_time;
} pda;

EXPORT void *PDA_CreateHandle(void *image_pp)
{
    pda *h = calloc(1, sizeof(pda));
    h->image_pp = image_pp;
    return h;
}

EXPORT void PDA_ReleaseHandle(void *handle)
{
    free(handle);
}

EXPORT void PDA_Initialize(void *handle)
{
    ((pda *)handle)->line_ready = 0;
}

EXPORT void PDA_Reset(void *handle)
{
    ((pda *)handle)->line_ready = 0;
}

EXPORT void PDA_SetParameter(void *handle, int name, double value)
{
    pda *h = handle;
    for (int i = 0; i < h->count; i++) {
        if (h->names[i] == name) {
            h->values[i] = value;
            return;
        }
    }
    if (h->count < MAX_PARAMS) {
        h->names[h->count] = name;
        h->values[h->count++] = value;
    }
}

EXPORT void PDA_SetStringParameter(void *handle, int name, const char *value)
{
    PDA_SetParameter(handle, name, value ? atof(value) : 0);
}

EXPORT int PDA_GetParameter(void *handle, int name, double *value)
{
    pda *h = handle;
    for (int i = 0; i < h->count; i++) {
        if (h->names[i] == name) {
            *value = h->values[i];
            return 1;
        }
    }
    return 0;
}

EXPORT void PDA_UpdateDopplerDatas(void *handle, int range_samples, int time_samples, int increment,
                                   const int16_t *data32, const int32_t *data64, double time, int index,
                                   int *enough_frames, int is_fmt0, int play_audio, float **audio, int *audio_length)
{
    pda *h = handle;
    *enough_frames = 0;
    *audio = NULL;
    *audio_length = 0;
    if ((data32 == NULL && data64 == NULL) || index < 0 || index >= time_samples)
        return;
    double i_sum = 0, q_sum = 0;
    h->line_length = range_samples < MAX_LINE ? range_samples : MAX_LINE;
    for (int r = 0; r < range_samples; r++) {
        size_t at = 2 * ((size_t)index * increment + r);
        double i = data32 ? data32[at] : data64[at];
        double q = data32 ? data32[at + 1] : data64[at + 1];
        i_sum += i;
        q_sum += q;
        if (r < MAX_LINE) {
            double m = (i < 0 ? -i : i) + (q < 0 ? -q : q);
            h->line[r] = (uint8_t)(m > 255 ? 255 : m);
        }
    }
    h->audio[0] = (float)i_sum;
    h->audio[1] = (float)q_sum;
    h->line_ready = 1;
    h->line_time = time;
    *enough_frames = 1;
    *audio = h->audio;
    *audio_length = 1;
}

EXPORT int PDA_PlayAudio(void *handle, const float *audio, int length, int pass_through_anti_alias)
{
    const char *device = getenv("PDA_AUDIO_DEVICE");
    FILE *f = device && audio && length > 0 ? fopen(device, "ab") : NULL;
    if (f == NULL)
        return 1;
    int ok = fwrite(audio, 8, (size_t)length, f) == (size_t)length;
    return fclose(f) == 0 && ok;
}

EXPORT int PDA_StoreAudio(void *handle, const float **audio, const int *lengths, const float *prfs, int count,
                          const char *path)
{
    (void)prfs;
    FILE *f = path ? fopen(path, "wb") : NULL;
    if (f == NULL)
        return 0;
    int ok = 1;
    for (int k = 0; k < count; k++)
        if (lengths[k] > 0 && fwrite(audio[k], 8, (size_t)lengths[k], f) != (size_t)lengths[k])
            ok = 0;
    return fclose(f) == 0 && ok;
}

EXPORT int PDA_GetSpectrum(void *handle, uint8_t *addr, double *time)
{
    pda *h = handle;
    *time = 0;
    if (!h->line_ready || addr == NULL)
        return 0;
    memcpy(addr, h->line, (size_t)h->line_length);
    *time = h->line_time;
    h->line_ready = 0;
    return 1;
}

/* RecordParams.PRF and RecordParams.UdPriFrequency of the host stand-in. */
static const int taken_params[] = { 920, 1686 };

EXPORT int PDA_GetParamsEnum(void *handle, int has_other_params, int is_cw_mode, int *names, int size)
{
    int n = 0;
    for (; n < (int)(sizeof(taken_params) / sizeof(taken_params[0])) && n < size; n++)
        names[n] = taken_params[n];
    return n;
}

EXPORT void PDA_StopPlaying(void *handle)
{
}
