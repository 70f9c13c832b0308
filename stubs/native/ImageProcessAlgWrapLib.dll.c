/* Stand-in for the image-processing library under its Windows file name, which some units import
 * on every platform (contrast boost and log compression, echo boost, the Gn0 hole filter).
 * Handles are allocated structs; frames are 8-bit, gridSize.X samples on each of gridSize.Y
 * vectors, packed.
 * - CBI log compression: out = min + (max - min) * ln(1 + mu * in / 255) / ln(1 + mu), rounded
 *   and kept within min..max (mu at or below 0 maps linearly); CDF, cut-off and gain are not used.
 * - CBI boost and echo boost copy the frame (the boost arguments are not read).
 * The spatial filter and dynamic range functions are those of the shared-object stand-in. */
#include <math.h>
#include <stdint.h>
#include "common.h"

typedef struct {
    int x, y, z;
} ivector3d;

typedef struct {
    void *image_pp;
} cbi_boost;

typedef struct {
    void *image_pp;
    int level;
} echo_boost;

EXPORT void *PDA_CBIboost_Create(void *image_pp)
{
    cbi_boost *h = calloc(1, sizeof(cbi_boost));
    h->image_pp = image_pp;
    return h;
}

EXPORT void *PDA_CBIboost_Release(void *handle)
{
    free(handle);
    return NULL;
}

EXPORT void PDA_CBIboost_FilterFrame(void *handle, const uint8_t *angle, const uint8_t *frame, uint8_t *output,
                                     ivector3d grid, const void *args)
{
    if (frame != NULL && output != NULL)
        memcpy(output, frame, (size_t)grid.x * grid.y);
}

EXPORT void PDA_CBILog_FilterFrame(void *handle, const uint8_t *frame, uint8_t *output, ivector3d grid,
                                   float cdf, int max, int min, float mu, float cutoff, float gain)
{
    if (frame == NULL || output == NULL)
        return;
    size_t n = (size_t)grid.x * grid.y;
    for (size_t i = 0; i < n; i++) {
        double t = mu > 0 ? log(1 + mu * frame[i] / 255.0) / log(1 + mu) : frame[i] / 255.0;
        double v = floor(min + (max - min) * t + 0.5);
        output[i] = (uint8_t)(v < min ? min : v > max ? max : v);
    }
}

EXPORT void *PIA_EchoBoost_CreateFilter(int level, void *image_pp, const char *probe_type)
{
    echo_boost *h = calloc(1, sizeof(echo_boost));
    h->level = level;
    h->image_pp = image_pp;
    return h;
}

EXPORT int PIA_EchoBoost_doFilterFrame(void *handle, const uint8_t *input, uint8_t *output, int width, int height,
                                       double dr_lb, double dr_ub)
{
    if (handle == NULL || input == NULL || output == NULL)
        return 0;
    memcpy(output, input, (size_t)width * height);
    return 1;
}

EXPORT void PIA_EchoBoost_UpdateLevel(void *handle, int level)
{
    ((echo_boost *)handle)->level = level;
}

EXPORT void PIA_EchoBoost_Delete(void *handle)
{
    free(handle);
}
