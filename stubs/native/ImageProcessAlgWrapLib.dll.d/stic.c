/* Stand-in for the STIC (spatio-temporal image correlation) functions of the image-processing
 * library (VolumeFilter's stitching, ThreeDDisp's STIC resort). Images are 8-bit, width samples
 * by height rows, packed.
 * - Split: the heart period is the lag (2 .. slices / 2, the smallest on a tie) at which the
 *   slices' mean brightness correlates best with itself; each phase of the period is a volume, of
 *   one slice per whole period (volume v, slice k is slice k * period + v). Heart rate 60 * frame
 *   rate / period, phase time period / frame rate. Nothing tells a rotation or offset, so the
 *   composition info (one per volume slice) and the four offsets are 0. Without a positive
 *   correlation (no beat) no volume is found (RUNTIME_ERROR). The arrays are malloc'ed: the
 *   caller frees them (FreeCoTaskMem is free on Linux).
 * - Composition, in place: the image is rotated by `rotate` degrees about its centre (clockwise
 *   with rows down), mirrored left-right where `flip`, then shifted right by (left - right) *
 *   ratio_w and down by (top - bottom) * ratio_h samples (the offsets are in tissue samples, the
 *   ratios those of this image's grid to the tissue grid); nearest sample, 0 outside. */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include "common.h"

typedef struct {
    int32_t status;
    uint32_t num_vols;
    uint32_t num_slices;
    int32_t *resorted_index;
    int32_t *composition_info;
    int32_t *composition_max_info;
    double heart_rate;
} stic_result;

enum { STIC_SUCCESS = 0, STIC_INVALID_ARGUMENT = 1, STIC_RUNTIME_ERROR = 2 };

EXPORT stic_result PIA_Stic_SplitVolume(uint8_t **slices, uint32_t width, uint32_t height, uint32_t num_slices,
                                        double frame_rate, double *phase_time)
{
    stic_result r = { STIC_INVALID_ARGUMENT, 0, 0, NULL, NULL, NULL, 0 };
    r.composition_max_info = calloc(4, sizeof(int32_t));
    *phase_time = 0;
    if (slices == NULL || width == 0 || height == 0 || num_slices < 4 || frame_rate <= 0) {
        r.resorted_index = calloc(1, sizeof(int32_t));
        r.composition_info = calloc(1, sizeof(int32_t));
        return r;
    }
    double *mean = calloc(num_slices, sizeof(double)), all = 0;
    for (uint32_t n = 0; n < num_slices; n++) {
        double sum = 0;
        for (size_t i = 0; i < (size_t)width * height; i++)
            sum += slices[n][i];
        mean[n] = sum / ((double)width * height);
        all += mean[n];
    }
    all /= num_slices;
    uint32_t period = 0;
    double best = 0;
    for (uint32_t lag = 2; lag <= num_slices / 2; lag++) {
        double c = 0;
        for (uint32_t n = 0; n + lag < num_slices; n++)
            c += (mean[n] - all) * (mean[n + lag] - all);
        c /= num_slices - lag;
        if (c > best + 1e-9) {
            best = c;
            period = lag;
        }
    }
    free(mean);
    r.status = period > 0 ? STIC_SUCCESS : STIC_RUNTIME_ERROR;
    r.num_vols = period;
    r.num_slices = period > 0 ? num_slices / period : 0;
    size_t count = (size_t)r.num_vols * r.num_slices;
    r.resorted_index = calloc(count > 0 ? count : 1, sizeof(int32_t));
    r.composition_info = calloc(count > 0 ? count : 1, sizeof(int32_t));
    for (uint32_t v = 0; v < r.num_vols; v++)
        for (uint32_t k = 0; k < r.num_slices; k++)
            r.resorted_index[v * r.num_slices + k] = (int32_t)(k * period + v);
    if (period > 0) {
        r.heart_rate = 60.0 * frame_rate / period;
        *phase_time = period / frame_rate;
    }
    return r;
}

EXPORT void PIA_Stic_Composition(uint8_t *image, uint32_t rotate, bool flip, uint32_t width, uint32_t height,
                                 uint32_t left, uint32_t top, uint32_t right, uint32_t bottom,
                                 float ratio_w, float ratio_h)
{
    if (image == NULL || width == 0 || height == 0)
        return;
    size_t size = (size_t)width * height;
    uint8_t *source = malloc(size);
    memcpy(source, image, size);
    double angle = (rotate % 360) * M_PI / 180.0, c = cos(angle), s = sin(angle);
    double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
    double dx = ((double)left - (double)right) * ratio_w, dy = ((double)top - (double)bottom) * ratio_h;
    for (uint32_t y = 0; y < height; y++) {
        for (uint32_t x = 0; x < width; x++) {
            /* Back from the output sample: unshift, unmirror, unrotate. */
            double u = x - dx, v = y - dy;
            if (flip)
                u = width - 1 - u;
            double px = c * (u - cx) + s * (v - cy) + cx, py = -s * (u - cx) + c * (v - cy) + cy;
            long sx = lround(px), sy = lround(py);
            image[(size_t)y * width + x] = sx >= 0 && sx < (long)width && sy >= 0 && sy < (long)height
                ? source[(size_t)sy * width + sx] : 0;
        }
    }
    free(source);
}
