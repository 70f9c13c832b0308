/* Stand-in for the native colour-flow algorithm library (flow engine, flow time filter,
 * correlation and motion correction). Handles are allocated structs.
 * - Flow engine (FlowAlgLib_*): Initialize keeps the CFMLibParams; ProcessFrame writes, for each
 *   sample of vectors startVector..endVector-1, the mean power |I|^2+|Q|^2 over the ensemble of
 *   complex float input samples (vector layout: EnsembleSize runs of SamplesPerVector samples),
 *   times the gain read through the registered parameter callback ("FlowAlgLib", "PowerGain",
 *   default 1), as a 16-bit value saturating at 65535. Parameters are stored and kept.
 * - Time filter: the output is (w * newest + (256 - w) * mean of the older frames) / 256 per
 *   16-bit sample, w the fixed new weight (256 gives a copy of the newest input).
 * - Corr2 is the 2-D correlation coefficient of two 16-bit frames; NccMoco copies the second
 *   frame to the output (no motion found).
 * - Flow smoothing works in place on packed 16-bit samples: filter type "None" leaves the frame,
 *   any other type replaces each sample by the mean of the same sample on the beams b-k..b+k
 *   (clipped at the edges), the kernel width 2k+1 read through the registered parameter callback
 *   ("Flow_Spatial_Smoothing", the filter type as tag, default 3). */
#include <math.h>
#include <stdint.h>
#include "common.h"

typedef struct {
    int samples_per_vector;
    int number_of_vectors;
    int ensemble_size;
    int input_vector_increment;
    int output_vector_increment;
    int display_mode;
} cfm_lib_params;

typedef struct {
    int enable;
    int low_rank;
    int high_rank;
} svd_wall_filter_params;

typedef struct {
    int filter_index;
    int power_edge_value;
} flow_pre_encoder_filter_params;

#define MAX_PARAMS 64

typedef struct {
    void *image_pp;
    int initialized;
    cfm_lib_params params;
    char log_comp_type[64];
    int names[MAX_PARAMS];
    double values[MAX_PARAMS];
    int count;
} flow_engine;

typedef struct {
    void *image_pp;
} flow_corr_filter;

EXPORT void FlowAlgLib_RegisterCallback(void *handle, callback_base *callback, int kind, int alg_type)
{
    callbacks_register(handle, callback, kind);
}

EXPORT void FlowAlgLib_UnRegisterCallback(void *handle, int alg_type)
{
    callbacks_unregister(handle);
}

EXPORT void *FlowAlgLib_Create(void *image_pp)
{
    flow_engine *engine = calloc(1, sizeof(flow_engine));
    engine->image_pp = image_pp;
    return engine;
}

EXPORT void FlowAlgLib_Release(void *handle)
{
    callbacks_unregister(handle);
    free(handle);
}

EXPORT int FlowAlgLib_Initialize(void *handle, cfm_lib_params *params, const char *log_comp_type)
{
    flow_engine *engine = handle;
    if (engine == NULL || params == NULL || params->samples_per_vector <= 0 || params->ensemble_size <= 0)
        return 0;
    engine->params = *params;
    strncpy(engine->log_comp_type, log_comp_type ? log_comp_type : "", sizeof(engine->log_comp_type) - 1);
    engine->initialized = 1;
    return 1;
}

EXPORT void FlowAlgLib_ProcessFrame(void *handle, const float *iq, uint8_t *flow, int start_vector, int end_vector,
                                    int is_ndrf, svd_wall_filter_params svd)
{
    flow_engine *engine = handle;
    if (engine == NULL || !engine->initialized || iq == NULL || flow == NULL)
        return;
    cfm_lib_params *p = &engine->params;
    int gain = callbacks_get_int(handle, "FlowAlgLib", "PowerGain", 1);
    for (int v = start_vector; v < end_vector; v++) {
        const float *in = (const float *)((const uint8_t *)iq + (size_t)v * p->input_vector_increment);
        uint16_t *out = (uint16_t *)(flow + (size_t)v * p->output_vector_increment);
        for (int s = 0; s < p->samples_per_vector; s++) {
            double power = 0;
            for (int e = 0; e < p->ensemble_size; e++) {
                const float *c = in + 2 * ((size_t)e * p->samples_per_vector + s);
                power += (double)c[0] * c[0] + (double)c[1] * c[1];
            }
            power = power / p->ensemble_size * gain;
            out[s] = (uint16_t)(power < 0 ? 0 : power > 65535 ? 65535 : power);
        }
    }
}

static int flow_engine_store(flow_engine *engine, int name, double value)
{
    for (int i = 0; i < engine->count; i++) {
        if (engine->names[i] == name) {
            engine->values[i] = value;
            return 1;
        }
    }
    if (engine->count >= MAX_PARAMS)
        return 0;
    engine->names[engine->count] = name;
    engine->values[engine->count++] = value;
    return 1;
}

EXPORT int FlowAlgLib_SetParameter(void *handle, int name, double value)
{
    return handle != NULL && flow_engine_store(handle, name, value);
}

/* A string parameter is kept as its number when it reads as one, else as 0. */
EXPORT int FlowAlgLib_SetStringParameter(void *handle, int name, const char *value)
{
    return handle != NULL && flow_engine_store(handle, name, value ? atof(value) : 0);
}

EXPORT void *FlowCorrFilterAlgorithm_Create(void *image_pp)
{
    flow_corr_filter *filter = calloc(1, sizeof(flow_corr_filter));
    filter->image_pp = image_pp;
    return filter;
}

EXPORT void FlowCorrFilterAlgorithm_Release(void *handle)
{
    callbacks_unregister(handle);
    free(handle);
}

EXPORT int FlowAlgLib_FlowTimeFilter(void *handle, int x, int y, int display_type_primary,
                                     flow_pre_encoder_filter_params pre, const void *ddp_table, int flow_mdfa,
                                     int display_mode, int edge_threshold, int edge_filter, double motion_factor,
                                     uint8_t **old_frames, const int *vector_increments, int no_frames,
                                     uint8_t *new_frame, unsigned fixed_new_weight)
{
    if (handle == NULL || old_frames == NULL || vector_increments == NULL || new_frame == NULL || no_frames < 1)
        return 0;
    unsigned w = fixed_new_weight > 256 ? 256 : fixed_new_weight;
    for (int v = 0; v < y; v++) {
        uint16_t *out = (uint16_t *)(new_frame + (size_t)v * vector_increments[no_frames]);
        const uint16_t *newest = (const uint16_t *)(old_frames[no_frames - 1] + (size_t)v * vector_increments[no_frames - 1]);
        for (int s = 0; s < x; s++) {
            double older = newest[s];
            if (no_frames > 1) {
                older = 0;
                for (int f = 0; f < no_frames - 1; f++)
                    older += ((const uint16_t *)(old_frames[f] + (size_t)v * vector_increments[f]))[s];
                older /= no_frames - 1;
            }
            out[s] = (uint16_t)((w * newest[s] + (256 - w) * older) / 256);
        }
    }
    return 1;
}

EXPORT double FlowAlgLib_Corr2(void *handle, const uint16_t *a, const uint16_t *b, int x, int y)
{
    size_t n = (size_t)x * y;
    if (n == 0)
        return 0;
    double mean_a = 0, mean_b = 0;
    for (size_t i = 0; i < n; i++) {
        mean_a += a[i];
        mean_b += b[i];
    }
    mean_a /= n;
    mean_b /= n;
    double ab = 0, aa = 0, bb = 0;
    for (size_t i = 0; i < n; i++) {
        ab += (a[i] - mean_a) * (b[i] - mean_b);
        aa += (a[i] - mean_a) * (a[i] - mean_a);
        bb += (b[i] - mean_b) * (b[i] - mean_b);
    }
    return aa > 0 && bb > 0 ? ab / sqrt(aa * bb) : 0;
}

EXPORT void FlowAlgLib_NccMoco(void *handle, const uint16_t *frame1, const uint16_t *frame2, uint16_t *out, int x, int y)
{
    memcpy(out, frame2, (size_t)x * y * sizeof(uint16_t));
}

typedef struct {
    void *image_pp;
} flow_smooth_filter;

EXPORT void *FlowSmoothFilter_Create(void *image_pp)
{
    flow_smooth_filter *filter = calloc(1, sizeof(flow_smooth_filter));
    filter->image_pp = image_pp;
    return filter;
}

EXPORT void FlowSmoothFilter_Release(void *handle)
{
    callbacks_unregister(handle);
    free(handle);
}

EXPORT int FlowSmoothFilter_FilterFrame(void *handle, uint16_t *flow, int samples, int beams, int display_mode,
                                        int disp_type, int level_changed, const char *filter_type)
{
    if (handle == NULL || flow == NULL || samples <= 0 || beams <= 0)
        return 0;
    if (filter_type == NULL || strcmp(filter_type, "None") == 0)
        return 1;
    int k = callbacks_get_int(handle, "Flow_Spatial_Smoothing", filter_type, 3) / 2;
    size_t n = (size_t)samples * beams;
    uint16_t *copy = malloc(n * sizeof(uint16_t));
    memcpy(copy, flow, n * sizeof(uint16_t));
    for (int b = 0; b < beams; b++) {
        int first = b - k < 0 ? 0 : b - k;
        int last = b + k >= beams ? beams - 1 : b + k;
        for (int s = 0; s < samples; s++) {
            unsigned sum = 0;
            for (int u = first; u <= last; u++)
                sum += copy[(size_t)u * samples + s];
            flow[(size_t)b * samples + s] = (uint16_t)(sum / (unsigned)(last - first + 1));
        }
    }
    free(copy);
    return 1;
}
