/* Stands in for the native URM (ultrasound localisation microscopy) image library. It keeps the
 * source images it is given (density, direction, velocity, angle as floats, a byte mask), computes
 * the shown image of a type (density raised to IntPowerDen, velocity, or angle) with its range over
 * the masked pixels, and draws it into the screen ROI through the colour table (256 entries, 1440
 * for the angle image), nearest neighbour, flipped as asked, only inside the trace polygon when
 * one is set. The velocity video moves the start points along the angle image by velocity x
 * VideoScaler per step, each point in the colour of its start velocity; no smoothing or vessel
 * enhancement is done. The measurement image is one
 * byte a screen pixel: 0 outside the vessels (mask), 1..255 from the image's min to its max. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { double IntPowerDen, IntPowerDir, SigmaGauss, VessScale; float VelMinScaler, VelMaxScaler;
    int iterations; float URMSigmaDen, URMSigmaStep; int URMDirIterGauss; float DownsampleIndex; } process_param;
typedef struct { float *den, *dir, *vel, *angle; uint8_t *mask; int width, height; double res, scale_x, scale_y;
    int img_process_ver, vespekel_type; } base_param;
typedef struct { uint32_t *screen; int screen_width, screen_height, roi_x, roi_y, roi_width, roi_height, zoom_on;
    double zoom_x, zoom_y, zoom_width, zoom_height; int left_right, up_down; } draw_param;
typedef struct { float type, scaler, downsample; } video_param;
typedef struct { int x, y; } urm_point;

typedef struct {
    process_param process;
    base_param base;
    draw_param draw;
    float *image;
    double max, min;
    uint8_t *trace;
    int trace_width, trace_height;
    urm_point *points;
    int *steps;
    int count;
    video_param video;
} urm;

EXPORT void *URM_Create(void)
{
    urm *u = calloc(1, sizeof *u);
    u->process.IntPowerDen = 1.0;
    return u;
}

EXPORT void URM_Release(urm *u)
{
    if (u == NULL)
        return;
    free(u->image);
    free(u->trace);
    free(u->points);
    free(u->steps);
    free(u);
}

EXPORT void URM_SetProcessParam(urm *u, const process_param *p) { if (u && p) u->process = *p; }
EXPORT void URM_SetBaseParam(urm *u, const base_param *p) { if (u && p) u->base = *p; }
EXPORT void URM_SetDrawParam(urm *u, const draw_param *p) { if (u && p) u->draw = *p; }

static int source_size(const urm *u) { return u->base.width * u->base.height; }

static float source_value(const urm *u, int i, int type)
{
    switch (type) {
    case 0: return u->base.den ? (float)pow(u->base.den[i], u->process.IntPowerDen > 0 ? u->process.IntPowerDen : 1.0) : 0;
    case 1: return u->base.vel ? u->base.vel[i] : 0;
    default: return u->base.angle ? u->base.angle[i] : 0;
    }
}

EXPORT int URM_CalImg(urm *u, double *max, double *min, int type)
{
    int n = source_size(u), any = 0;
    if (u == NULL || n <= 0)
        return -1;
    free(u->image);
    u->image = calloc(n, sizeof *u->image);
    u->max = u->min = 0;
    for (int i = 0; i < n; i++) {
        if (u->base.mask && !u->base.mask[i])
            continue;
        float v = u->image[i] = source_value(u, i, type);
        if (!any || v > u->max) u->max = v;
        if (!any || v < u->min) u->min = v;
        any = 1;
    }
    *max = u->max;
    *min = u->min;
    return 0;
}

/* The source pixel shown at screen pixel (px, py), or -1 outside the ROI. */
static int source_at(const urm *u, int px, int py)
{
    const draw_param *d = &u->draw;
    if (d->roi_width <= 0 || d->roi_height <= 0 || px < d->roi_x || py < d->roi_y || px >= d->roi_x + d->roi_width || py >= d->roi_y + d->roi_height)
        return -1;
    double fx = (px - d->roi_x + 0.5) / d->roi_width, fy = (py - d->roi_y + 0.5) / d->roi_height;
    if (d->left_right) fx = 1.0 - fx;
    if (d->up_down) fy = 1.0 - fy;
    if (d->zoom_on) {
        fx = d->zoom_x + fx * d->zoom_width;
        fy = d->zoom_y + fy * d->zoom_height;
    }
    int sx = (int)(fx * u->base.width), sy = (int)(fy * u->base.height);
    if (sx < 0 || sy < 0 || sx >= u->base.width || sy >= u->base.height)
        return -1;
    return sy * u->base.width + sx;
}

static int traced(const urm *u, int px, int py)
{
    if (u->trace == NULL || u->trace_width != u->draw.screen_width || u->trace_height != u->draw.screen_height)
        return 1;
    return u->trace[py * u->trace_width + px];
}

static int table_index(double v, double min, double max, int entries)
{
    int k = max > min ? (int)((v - min) / (max - min) * (entries - 1) + 0.5) : 0;
    return k < 0 ? 0 : k >= entries ? entries - 1 : k;
}

EXPORT int URM_DrawImg(urm *u, int type, const uint32_t *table, int process_type)
{
    (void)process_type;
    if (u == NULL || u->image == NULL || u->draw.screen == NULL || table == NULL)
        return -1;
    int entries = type == 2 ? 1440 : 256;
    for (int py = 0; py < u->draw.screen_height; py++)
        for (int px = 0; px < u->draw.screen_width; px++) {
            int i = source_at(u, px, py);
            if (i < 0 || (u->base.mask && !u->base.mask[i]) || !traced(u, px, py))
                continue;
            u->draw.screen[py * u->draw.screen_width + px] = table[table_index(u->image[i], u->min, u->max, entries)];
        }
    return 0;
}

EXPORT int URM_CalMeasureImg(urm *u, uint8_t *dst, int type, double *max, double *min)
{
    if (u == NULL || dst == NULL || URM_CalImg(u, max, min, type) != 0)
        return -1;
    for (int py = 0; py < u->draw.screen_height; py++)
        for (int px = 0; px < u->draw.screen_width; px++) {
            int i = source_at(u, px, py);
            int masked = i < 0 || (u->base.mask && !u->base.mask[i]);
            dst[py * u->draw.screen_width + px] = masked ? 0 : (uint8_t)(1 + table_index(u->image[i], *min, *max, 255));
        }
    return 0;
}

EXPORT int URM_CalTraceMask(urm *u, int width, int height, const double *xy, int count)
{
    if (u == NULL)
        return -1;
    free(u->trace);
    u->trace = NULL;
    if (count < 3 || width <= 0 || height <= 0)
        return 0;
    u->trace = calloc((size_t)width * height, 1);
    u->trace_width = width;
    u->trace_height = height;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            int inside = 0;
            for (int i = 0, j = count - 1; i < count; j = i++) {
                double ax = xy[2 * i], ay = xy[2 * i + 1], bx = xy[2 * j], by = xy[2 * j + 1];
                if ((ay > y + 0.5) != (by > y + 0.5) && x + 0.5 < (bx - ax) * (y + 0.5 - ay) / (by - ay) + ax)
                    inside = !inside;
            }
            u->trace[y * width + x] = (uint8_t)inside;
        }
    return 0;
}

EXPORT int URM_PreVideo(urm *u, const video_param *p, const urm_point *points, int count, const int *steps, double *vel_min, double *vel_max)
{
    if (u == NULL)
        return -1;
    free(u->points);
    free(u->steps);
    u->points = calloc(count > 0 ? count : 1, sizeof *u->points);
    u->steps = calloc(count > 0 ? count : 1, sizeof *u->steps);
    u->count = count;
    if (p) u->video = *p;
    *vel_min = *vel_max = 0;
    for (int k = 0; k < count; k++) {
        u->points[k] = points[k];
        u->steps[k] = steps[k];
        int x = points[k].x, y = points[k].y;
        if (u->base.vel == NULL || x < 0 || y < 0 || x >= u->base.width || y >= u->base.height)
            continue;
        double v = u->base.vel[y * u->base.width + x];
        if (k == 0 || v < *vel_min) *vel_min = v;
        if (k == 0 || v > *vel_max) *vel_max = v;
    }
    return 0;
}

/* Draws the start points moved by steps along the angle image into screen (screen size); each
 * point keeps the colour of the velocity at its start. */
static void draw_particles(const urm *u, uint32_t *screen, const urm_point *points, int count, int steps, const uint32_t *table, double vel_min, double vel_max)
{
    for (int j = 0; j < count; j++) {
        double x = points[j].x, y = points[j].y, v = 0;
        for (int s = 0; s < steps; s++) {
            int sx = (int)x, sy = (int)y;
            if (sx < 0 || sy < 0 || sx >= u->base.width || sy >= u->base.height)
                break;
            int i = sy * u->base.width + sx;
            double a = (u->base.angle ? u->base.angle[i] : 0) * M_PI / 180.0;
            double step = (u->base.vel ? u->base.vel[i] : 0) * u->video.scaler;
            x += step * cos(a);
            y += step * sin(a);
        }
        int x0 = points[j].x, y0 = points[j].y;
        if (u->base.vel && x0 >= 0 && y0 >= 0 && x0 < u->base.width && y0 < u->base.height)
            v = u->base.vel[y0 * u->base.width + x0];
        if (u->base.width <= 0 || u->base.height <= 0 || u->draw.roi_width <= 0 || u->draw.roi_height <= 0)
            continue;
        int px = u->draw.roi_x + (int)floor(x * u->draw.roi_width / u->base.width + 1e-9);
        int py = u->draw.roi_y + (int)floor(y * u->draw.roi_height / u->base.height + 1e-9);
        if (px < 0 || py < 0 || px >= u->draw.screen_width || py >= u->draw.screen_height)
            continue;
        screen[py * u->draw.screen_width + px] = table[table_index(v, vel_min, vel_max, 256)];
    }
}

EXPORT int URM_CalVideo(urm *u, uint8_t *dst, const video_param *p, const urm_point *points, int count, const int *steps, const uint32_t *table, int running)
{
    if (u == NULL || dst == NULL || table == NULL)
        return -1;
    double vel_min, vel_max;
    URM_PreVideo(u, p, points, count, steps, &vel_min, &vel_max);
    size_t frame = (size_t)u->draw.screen_width * u->draw.screen_height * 4;
    for (int k = 0; k < count; k++)
        draw_particles(u, (uint32_t *)(dst + k * frame), points, count, running ? steps[k] : 0, table, vel_min, vel_max);
    return 0;
}

EXPORT int URM_DrawVideo(urm *u, int index, const uint32_t *table, int process_type)
{
    (void)process_type;
    if (u == NULL || u->draw.screen == NULL || table == NULL || u->count <= 0)
        return -1;
    double vel_min, vel_max;
    int k = index % u->count;
    urm_point *points = malloc(u->count * sizeof *points);
    int *steps = malloc(u->count * sizeof *steps);
    memcpy(points, u->points, u->count * sizeof *points);
    memcpy(steps, u->steps, u->count * sizeof *steps);
    int count = u->count;
    URM_PreVideo(u, &u->video, points, count, steps, &vel_min, &vel_max);
    draw_particles(u, u->draw.screen, points, count, steps[k], table, vel_min, vel_max);
    free(points);
    free(steps);
    return 0;
}
