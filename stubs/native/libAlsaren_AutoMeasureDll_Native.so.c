/* Stands in for the auto-measure library AutoMeasureDll under its Linux file name, as the
 * platform-picking wrappers of AutoMeasureDLLProxy load it. The measures are those of
 * automeasure.h (bright: at least half the brightest pixel; lengths in mm):
 * - NT: on each column of the ROI the brightest rows of its upper and lower half are the borders;
 *   the largest thickness with the border points of its column, reliability 1.
 * - IMT: the intima and the wall are found as the NT borders; bilateral: the anterior wall in the
 *   upper half of the ROI's rows, the posterior one in the lower half.
 * - Biometry, on the box of the bright region of the image: BPD its height (vertical line through
 *   the middle), OFD its width (horizontal line), AC the circumference of the box's ellipse, FL and
 *   HL the line from the top bright pixel of the box's left column to that of its right column,
 *   bladder its width and height (two lines); one value a line or ellipse, reliability 1.
 * - EF: from the first seed, the dark cavity up and down its column to the first bright pixel,
 *   each row of it left and right to the first bright pixel; the contour is the left edges from
 *   top to bottom then the right edges back, the apex its top point.
 * - Follicles: a handle keeps the image, the ROI and shapes. Detection: the ROI (a trace of its
 *   corners) and the ellipse of the box of the ROI's dark pixels; an edit adds the trace of the
 *   points (Add) or drops the shapes (the ROI kept) whose box holds the first point (Delete), others
 *   leave them.
 *   The shapes are given back with the values of follicle_report. */
#include "automeasure.h"

EXPORT int PIA_AutoMeasureNT(const uint8_t *img, int_size size, int_rect roi, float pixel_per_meter,
                             int16_t *upper, int16_t *lower, float *thickness, int length,
                             float *reliability, float *max_thickness, fpoint *point1, fpoint *point2)
{
    return measure_translucency(img, size, roi, pixel_per_meter, upper, lower, thickness, length, reliability,
                                max_thickness, point1, point2);
}

EXPORT int PIA_AutoMeasureIMT(const uint8_t *img, int_size size, int_rect roi, int search_height, float pixel_per_meter,
                              int16_t *intima, int16_t *wall, float *thickness, int length, float *reliability)
{
    (void)search_height;
    return measure_wall(img, size, roi, pixel_per_meter, length, intima, wall, thickness, reliability);
}

EXPORT int PIA_AutoMeasureIMTbilateral(const uint8_t *img, int_size size, int_rect roi, int search_height,
                                       float pixel_per_meter, int length,
                                       int16_t *intima_a, int16_t *wall_a, float *thickness_a, float *reliability_a,
                                       int16_t *intima_p, int16_t *wall_p, float *thickness_p, float *reliability_p)
{
    (void)search_height;
    return measure_walls(img, size, roi, pixel_per_meter, length, intima_a, wall_a, thickness_a, reliability_a,
                         intima_p, wall_p, thickness_p, reliability_p);
}

#define BIOMETRY(NAME, KIND) \
    EXPORT int NAME(const uint8_t *img, int_size size, float pixel_per_meter, scan_info scan, geometry *geometries, \
                    int *geometry_count, float *values, int *value_count, float *reliability) \
    { \
        (void)scan; \
        return measure_biometry(KIND, img, size, pixel_per_meter, geometries, geometry_count, values, value_count, \
                                reliability); \
    }

BIOMETRY(PIA_AutoMeasureBPD, BIOMETRY_HEIGHT)
BIOMETRY(PIA_AutoMeasureOFD, BIOMETRY_WIDTH)
BIOMETRY(PIA_AutoMeasureFL, BIOMETRY_LENGTH)
BIOMETRY(PIA_AutoMeasureAC, BIOMETRY_CIRCUMFERENCE)
BIOMETRY(PIA_AutoMeasureBladder, BIOMETRY_BOX)
BIOMETRY(PIA_AutoMeasureHL, BIOMETRY_LENGTH)

EXPORT int PIA_AutoMeasureEF(const uint8_t *img, int_size size, float pixel_per_meter, scan_info scan,
                             const fpoint *seeds, float *out_points, fpoint *apex, int *count)
{
    (void)pixel_per_meter; (void)scan;
    int_rect all = { 0, 0, size.width, size.height };
    if (img == 0 || seeds == 0)
        return 0;
    int x = (int)seeds[0].x, y = (int)seeds[0].y, half = (brightest(img, size.width, all) + 1) / 2;
#define BRIGHT(X, Y) (img[(long)(Y) * size.width + (X)] >= half)
    if (x < 0 || y < 0 || x >= size.width || y >= size.height || BRIGHT(x, y))
        return 0;
    int top = y, bottom = y;
    while (top > 0 && !BRIGHT(x, top - 1))
        top--;
    while (bottom < size.height - 1 && !BRIGHT(x, bottom + 1))
        bottom++;
    int rows = bottom - top + 1;
    if (2 * rows > *count)
        return 0;
    for (int r = 0; r < rows; r++) {
        int left = x, right = x;
        while (left > 0 && !BRIGHT(left - 1, top + r))
            left--;
        while (right < size.width - 1 && !BRIGHT(right + 1, top + r))
            right++;
        out_points[2 * r] = (float)left;
        out_points[2 * r + 1] = (float)(top + r);
        out_points[2 * (2 * rows - 1 - r)] = (float)right;
        out_points[2 * (2 * rows - 1 - r) + 1] = (float)(top + r);
    }
#undef BRIGHT
    apex->x = (float)x;
    apex->y = (float)top;
    *count = 2 * rows;
    return 1;
}

EXPORT int PIA_AutoMeasureCreateDetectionFol2D(follicle_handle **handle, const uint8_t *img, int_size size,
                                               scan_info scan, float pixel_per_meter, int_rect roi)
{
    (void)scan; (void)pixel_per_meter;
    *handle = 0;
    if (img == 0 || size.width < 1 || size.height < 1)
        return 0;
    follicle_handle *h = calloc(1, sizeof(follicle_handle));
    h->image = malloc((size_t)size.width * size.height);
    memcpy(h->image, img, (size_t)size.width * size.height);
    h->size = size;
    h->roi = roi;
    *handle = h;
    return 1;
}

EXPORT int PIA_AutoMeasureDeleteDetectionFol2D(follicle_handle *handle)
{
    if (handle == 0)
        return 0;
    free(handle->image);
    free(handle);
    return 1;
}

EXPORT int PIA_AutoMeasureDoDetectionFol2D(follicle_handle *h, int level, float pixel_per_meter, geometry *geometries,
                                           int capability, int *geometry_count, float *values, int *value_count,
                                           float *area)
{
    (void)level;
    if (h == 0 || !roi_inside(h->size, h->roi) || pixel_per_meter <= 0)
        return 0;
    int_rect r = h->roi;
    follicle_shape *roi = &h->shapes[0];
    roi->type = GEOMETRY_TRACE;
    roi->point_count = 4;
    roi->points[0] = (fpoint){ (float)r.x, (float)r.y };
    roi->points[1] = (fpoint){ (float)(r.x + r.width), (float)r.y };
    roi->points[2] = (fpoint){ (float)(r.x + r.width), (float)(r.y + r.height) };
    roi->points[3] = (fpoint){ (float)r.x, (float)(r.y + r.height) };
    h->shape_count = h->roi_shapes = 1;
    int box[4] = { 0, 0, 0, 0 };
    if (region_box(h->image, h->size.width, r, 0, box)) {
        box_ellipse(box, h->shapes[1].points);
        h->shapes[1].type = GEOMETRY_ELLIPSE;
        h->shapes[1].point_count = 4;
        h->shape_count = 2;
    }
    follicle_report(h, pixel_per_meter, geometries, capability, geometry_count, values, value_count, area);
    return 1;
}

EXPORT int PIA_AutoMeasureDoEditFol2D(follicle_handle *h, int edit_mode, float pixel_per_meter, const fpoint *points,
                                      int point_count, geometry *geometries, int capability, int *geometry_count,
                                      float *values, int *value_count, float *area)
{
    enum { ADD = 2, DELETE = 3 };
    if (h == 0 || pixel_per_meter <= 0)
        return 0;
    if (edit_mode == ADD && point_count > 0 && h->shape_count < FOLLICLE_SHAPES) {
        follicle_shape *s = &h->shapes[h->shape_count++];
        s->type = GEOMETRY_TRACE;
        s->point_count = point_count < FOLLICLE_POINTS ? point_count : FOLLICLE_POINTS;
        memcpy(s->points, points, sizeof(fpoint) * s->point_count);
    } else if (edit_mode == DELETE && point_count > 0) {
        int kept = 0;
        for (int i = 0; i < h->shape_count; i++) {
            const follicle_shape *s = &h->shapes[i];
            float left = s->points[0].x, top = s->points[0].y, right = left, bottom = top;
            for (int j = 1; j < s->point_count; j++) {
                left = fminf(left, s->points[j].x); right = fmaxf(right, s->points[j].x);
                top = fminf(top, s->points[j].y); bottom = fmaxf(bottom, s->points[j].y);
            }
            if (i < h->roi_shapes || points[0].x < left || points[0].x > right || points[0].y < top || points[0].y > bottom)
                h->shapes[kept++] = *s;
        }
        h->shape_count = kept;
    }
    follicle_report(h, pixel_per_meter, geometries, capability, geometry_count, values, value_count, area);
    return 1;
}
