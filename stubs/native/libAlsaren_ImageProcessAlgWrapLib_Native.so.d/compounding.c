/* Stand-in for the compounding parts of the native image-processing library: the VFusion
 * compounding filter, the VFU tilt-to-centre resampler and the edge-enhancement filter.
 * Compounding writes the mean of the level's input frames (8-bit samples, input rows Width
 * samples long, output rows OutputWidth long; output samples past Width are 0) plus the offset
 * read through the registered parameter callback (section "VFusionFilter", tag "OutputOffset",
 * default 0), saturating at 0 and 255. With needle enhancement on, the frame steered towards the
 * needle (V1: the input whose frame tilt is nearest the needle angle; V2: the input of the V2
 * angle index) raises each sample where it is brighter than the mean by the needle gain times the
 * difference (rounded, before the offset); the needle answer is then the tilt of that frame (V1)
 * or the share of output samples it raised (V2, the coverage), else 0. The resampler reads each output sample from the input
 * through the address and factor tables it is given: bilinear from the point one beam and one
 * sample past the address (factors in 1/16); a negative address means no source and gives 0,
 * address 0 (the margin) takes the nearest sample of the position maps. Edge enhancement copies
 * its input. */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include "common.h"

/* Layout of the managed VFusionParameters (sequential, bools as one byte). */
typedef struct {
    int level, reference_frame_index, width, height, output_width;
    uint8_t cine, smart_focus, needle_on, needle_v2_on, convex_needle, convex_probe, linear_scan,
        tview, plane_wave, ignore_motion;
    double needle_angle, needle_adjust_gain, needle_gain, needle_v2_angle;
    int needle_v2_angle_index, needle_v2_angle_count;
} vfusion_parameters;

/* Layout of the managed VFusionFrameParam, one per input. */
typedef struct {
    double frame_tilt, frame_time, phase_offset, vfusion_angle, frame_offset;
    int valid_frame, changed_frame;
} vfusion_frame_param;

typedef struct {
    char type[64];
    int level, width, height, output_width;
    float needle_angle;
} vfusion;

EXPORT void *PIA_VFusionFilter_Create(const char *type)
{
    vfusion *filter = calloc(1, sizeof(vfusion));
    if (type)
        strncpy(filter->type, type, sizeof(filter->type) - 1);
    return filter;
}

EXPORT void PIA_VFusionFilter_Release(void *handle)
{
    callbacks_unregister(handle);
    free(handle);
}

EXPORT bool PIA_VFusionFilter_Init(void *handle, const vfusion_parameters *param, const void *frame_param,
                                   void *algo_arg, const double *positions, int position_count,
                                   int **valid_lengths, const float *frame_gain)
{
    vfusion *filter = handle;
    if (filter == NULL || param == NULL)
        return false;
    filter->level = param->level;
    filter->width = param->width;
    filter->height = param->height;
    filter->output_width = param->output_width;
    return true;
}

EXPORT bool PIA_VFusionFilter_combine(void *handle, uint8_t **inputs, int length, uint8_t *output,
                                      const vfusion_parameters *param, const void *frame_param)
{
    vfusion *filter = handle;
    if (filter == NULL || param == NULL || output == NULL)
        return false;
    int level = param->level < length ? param->level : length;
    int offset = callbacks_get_int(handle, "VFusionFilter", "OutputOffset", 0);
    const vfusion_frame_param *frames = frame_param;
    int needle = -1;
    if (param->needle_v2_on) {
        needle = param->needle_v2_angle_index;
    } else if (param->needle_on && frames) {
        for (int i = 0; i < level; i++)
            if (needle < 0 || fabs(frames[i].frame_tilt - param->needle_angle) < fabs(frames[needle].frame_tilt - param->needle_angle))
                needle = i;
    }
    if (needle >= level || (needle >= 0 && inputs[needle] == NULL))
        needle = -1;
    int raised = 0;
    for (int b = 0; b < param->height; b++) {
        for (int s = 0; s < param->output_width; s++) {
            int sum = 0, count = 0;
            for (int i = 0; i < level && s < param->width; i++) {
                if (inputs[i]) {
                    sum += inputs[i][b * param->width + s];
                    count++;
                }
            }
            int value = count ? (sum + count / 2) / count : 0;
            if (needle >= 0 && count && inputs[needle][b * param->width + s] > value) {
                value += (int)floor(param->needle_gain * (inputs[needle][b * param->width + s] - value) + 0.5);
                raised++;
            }
            value = count ? value + offset : 0;
            output[b * param->output_width + s] = (uint8_t)(value < 0 ? 0 : value > 255 ? 255 : value);
        }
    }
    filter->needle_angle = needle < 0 ? 0.0f
        : param->needle_v2_on ? (float)raised / ((float)param->height * param->output_width)
        : (float)frames[needle].frame_tilt;
    return true;
}

EXPORT float PIA_GetNeedleEnhanceAngle(void *handle)
{
    return handle ? ((vfusion *)handle)->needle_angle : 0.0f;
}

typedef struct {
    int calls;
} tilt_to_center;

EXPORT void *PIA_VFUTiltToCenter_Create(void)
{
    return calloc(1, sizeof(tilt_to_center));
}

EXPORT void PIA_VFUTiltToCenter_Release(void *handle)
{
    free(handle);
}

EXPORT void PIA_VFUTiltToCenter_CalcOutImage_optm(void *handle, const uint8_t *input, int vector_increment,
                                                  uint8_t *output, int beam_start, int beam_end,
                                                  int src_beam_num, int dst_sample_num, const int *address,
                                                  const int *factor, const float *beam_pos, const float *sample_pos)
{
    for (int b = beam_start; b <= beam_end; b++) {
        for (int s = 0; s < dst_sample_num; s++) {
            int i = s + b * dst_sample_num;
            if (address[i] < 0) {
                output[i] = 0;
            } else if (address[i] == 0) {
                /* On the margin: the nearest source sample of the position maps. */
                int beam = (int)(beam_pos[i] + 0.5f), sample = (int)(sample_pos[i] + 0.5f);
                output[i] = beam >= 0 && beam < src_beam_num && sample >= 0 && sample < vector_increment
                    ? input[beam * vector_increment + sample] : 0;
            } else {
                /* The address is the corner of the neighbourhood, one beam and one sample before
                 * the point; the factors are the point's fractions. */
                int beam = (address[i] >> 16) + 1, sample = (address[i] & 0xffff) + 1;
                int fb = factor[i] >> 16, fs = factor[i] & 0xffff;
                int beam1 = beam + 1 < src_beam_num ? beam + 1 : beam;
                int sample1 = sample + 1 < vector_increment ? sample + 1 : sample;
                const uint8_t *r0 = input + beam * vector_increment, *r1 = input + beam1 * vector_increment;
                int top = r0[sample] * (16 - fs) + r0[sample1] * fs;
                int bottom = r1[sample] * (16 - fs) + r1[sample1] * fs;
                output[i] = (uint8_t)((top * (16 - fb) + bottom * fb + 128) / 256);
            }
        }
    }
}

typedef struct {
    void *image_pp;
    int max_width, max_height, level;
} edge_enhance;

EXPORT void *PIA_VEdgeEnhance_Create(void *image_pp, int max_width, int max_height)
{
    edge_enhance *filter = calloc(1, sizeof(edge_enhance));
    filter->image_pp = image_pp;
    filter->max_width = max_width;
    filter->max_height = max_height;
    return filter;
}

EXPORT void PIA_VEdgeEnhance_Release(void *handle)
{
    free(handle);
}

EXPORT void PIA_VEdgeEnhance_UpdateFilterLevel(void *handle, int level)
{
    ((edge_enhance *)handle)->level = level;
}

EXPORT void PIA_VEdgeEnhance_FrameProcess(void *handle, const uint8_t *input, uint8_t *output, int beams,
                                          int input_increment, int output_increment)
{
    int length = input_increment < output_increment ? input_increment : output_increment;
    for (int b = 0; b < beams; b++)
        memmove(output + b * output_increment, input + b * input_increment, length);
}
