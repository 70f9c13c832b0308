/* Stand-in for the native carotid auto gray TGC library AutoGrayTGC (automatic depth gain of
 * carotid images and vessel tracking). A handle is an allocated struct keeping the two motion
 * factors of the last pass. A TGC pass scales each row of the 8-bit image so that its mean becomes
 * the mean of the whole image (black rows stay black; at most 255). The vessel's angle and box
 * come from the detected contour: the box bounding its points (shifted by the detection's offset
 * into the image), at angle 0; without a detected contour nothing is found. */
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { double x, y; } dpoint;

typedef struct {
    int view_type;
    double time_of_detection, current_time;
    int is_detected, width, height, length;
    const dpoint *points;
    int x_offset, y_offset;
} ai_det_info;

typedef struct {
    void *resource;
    double motion_factor_sys, motion_factor_new;
} auto_tgc;

EXPORT void *PIA_CarotidAutoGrayTGC1(void *resource)
{
    auto_tgc *h = calloc(1, sizeof(auto_tgc));
    h->resource = resource;
    return h;
}

EXPORT void PIA_ReleaseCarotidAutoGrayTGC1(void *handle)
{
    free(handle);
}

EXPORT void PIA_CarotidAutoGrayTGC(void *handle, double motion_factor_sys, double motion_factor_new,
                                   unsigned char *image, int width, int height, const ai_det_info *info)
{
    auto_tgc *h = handle;
    h->motion_factor_sys = motion_factor_sys;
    h->motion_factor_new = motion_factor_new;
    double total = 0;
    for (int i = 0; i < width * height; i++)
        total += image[i];
    double mean = width * height > 0 ? total / (width * height) : 0;
    for (int r = 0; r < height; r++) {
        unsigned char *row = image + r * width;
        double sum = 0;
        for (int c = 0; c < width; c++)
            sum += row[c];
        if (sum == 0)
            continue;
        double gain = mean * width / sum;
        for (int c = 0; c < width; c++) {
            double v = row[c] * gain + 0.5;
            row[c] = v > 255 ? 255 : (unsigned char)v;
        }
    }
}

EXPORT int PIA_GetAngleOfVessel(void *handle, const unsigned char *image, int width, int height,
                                const ai_det_info *info, float *angle, dpoint *rect)
{
    *angle = 0;
    for (int i = 0; i < 4; i++)
        rect[i].x = rect[i].y = 0;
    if (!info->is_detected || info->length <= 0)
        return 0;
    double left = info->points[0].x, right = left, top = info->points[0].y, bottom = top;
    for (int i = 1; i < info->length; i++) {
        if (info->points[i].x < left) left = info->points[i].x;
        if (info->points[i].x > right) right = info->points[i].x;
        if (info->points[i].y < top) top = info->points[i].y;
        if (info->points[i].y > bottom) bottom = info->points[i].y;
    }
    left += info->x_offset; right += info->x_offset;
    top += info->y_offset; bottom += info->y_offset;
    rect[0] = (dpoint){ left, top };
    rect[1] = (dpoint){ right, top };
    rect[2] = (dpoint){ right, bottom };
    rect[3] = (dpoint){ left, bottom };
    return 1;
}
