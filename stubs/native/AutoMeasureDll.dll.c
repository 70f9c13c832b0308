/* Stands in for the auto-measure library AutoMeasureDll; only its lung routines are called (the
 * other routines go through the Linux library, libAlsaren_AutoMeasureDll_Native.so). Frames are
 * gray images of one byte a pixel, rows of the image's width.
 * - Pleural line: one line over all columns: on each column the brightest row of the mean of the
 *   frames; its upper and lower borders are the last rows next to it, above and below, whose mean
 *   is at least half of that brightest mean.
 * - Pneumothorax: the output frame is the mean absolute change of each pixel from one frame to the
 *   next (at most 255); the thresholds are not used.
 * - B lines: none found (count 0).
 * - Pneumothorax mapping: each pixel of the boundary whose mask is set and whose pneumothorax value
 *   is at least the sensitivity gets the colour of that value from the colour map (4 bytes an
 *   entry), blended into the BGRA bitmap by the transparency in percent; the two levels are not
 *   graded (0). */
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

#define PLEURAL_POINTS 3000

typedef struct { int width, height; } int_size;
typedef struct { int x, y, width, height; } int_rect;

typedef struct {
    int col_index[PLEURAL_POINTS];
    int center_row_index[PLEURAL_POINTS];
    int upper_row_index[PLEURAL_POINTS];
    int lower_row_index[PLEURAL_POINTS];
    int line_count;
    int total_point_count;
    int each_line_length[20];
    int max_thickness_in_pixel;
    int max_thickness_position;
    int mean_thickness_in_pixel;
} pleural_line_info;

typedef struct {
    int center_index[100];
    int left_index[100];
    int right_index[100];
    int b_line_count;
    /* the statistics that follow are left as given */
} b_line_info;

EXPORT int PIA_AutoPleuralLine(const uint8_t **frames, int_size size, double depth, double cm_per_pixel,
                               int frame_count, pleural_line_info *info)
{
    (void)depth; (void)cm_per_pixel;
    if (frames == 0 || frame_count < 1 || size.width < 1 || size.height < 1)
        return 0;
    int width = size.width < PLEURAL_POINTS ? size.width : PLEURAL_POINTS;
    double *mean = malloc(sizeof(double) * size.height);
    int total_thickness = 0;
    info->max_thickness_in_pixel = -1;
    for (int x = 0; x < width; x++) {
        int best = 0;
        for (int y = 0; y < size.height; y++) {
            double sum = 0;
            for (int f = 0; f < frame_count; f++)
                sum += frames[f][(long)y * size.width + x];
            mean[y] = sum / frame_count;
            if (mean[y] > mean[best])
                best = y;
        }
        int upper = best, lower = best;
        while (upper > 0 && mean[upper - 1] * 2 >= mean[best])
            upper--;
        while (lower < size.height - 1 && mean[lower + 1] * 2 >= mean[best])
            lower++;
        info->col_index[x] = x;
        info->center_row_index[x] = best;
        info->upper_row_index[x] = upper;
        info->lower_row_index[x] = lower;
        total_thickness += lower - upper;
        if (lower - upper > info->max_thickness_in_pixel) {
            info->max_thickness_in_pixel = lower - upper;
            info->max_thickness_position = x;
        }
    }
    free(mean);
    info->line_count = 1;
    info->each_line_length[0] = width;
    info->total_point_count = width;
    info->mean_thickness_in_pixel = total_thickness / width;
    return 1;
}

EXPORT int PIA_AutoPneumothorax(const uint8_t **frames, uint8_t *output, int_size size, int frame_count,
                                const void *color_map, double threshold_lt, double threshold_gt)
{
    (void)color_map; (void)threshold_lt; (void)threshold_gt;
    if (frames == 0 || output == 0 || frame_count < 2)
        return 0;
    long pixels = (long)size.width * size.height;
    for (long p = 0; p < pixels; p++) {
        int sum = 0;
        for (int f = 1; f < frame_count; f++)
            sum += abs(frames[f][p] - frames[f - 1][p]);
        int change = sum / (frame_count - 1);
        output[p] = (uint8_t)(change > 255 ? 255 : change);
    }
    return 1;
}

EXPORT int PIA_AutoBLine(const uint8_t *frame, int_size size, double depth, pleural_line_info *pleural_line,
                         b_line_info *b_lines)
{
    (void)frame; (void)size; (void)depth; (void)pleural_line;
    b_lines->b_line_count = 0;
    return 1;
}

EXPORT int PIA_AutoPneumothoraxMapping(const uint8_t *data, int_rect boundary, uint8_t *bitmap, int_size bitmap_size,
                                       const uint8_t *mask, pleural_line_info *pleural_line, int sensitivity,
                                       const uint8_t *color_map, uint8_t up_down, uint8_t *level, int transparency)
{
    (void)pleural_line; (void)up_down;
    if (data == 0 || bitmap == 0 || color_map == 0)
        return 0;
    for (int y = 0; y < boundary.height && boundary.y + y < bitmap_size.height; y++) {
        for (int x = 0; x < boundary.width && boundary.x + x < bitmap_size.width; x++) {
            long pixel = (long)(boundary.y + y) * bitmap_size.width + boundary.x + x;
            uint8_t value = data[(long)y * boundary.width + x];
            if ((mask && mask[pixel] == 0) || value < sensitivity)
                continue;
            for (int c = 0; c < 3; c++)
                bitmap[pixel * 4 + c] = (uint8_t)((color_map[value * 4 + c] * transparency
                                                   + bitmap[pixel * 4 + c] * (100 - transparency)) / 100);
        }
    }
    level[0] = 0;
    level[1] = 0;
    return 1;
}
