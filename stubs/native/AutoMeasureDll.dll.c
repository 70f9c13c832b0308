/* Stands in for the auto-measure library AutoMeasureDll under its Windows file name, which some
 * routines are bound to directly (the others go through the Linux library,
 * libAlsaren_AutoMeasureDll_Native.so). Frames are gray images of one byte a pixel, rows of the
 * image's width; the measures shared with the Linux file are those of automeasure.h.
 * - Pleural line: one line over all columns: on each column the brightest row of the mean of the
 *   frames; its upper and lower borders are the last rows next to it, above and below, whose mean
 *   is at least half of that brightest mean.
 * - Pneumothorax: the output frame is the mean absolute change of each pixel from one frame to the
 *   next (at most 255); the thresholds are not used.
 * - B lines: none found (count 0).
 * - Pneumothorax mapping: each pixel of the boundary whose mask is set and whose pneumothorax value
 *   is at least the sensitivity gets the colour of that value from the colour map (4 bytes an
 *   entry), blended into the BGRA bitmap by the transparency in percent; the two levels are not
 *   graded (0).
 * - IMT (real time) and IT: as IMT and NT of the Linux file; HC: the circumference of the ellipse
 *   of the box of the bright region.
 * - Levator hiatus: the outline through the points handed, closed back to the first (a trace); the
 *   image is not read.
 * - Follicle import: the shapes handed replace those of the detection handle, and are given back
 *   with their values (follicle_report).
 * - Vessel diameter (VIT): from the sample volume point up and down its column to the first bright
 *   pixel (at least half the brightest of the image): the two wall points. */
#include "automeasure.h"

#define PLEURAL_POINTS 3000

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

EXPORT int PIA_AutoMeasureIMTRealTime(const uint8_t *img, int_size size, int_rect roi, int search_height,
                                      float pixel_per_meter, int16_t *intima, int16_t *wall, float *thickness,
                                      int length, float *reliability)
{
    (void)search_height;
    return measure_wall(img, size, roi, pixel_per_meter, length, intima, wall, thickness, reliability);
}

EXPORT int PIA_AutoMeasureIMTBilateralRealTime(const uint8_t *img, int_size size, int_rect roi, int search_height,
                                               float pixel_per_meter, int length,
                                               int16_t *intima_a, int16_t *wall_a, float *thickness_a,
                                               float *reliability_a, int16_t *intima_p, int16_t *wall_p,
                                               float *thickness_p, float *reliability_p)
{
    (void)search_height;
    return measure_walls(img, size, roi, pixel_per_meter, length, intima_a, wall_a, thickness_a, reliability_a,
                         intima_p, wall_p, thickness_p, reliability_p);
}

EXPORT int PIA_AutoMeasureIT(const uint8_t *img, int_size size, int_rect roi, float pixel_per_meter,
                             int16_t *upper, int16_t *lower, float *thickness, int length,
                             float *reliability, float *max_thickness, fpoint *point1, fpoint *point2)
{
    return measure_translucency(img, size, roi, pixel_per_meter, upper, lower, thickness, length, reliability,
                                max_thickness, point1, point2);
}

EXPORT int PIA_AutoMeasureHC(const uint8_t *img, int_size size, float pixel_per_meter, scan_info scan,
                             geometry *geometries, int *geometry_count, float *values, int *value_count,
                             float *reliability)
{
    (void)scan;
    return measure_biometry(BIOMETRY_CIRCUMFERENCE, img, size, pixel_per_meter, geometries, geometry_count, values,
                            value_count, reliability);
}

EXPORT int PIA_AutoMeasureLevatorHiatus(const uint8_t *img, int_size size, int_rect roi, int channels,
                                        float pixel_per_meter, const fpoint *points, int point_count,
                                        geometry *geometries, int *geometry_count)
{
    (void)img; (void)size; (void)roi; (void)channels; (void)pixel_per_meter;
    *geometry_count = 0;
    if (points == 0 || point_count < 3)
        return 0;
    put_shape(&geometries[0], GEOMETRY_TRACE, points, point_count);
    geometries[0].points[point_count] = points[0];
    geometries[0].point_count = point_count + 1;
    *geometry_count = 1;
    return 1;
}

EXPORT int PIA_AutoMeasureImportFollicles(follicle_handle *h, float pixel_per_meter, int capability,
                                          geometry *geometries, int *geometry_count, float *values, int *value_count)
{
    float area;
    if (h == 0 || pixel_per_meter <= 0)
        return 0;
    h->shape_count = h->roi_shapes = 0;
    for (int i = 0; i < *geometry_count && i < FOLLICLE_SHAPES; i++) {
        follicle_shape *s = &h->shapes[h->shape_count++];
        s->type = geometries[i].type;
        s->point_count = geometries[i].point_count < FOLLICLE_POINTS ? geometries[i].point_count : FOLLICLE_POINTS;
        memcpy(s->points, geometries[i].points, sizeof(fpoint) * s->point_count);
    }
    follicle_report(h, pixel_per_meter, geometries, capability, geometry_count, values, value_count, &area);
    return 1;
}

EXPORT int PIA_AutoMeasureVIT(const uint8_t *img, int_size size, fpoint common, int direction, fpoint sample_volume,
                              fpoint *up, fpoint *down, float pixel_per_meter)
{
    (void)common; (void)direction; (void)pixel_per_meter;
    int_rect all = { 0, 0, size.width, size.height };
    int x = (int)sample_volume.x, y = (int)sample_volume.y;
    if (img == 0 || x < 0 || y < 0 || x >= size.width || y >= size.height)
        return 0;
    int half = (brightest(img, size.width, all) + 1) / 2, top = y, bottom = y;
    while (top >= 0 && img[(long)top * size.width + x] < half)
        top--;
    while (bottom < size.height && img[(long)bottom * size.width + x] < half)
        bottom++;
    if (top < 0 || bottom >= size.height || half == 0)
        return 0;
    *up = (fpoint){ (float)x, (float)top };
    *down = (fpoint){ (float)x, (float)bottom };
    return 1;
}
