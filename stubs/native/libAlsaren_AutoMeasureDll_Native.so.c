/* Stands in for the auto-measure library AutoMeasureDll under its Linux file name, as the
 * platform-picking wrappers of AutoMeasureDLLProxy load it; only the nuchal translucency routine is
 * called. On each column of the ROI of the gray image (one byte a pixel, rows of the image's
 * width) it takes the brightest pixel of the upper half of the ROI's rows as the upper border and
 * that of the lower half as the lower border (rows of the image); the thickness is their distance
 * in mm (pixelPerMeter pixels a metre). It gives the largest thickness with the border points of
 * its column, and a reliability of 1. */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int width, height; } int_size;
typedef struct { int x, y, width, height; } int_rect;
typedef struct { float x, y; } fpoint;

static int brightest_row(const uint8_t *img, int width, int x, int from, int to)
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

EXPORT int PIA_AutoMeasureNT(const uint8_t *img, int_size size, int_rect roi, float pixel_per_meter,
                             int16_t *upper, int16_t *lower, float *thickness, int length,
                             float *reliability, float *max_thickness, fpoint *point1, fpoint *point2)
{
    if (img == 0 || roi.height < 2 || roi.x < 0 || roi.y < 0 || roi.x + length > size.width
        || roi.y + roi.height > size.height || pixel_per_meter <= 0)
        return 0;
    int middle = roi.y + roi.height / 2;
    *max_thickness = -1;
    for (int c = 0; c < length; c++) {
        int x = roi.x + c;
        int top = brightest_row(img, size.width, x, roi.y, middle);
        int bottom = brightest_row(img, size.width, x, middle, roi.y + roi.height);
        upper[c] = (int16_t)top;
        lower[c] = (int16_t)bottom;
        thickness[c] = (bottom - top) * 1000.0f / pixel_per_meter;
        if (thickness[c] > *max_thickness) {
            *max_thickness = thickness[c];
            point1->x = (float)x; point1->y = (float)top;
            point2->x = (float)x; point2->y = (float)bottom;
        }
    }
    *reliability = 1;
    return 1;
}
