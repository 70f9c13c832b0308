/* Stand-in for the native strain (elastography) library ElastoAlgLib. A handle is an allocated
 * struct keeping the parameters of the last Initialize. A frame pass writes, for each beam from
 * startBeam up to endBeam and each of SamplesPerLine samples, the absolute difference of the two
 * input frames' bytes at that place of the line (capped at 127, the highest strain value), and
 * gives their mean as the strength index. */
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    double scan_max_width, scan_min_depth, scan_max_depth, ei_depth_changed, dmd_flt_rate;
    double velocity_in_tissue, ei_overlap_ratio, max_strain_value_of_depth, center_frequency;
    int samples_per_line, input_line_buffer_length, lines_per_frame, ei_num_of_window_steps;
    uint8_t is_linear_geom, do_line_interpolation;
    int spatial_smooth_level;
} elasto_params;

typedef struct {
    void *image_pp;
    elasto_params params;
} elasto;

EXPORT void *ElastoAlgLib_Create(void *image_pp, const char *coercive_alg_type)
{
    elasto *e = calloc(1, sizeof(elasto));
    e->image_pp = image_pp;
    return e;
}

EXPORT void ElastoAlgLib_Release(void *handle)
{
    free(handle);
}

EXPORT int ElastoAlgLib_Initialize(void *handle, const elasto_params *params)
{
    ((elasto *)handle)->params = *params;
    return 1;
}

EXPORT int ElastoAlgLib_ProcessFrame(void *handle, const uint8_t *prev, const uint8_t *post,
                                     int start_beam, int end_beam, uint8_t *strain, float *strength)
{
    const elasto_params *p = &((elasto *)handle)->params;
    int samples = p->samples_per_line, increment = p->input_line_buffer_length;
    long sum = 0, count = 0;
    *strength = 0;
    if (prev == NULL || post == NULL || strain == NULL || samples <= 0)
        return 0;
    for (int b = start_beam; b < end_beam; b++) {
        for (int s = 0; s < samples && s < increment; s++) {
            int d = post[b * increment + s] - prev[b * increment + s];
            d = d < 0 ? -d : d;
            strain[b * samples + s] = (uint8_t)(d > 127 ? 127 : d);
            sum += strain[b * samples + s];
            count++;
        }
    }
    *strength = count ? (float)sum / count : 0;
    return 1;
}
