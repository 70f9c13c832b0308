/* Stand-in for the native pulse-wave-velocity library PWVAlgLib (vessel wall tracking). A handle is
 * an allocated struct keeping the parameters of the last Initialize. A frame pass takes, on each
 * beam of complex float IQ samples, the brightest echo (largest magnitude) of the upper half of
 * the samples as the upper wall and that of the lower half as the lower wall, and writes their
 * depths (StartDepth + index * SampleSpacing) as a float pair per beam.
 * Vascular parameters, from the diameters of each frame's beams (mm), the scan width (mm) and the
 * PRF (frames a second): the pulse wave reaches each beam when its diameter peaks (first largest);
 * PWV (m/s) is the slope of the beams' positions (evenly across the scan width) over those times
 * (least squares, its size); with blood density 1050 kg/m3 the Bramwell-Hill distensibility
 * DC = 1 / (density PWV^2) (1/kPa), the compliance CC = DC pi Dd^2 / 4 (mm2/kPa, Dd the smallest
 * of the frames' mean diameters) and Peterson's modulus E = 2 / DC (kPa). Fewer than two beams or
 * no delay between them: all four 0. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    int samples_per_line;
    int lines_per_frame;
    int input_line_buffer_length;
    float start_depth;
    float sample_spacing;
} pwv_params;

typedef struct {
    void *image_pp;
    int initialized;
    pwv_params params;
} pwv;

EXPORT void *PWVAlgLib_Create(void *image_pp)
{
    pwv *h = calloc(1, sizeof(pwv));
    h->image_pp = image_pp;
    return h;
}

EXPORT void PWVAlgLib_Release(void *handle)
{
    free(handle);
}

EXPORT int PWVAlgLib_Initialize(void *handle, const pwv_params *params)
{
    pwv *h = handle;
    if (h == NULL || params->samples_per_line < 2 || params->lines_per_frame < 1)
        return 0;
    h->params = *params;
    h->initialized = 1;
    return 1;
}

static int brightest(const float *iq, int from, int to)
{
    int best = from;
    float best_power = -1;
    for (int s = from; s < to; s++) {
        float power = iq[2 * s] * iq[2 * s] + iq[2 * s + 1] * iq[2 * s + 1];
        if (power > best_power) {
            best_power = power;
            best = s;
        }
    }
    return best;
}

EXPORT int PWVAlgLib_ProcessFrame(void *handle, const uint8_t *iq, float *walls)
{
    pwv *h = handle;
    if (h == NULL || !h->initialized || iq == NULL || walls == NULL)
        return 0;
    const pwv_params *p = &h->params;
    int half = p->samples_per_line / 2;
    for (int b = 0; b < p->lines_per_frame; b++) {
        const float *line = (const float *)(iq + (size_t)b * p->input_line_buffer_length);
        walls[2 * b] = p->start_depth + brightest(line, 0, half) * p->sample_spacing;
        walls[2 * b + 1] = p->start_depth + brightest(line, half, p->samples_per_line) * p->sample_spacing;
    }
    return 1;
}

EXPORT void PWVAlgLib_CalcVascularMechanicalParams(const float *diameter, float scan_width, float prf, int beams,
                                                   int frames, float *result)
{
    const double density = 1050;
    for (int i = 0; i < 4; i++)
        result[i] = 0;
    if (diameter == NULL || beams < 2 || frames < 1 || prf <= 0)
        return;
    double st = 0, sx = 0, stt = 0, stx = 0, dd = INFINITY;
    for (int b = 0; b < beams; b++) {
        int peak = 0;
        for (int n = 1; n < frames; n++)
            if (diameter[n * beams + b] > diameter[peak * beams + b])
                peak = n;
        double t = peak / prf, x = b * (double)scan_width / (beams - 1) / 1000;
        st += t;
        sx += x;
        stt += t * t;
        stx += t * x;
    }
    for (int n = 0; n < frames; n++) {
        double mean = 0;
        for (int b = 0; b < beams; b++)
            mean += diameter[n * beams + b];
        mean /= beams;
        if (mean < dd)
            dd = mean;
    }
    double var = stt - st * st / beams;
    if (var <= 0)
        return;
    double pwv = fabs((stx - st * sx / beams) / var);
    if (pwv <= 0)
        return;
    double dc = 1000 / (density * pwv * pwv);
    result[0] = (float)pwv;
    result[1] = (float)dc;
    result[2] = (float)(dc * M_PI * dd * dd / 4);
    result[3] = (float)(2 / dc);
}
