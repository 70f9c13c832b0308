/* Shared parts of the stand-ins for the auto-measure library AutoMeasureDll (its Windows file
 * AutoMeasureDll.dll and its Linux file libAlsaren_AutoMeasureDll_Native.so): the types of its
 * signatures, the follicle detection handle (made by the Linux file, imported into by the Windows
 * file) and the plain measures both files use. Images are gray, one byte a pixel, in rows of the
 * width given; "bright" is at least half of the brightest pixel looked at, "dark" below that;
 * lengths are in mm (pixelPerMeter pixels a metre). */
#ifndef STANDIN_AUTOMEASURE_H
#define STANDIN_AUTOMEASURE_H

#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int width, height; } int_size;
typedef struct { int x, y, width, height; } int_rect;
typedef struct { float x, y; } fpoint;

/* A shape: the caller's point buffer, its point count and its type. */
typedef struct { fpoint *points; int point_count; int type; } geometry;
enum { GEOMETRY_TRACE = 0, GEOMETRY_ELLIPSE = 1, GEOMETRY_LINE = 2 };

typedef struct {
    double depth, angle, roc;
    int x_start_screen, y_start_screen;
    double roi_width, roi_beam_position, roi_depth_start, roi_depth_end;
    uint8_t up_down, left_right;
} scan_info;

#define FOLLICLE_SHAPES 50
#define FOLLICLE_POINTS 256

typedef struct { int type, point_count; fpoint points[FOLLICLE_POINTS]; } follicle_shape;

/* The image and ROI it was made from, and the shapes it holds. */
typedef struct {
    uint8_t *image;
    int_size size;
    int_rect roi;
    int shape_count;
    int roi_shapes; /* 1 where shape 0 is the detection's ROI, which edits keep */
    follicle_shape shapes[FOLLICLE_SHAPES];
} follicle_handle;

static inline float to_mm(float pixels, float pixel_per_meter) { return pixels * 1000.0f / pixel_per_meter; }

static inline int brightest_row(const uint8_t *img, int width, int x, int from, int to)
{
    int best = from, best_gray = -1;
    for (int y = from; y < to; y++) {
        if (img[(long)y * width + x] > best_gray) {
            best_gray = img[(long)y * width + x];
            best = y;
        }
    }
    return best;
}

static inline int brightest(const uint8_t *img, int width, int_rect r)
{
    int best = 0;
    for (int y = r.y; y < r.y + r.height; y++)
        for (int x = r.x; x < r.x + r.width; x++)
            if (img[(long)y * width + x] > best)
                best = img[(long)y * width + x];
    return best;
}

static inline int roi_inside(int_size size, int_rect roi)
{
    return roi.x >= 0 && roi.y >= 0 && roi.width > 0 && roi.height > 1 && roi.x + roi.width <= size.width
        && roi.y + roi.height <= size.height;
}

/* One layer of two echoes: on each of the length columns from x0, the brightest row of the upper
 * half of the rows [y0, y0 + height) is the upper border, that of the lower half the lower border;
 * the thickness is their distance in mm. Gives the column of the largest thickness. */
static inline int trace_layer(const uint8_t *img, int width, int x0, int y0, int height, int length,
                              float pixel_per_meter, int16_t *upper, int16_t *lower, float *thickness)
{
    int middle = y0 + height / 2, widest = 0;
    for (int c = 0; c < length; c++) {
        int top = brightest_row(img, width, x0 + c, y0, middle);
        int bottom = brightest_row(img, width, x0 + c, middle, y0 + height);
        upper[c] = (int16_t)top;
        lower[c] = (int16_t)bottom;
        thickness[c] = to_mm((float)(bottom - top), pixel_per_meter);
        if (thickness[c] > thickness[widest])
            widest = c;
    }
    return widest;
}

/* A translucency (nuchal or intracranial): the layer of the ROI, its largest thickness with the
 * border points of its column, and a reliability of 1. */
static inline int measure_translucency(const uint8_t *img, int_size size, int_rect roi, float pixel_per_meter,
                                       int16_t *upper, int16_t *lower, float *thickness, int length,
                                       float *reliability, float *max_thickness, fpoint *point1, fpoint *point2)
{
    if (img == 0 || length < 1 || roi.x + length > size.width || !roi_inside(size, roi) || pixel_per_meter <= 0)
        return 0;
    int c = trace_layer(img, size.width, roi.x, roi.y, roi.height, length, pixel_per_meter, upper, lower, thickness);
    *max_thickness = thickness[c];
    point1->x = (float)(roi.x + c); point1->y = upper[c];
    point2->x = (float)(roi.x + c); point2->y = lower[c];
    *reliability = 1;
    return 1;
}

/* A wall (intima and media-adventitia) of one layer over the ROI, or the anterior and posterior
 * walls, one layer in each half of the ROI's rows; a reliability of 1 each. */
static inline int measure_wall(const uint8_t *img, int_size size, int_rect roi, float pixel_per_meter, int length,
                               int16_t *intima, int16_t *wall, float *thickness, float *reliability)
{
    if (img == 0 || length < 1 || roi.x + length > size.width || !roi_inside(size, roi) || pixel_per_meter <= 0)
        return 0;
    trace_layer(img, size.width, roi.x, roi.y, roi.height, length, pixel_per_meter, intima, wall, thickness);
    *reliability = 1;
    return 1;
}

static inline int measure_walls(const uint8_t *img, int_size size, int_rect roi, float pixel_per_meter, int length,
                                int16_t *intima_a, int16_t *wall_a, float *thickness_a, float *reliability_a,
                                int16_t *intima_p, int16_t *wall_p, float *thickness_p, float *reliability_p)
{
    if (img == 0 || length < 1 || roi.height < 4 || roi.x + length > size.width || !roi_inside(size, roi)
        || pixel_per_meter <= 0)
        return 0;
    int half = roi.height / 2;
    trace_layer(img, size.width, roi.x, roi.y, half, length, pixel_per_meter, intima_a, wall_a, thickness_a);
    trace_layer(img, size.width, roi.x, roi.y + half, roi.height - half, length, pixel_per_meter, intima_p, wall_p, thickness_p);
    *reliability_a = 1;
    *reliability_p = 1;
    return 1;
}

/* The box (left, top, right, bottom) of the bright or dark pixels of r; 0 if there is none. */
static inline int region_box(const uint8_t *img, int width, int_rect r, int want_bright, int box[4])
{
    int half = (brightest(img, width, r) + 1) / 2, found = 0;
    for (int y = r.y; y < r.y + r.height; y++) {
        for (int x = r.x; x < r.x + r.width; x++) {
            if ((img[(long)y * width + x] >= half && half > 0) != want_bright)
                continue;
            if (!found || x < box[0]) box[0] = x;
            if (!found || y < box[1]) box[1] = y;
            if (!found || x > box[2]) box[2] = x;
            if (!found || y > box[3]) box[3] = y;
            found = 1;
        }
    }
    return found;
}

static inline void put_shape(geometry *g, int type, const fpoint *points, int count)
{
    memcpy(g->points, points, sizeof(fpoint) * count);
    g->point_count = count;
    g->type = type;
}

/* The ellipse of a box: the ends of its horizontal axis, then of its vertical axis. */
static inline void box_ellipse(const int box[4], fpoint points[4])
{
    float cx = (box[0] + box[2]) / 2.0f, cy = (box[1] + box[3]) / 2.0f;
    points[0] = (fpoint){ (float)box[0], cy };
    points[1] = (fpoint){ (float)box[2], cy };
    points[2] = (fpoint){ cx, (float)box[1] };
    points[3] = (fpoint){ cx, (float)box[3] };
}

/* The circumference of an ellipse of the axes a and b (Ramanujan). */
static inline float ellipse_circumference(float a, float b)
{
    float p = a / 2, q = b / 2;
    return (float)(M_PI * (3 * (p + q) - sqrt((3 * p + q) * (p + 3 * q))));
}

/* A biometry measure on the bright region of the image. Gives the values, the shapes and a
 * reliability of 1; 0 if the image is black. */
enum { BIOMETRY_CIRCUMFERENCE, BIOMETRY_HEIGHT, BIOMETRY_WIDTH, BIOMETRY_LENGTH, BIOMETRY_BOX };

static inline int measure_biometry(int kind, const uint8_t *img, int_size size, float pixel_per_meter,
                                   geometry *geometries, int *geometry_count, float *values, int *value_count,
                                   float *reliability)
{
    int box[4] = { 0, 0, 0, 0 };
    int_rect all = { 0, 0, size.width, size.height };
    if (img == 0 || pixel_per_meter <= 0 || !region_box(img, size.width, all, 1, box))
        return 0;
    float width = (float)(box[2] - box[0]), height = (float)(box[3] - box[1]);
    fpoint p[4];
    box_ellipse(box, p);
    *geometry_count = 1;
    *value_count = 1;
    switch (kind) {
    case BIOMETRY_CIRCUMFERENCE:
        put_shape(&geometries[0], GEOMETRY_ELLIPSE, p, 4);
        values[0] = to_mm(ellipse_circumference(width, height), pixel_per_meter);
        break;
    case BIOMETRY_HEIGHT:
        put_shape(&geometries[0], GEOMETRY_LINE, p + 2, 2);
        values[0] = to_mm(height, pixel_per_meter);
        break;
    case BIOMETRY_WIDTH:
        put_shape(&geometries[0], GEOMETRY_LINE, p, 2);
        values[0] = to_mm(width, pixel_per_meter);
        break;
    case BIOMETRY_LENGTH: {
        /* From the top bright pixel of the left column of the box to that of its right column. */
        int half = (brightest(img, size.width, all) + 1) / 2;
        fpoint ends[2] = { { (float)box[0], 0 }, { (float)box[2], 0 } };
        for (int e = 0; e < 2; e++) {
            int y = box[1];
            while (img[(long)y * size.width + (int)ends[e].x] < half)
                y++;
            ends[e].y = (float)y;
        }
        put_shape(&geometries[0], GEOMETRY_LINE, ends, 2);
        values[0] = to_mm(hypotf(ends[1].x - ends[0].x, ends[1].y - ends[0].y), pixel_per_meter);
        break;
    }
    default:
        put_shape(&geometries[0], GEOMETRY_LINE, p, 2);
        put_shape(&geometries[1], GEOMETRY_LINE, p + 2, 2);
        values[0] = to_mm(width, pixel_per_meter);
        values[1] = to_mm(height, pixel_per_meter);
        *geometry_count = 2;
        *value_count = 2;
        break;
    }
    *reliability = 1;
    return 1;
}

/* The shapes of a follicle handle given back: capability shapes at most, and the values: the shape
 * count, the ROI (x, y, width, height), then the width and height of each shape in mm; the area is
 * that of the ellipses of the shapes' boxes, in mm². */
static inline void follicle_report(const follicle_handle *h, float pixel_per_meter, geometry *geometries, int capability,
                                   int *geometry_count, float *values, int *value_count, float *area)
{
    int count = h->shape_count < capability ? h->shape_count : capability;
    values[0] = (float)count;
    values[1] = (float)h->roi.x; values[2] = (float)h->roi.y;
    values[3] = (float)h->roi.width; values[4] = (float)h->roi.height;
    *area = 0;
    for (int i = 0; i < count; i++) {
        const follicle_shape *s = &h->shapes[i];
        put_shape(&geometries[i], s->type, s->points, s->point_count);
        float left = 0, top = 0, right = 0, bottom = 0;
        for (int j = 0; j < s->point_count; j++) {
            if (j == 0 || s->points[j].x < left) left = s->points[j].x;
            if (j == 0 || s->points[j].y < top) top = s->points[j].y;
            if (j == 0 || s->points[j].x > right) right = s->points[j].x;
            if (j == 0 || s->points[j].y > bottom) bottom = s->points[j].y;
        }
        values[5 + 2 * i] = to_mm(right - left, pixel_per_meter);
        values[6 + 2 * i] = to_mm(bottom - top, pixel_per_meter);
        *area += (float)(M_PI / 4) * values[5 + 2 * i] * values[6 + 2 * i];
    }
    *geometry_count = count;
    *value_count = 5 + 2 * count;
}

#endif
