/* Stand-in for the spatial filter and dynamic range parts of the native image-processing
 * library. Frames come as FrameContex (address, samples per vector, vectors, planes, bytes
 * between vectors, bytes per sample, time); samples of 1 byte or 2 bytes are handled.
 * - Spatial filter: each output sample is the mean of the same sample on the vectors v-k..v+k
 *   (clipped at the edges), k the level from UpdateLevel, capped by the value read through the
 *   registered parameter callback ("SpatialFilter", "MaxLevel", default 8); level 0 copies.
 * - Black hole filling: a sample below the threshold whose four neighbours all reach it becomes
 *   their mean (isRect and isBlock are accepted and not used). Gn0 holes: a zero sample between
 *   two non-zero lateral neighbours becomes their mean. Both copy every other sample.
 * - Dynamic range: a pass copies the frame; auto and history calls keep nothing. */
#include <stdint.h>
#include "common.h"

typedef struct {
    uint8_t *data;
    int samples;
    int vectors;
    int planes;
    int vector_increment;
    int sample_size;
    double time;
} frame_contex;

typedef struct {
    void *image_pp;
    int level;
    char type[64];
} spatial_filter;

static int fc_get(const frame_contex *f, int v, int s)
{
    const uint8_t *p = f->data + (size_t)v * f->vector_increment;
    return f->sample_size == 2 ? ((const uint16_t *)p)[s] : p[s];
}

static void fc_set(const frame_contex *f, int v, int s, int value)
{
    uint8_t *p = f->data + (size_t)v * f->vector_increment;
    if (f->sample_size == 2)
        ((uint16_t *)p)[s] = (uint16_t)value;
    else
        p[s] = (uint8_t)value;
}

static int fc_valid(const frame_contex *in, const frame_contex *out)
{
    return in->data != NULL && out->data != NULL && in->samples == out->samples &&
           in->vectors * (in->planes > 0 ? in->planes : 1) == out->vectors * (out->planes > 0 ? out->planes : 1) &&
           in->sample_size == out->sample_size;
}

static int fc_lines(const frame_contex *f)
{
    return f->vectors * (f->planes > 0 ? f->planes : 1);
}

EXPORT void *PIA_SpatialFilter_Create(const char *filter_type, void *image_pp, const char *section_suffix)
{
    spatial_filter *filter = calloc(1, sizeof(spatial_filter));
    filter->image_pp = image_pp;
    strncpy(filter->type, filter_type ? filter_type : "", sizeof(filter->type) - 1);
    return filter;
}

EXPORT void PIA_SpatialFilter_Release(void *handle)
{
    callbacks_unregister(handle);
    free(handle);
}

EXPORT void PIA_SpatialFilter_UpdateLevel(void *handle, int level)
{
    ((spatial_filter *)handle)->level = level < 0 ? 0 : level;
}

EXPORT int PIA_SpatialFilter_FilterFrame(void *handle, frame_contex in, frame_contex out)
{
    spatial_filter *filter = handle;
    if (filter == NULL || !fc_valid(&in, &out))
        return 0;
    int max_level = callbacks_get_int(handle, "SpatialFilter", "MaxLevel", 8);
    int k = filter->level < max_level ? filter->level : max_level;
    int lines = fc_lines(&in);
    for (int v = 0; v < lines; v++) {
        int first = v - k < 0 ? 0 : v - k;
        int last = v + k >= lines ? lines - 1 : v + k;
        for (int s = 0; s < in.samples; s++) {
            int sum = 0;
            for (int u = first; u <= last; u++)
                sum += fc_get(&in, u, s);
            fc_set(&out, v, s, sum / (last - first + 1));
        }
    }
    return 1;
}

EXPORT int PIA_SpatialFilter_BlackHoleFilling(frame_contex in, frame_contex out, int is_rect, int is_block,
                                              double threshold)
{
    if (!fc_valid(&in, &out))
        return 0;
    int lines = fc_lines(&in);
    for (int v = 0; v < lines; v++) {
        for (int s = 0; s < in.samples; s++) {
            int value = fc_get(&in, v, s);
            if (value < threshold && v > 0 && v < lines - 1 && s > 0 && s < in.samples - 1) {
                int n[4] = {fc_get(&in, v - 1, s), fc_get(&in, v + 1, s), fc_get(&in, v, s - 1), fc_get(&in, v, s + 1)};
                if (n[0] >= threshold && n[1] >= threshold && n[2] >= threshold && n[3] >= threshold)
                    value = (n[0] + n[1] + n[2] + n[3]) / 4;
            }
            fc_set(&out, v, s, value);
        }
    }
    return 1;
}

EXPORT int PIA_SpatialFilter_Gn0HolesFilter(frame_contex in, frame_contex out)
{
    if (!fc_valid(&in, &out))
        return 0;
    int lines = fc_lines(&in);
    for (int v = 0; v < lines; v++) {
        for (int s = 0; s < in.samples; s++) {
            int value = fc_get(&in, v, s);
            if (value == 0 && v > 0 && v < lines - 1) {
                int a = fc_get(&in, v - 1, s), b = fc_get(&in, v + 1, s);
                if (a != 0 && b != 0)
                    value = (a + b) / 2;
            }
            fc_set(&out, v, s, value);
        }
    }
    return 1;
}

typedef struct {
    void *image_pp;
    int auto_on;
} dynamic_range;

EXPORT void *PIA_DynamicRange_Create(void *image_pp)
{
    dynamic_range *range = calloc(1, sizeof(dynamic_range));
    range->image_pp = image_pp;
    return range;
}

EXPORT void PIA_DynamicRange_Release(void *handle)
{
    free(handle);
}

EXPORT int PIA_DynamicRange_Initialize(void *handle, void *data, frame_contex in)
{
    return handle != NULL;
}

EXPORT int PIA_DynamicRange_FilterFrame(void *handle, frame_contex in, frame_contex out)
{
    if (handle == NULL || !fc_valid(&in, &out))
        return 0;
    for (int v = 0; v < fc_lines(&in); v++)
        memcpy(out.data + (size_t)v * out.vector_increment, in.data + (size_t)v * in.vector_increment,
               (size_t)in.samples * in.sample_size);
    return 1;
}

EXPORT int PIA_DynamicRange_StartAuto(void *handle, int state, int force_start)
{
    ((dynamic_range *)handle)->auto_on = state;
    return 1;
}

EXPORT void PIA_DynamicRange_Clear(void *handle)
{
}

EXPORT void PIA_DynamicRange_ClearOverRide(void *handle)
{
}

EXPORT void PIA_DynamicRange_ReadAutoOptDataFromResource(void *image_pp, void *data)
{
}
