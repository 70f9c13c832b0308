/* Stand-in for the TTA speckle filter (VSpeckle2) of the native image-processing library, as the
 * V2S filters use it. The manager and each filter instance are allocated structs; an instance
 * keeps the preset and the parallel or sector geometry set on it. A filter pass writes each 8-bit
 * sample (width samples by height vectors, packed) as the rounded mean of the samples within
 * `preset` of it along both the vector and the beams (a (2 preset + 1) square, cut at the image's
 * edges); preset 0 copies. Every function returns 0, the library's success. */
#include <stdbool.h>
#include <stdint.h>
#include "common.h"

typedef struct {
    int instances;
} vspeckle2_manager;

typedef struct {
    unsigned preset;
    bool parallel;
    double width_mm, height_mm;
    double angle, pivot_mm, beam_length_mm;
} vspeckle2;

EXPORT int PIA_VSpeckle2_CreateFilterInstanceManager(void **manager)
{
    *manager = calloc(1, sizeof(vspeckle2_manager));
    return 0;
}

EXPORT int PIA_VSpeckle2_CreateFilterInstance(void *manager, void **handle)
{
    if (manager == NULL)
        return 1;
    ((vspeckle2_manager *)manager)->instances++;
    *handle = calloc(1, sizeof(vspeckle2));
    return 0;
}

EXPORT int PIA_VSpeckle2_ReleaseFilterInstance(void *manager, void *handle)
{
    if (manager != NULL && handle != NULL)
        ((vspeckle2_manager *)manager)->instances--;
    free(handle);
    return 0;
}

EXPORT int PIA_VSpeckle2_setPreset(void *handle, unsigned preset)
{
    ((vspeckle2 *)handle)->preset = preset;
    return 0;
}

EXPORT int PIA_VSpeckle2_setParallelGeometry(void *handle, double width_mm, double height_mm)
{
    vspeckle2 *f = handle;
    f->parallel = true;
    f->width_mm = width_mm;
    f->height_mm = height_mm;
    return 0;
}

EXPORT int PIA_VSpeckle2_setSectorGeometry(void *handle, double angle, double pivot_mm, double beam_length_mm)
{
    vspeckle2 *f = handle;
    f->parallel = false;
    f->angle = angle;
    f->pivot_mm = pivot_mm;
    f->beam_length_mm = beam_length_mm;
    return 0;
}

EXPORT int PIA_VSpeckle2_filter(void *handle, uint8_t *output, const uint8_t *input, unsigned width, unsigned height)
{
    if (handle == NULL || output == NULL || input == NULL)
        return 1;
    int r = (int)((vspeckle2 *)handle)->preset, w = (int)width, h = (int)height;
    size_t size = (size_t)width * height;
    uint8_t *source = malloc(size);
    memcpy(source, input, size);
    for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
            unsigned sum = 0, count = 0;
            for (int v = y - r; v <= y + r; v++)
                for (int u = x - r; u <= x + r; u++)
                    if (u >= 0 && u < w && v >= 0 && v < h) {
                        sum += source[(size_t)v * w + u];
                        count++;
                    }
            output[(size_t)y * w + x] = (uint8_t)((sum + count / 2) / count);
        }
    }
    free(source);
    return 0;
}
