/* Stand-in for the native shear-wave elastography library ShearWaveElastoAlgLib. A handle is an
 * allocated struct keeping its master handle and the parameters of the last Initialize. A frame
 * pass with an output writes, for each of the dispBeams beams and noSamples samples, the
 * magnitude of the IQ sample (two floats) at that place of the input, capped at 255; a pass
 * without an output (a region feeding the last one) writes nothing. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    int strategy;
    double beam_positions[16];
} push_setting;

typedef struct {
    int no_samples, no_beams, no_packets, mla, sample_rate, xcorr_beam_interval, smooth_level;
    int is_linear;
    float roc, roi_width, roi_start, roi_end, roi_center, sound_vel, prf, freq;
    int disp_beams;
    push_setting push_params;
    int roi_num, overlap_rate, roi_index;
    float sample_freq;
} swe_params;

typedef struct {
    void *image_pp;
    void *master;
    swe_params params;
} swe;

EXPORT void *ShearWaveElastoAlg_Create(void *image_pp, void *master)
{
    swe *h = calloc(1, sizeof(swe));
    h->image_pp = image_pp;
    h->master = master;
    return h;
}

EXPORT int ShearWaveElastoAlg_Release(void *handle)
{
    free(handle);
    return 1;
}

EXPORT int ShearWaveElastoAlg_Initialize(void *handle, const swe_params *params)
{
    ((swe *)handle)->params = *params;
    return 1;
}

EXPORT int ShearWaveElastoAlg_ProcessFrame(void *handle, const float *iq, uint8_t *output, int disp_beams)
{
    const swe_params *p = &((swe *)handle)->params;
    if (iq == NULL)
        return 0;
    if (output == NULL)
        return 1;
    for (int b = 0; b < disp_beams; b++) {
        for (int s = 0; s < p->no_samples; s++) {
            const float *sample = iq + 2 * (b * p->no_samples + s);
            double m = sqrt(sample[0] * sample[0] + sample[1] * sample[1]);
            output[b * p->no_samples + s] = (uint8_t)(m > 255 ? 255 : m);
        }
    }
    return 1;
}
