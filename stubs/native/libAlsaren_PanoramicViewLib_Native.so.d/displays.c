/* Stands in for the screen-image manipulation of the native panoramic (extended field of view)
 * library. Rotating, zooming and translating each draw the panorama (4-byte pixels) into its screen
 * image: rotated by the angle about its centre (kept as the rotated image), scaled by the zoom
 * factor times the scale that fits the rotated image to the screen (kept as the zoomed image) and
 * centred on the screen shifted by the translation, nearest-neighbour, black outside. The ROI zoom
 * scales the part of the screen image that the ratios give to the ROI screen size. Releasing frees
 * the images the library allocated. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    uint32_t *bitmap;
    int width, height;
    uint32_t *screen_image;
    int screen_width, screen_height;
    double velocity[3];
    double zoom_factor, total_length;
} panoramic_image;

typedef struct {
    panoramic_image *image;
    uint32_t *rotate_image;
    int rotate_width, rotate_height;
    uint32_t *zoom_image;
    int zoom_width, zoom_height;
    uint32_t *roi_screen_image;
    int roi_screen_width, roi_screen_height;
} manipulate_image;

typedef struct { double angle, translation_x, translation_y, screen_zoom_factor; } screen_affine_info;

typedef struct {
    int roi_screen_width, roi_screen_height;
    double start_x_ratio, start_y_ratio, width_ratio, height_ratio;
} roi_screen_zoom_info;

static int affine(manipulate_image *m, screen_affine_info info)
{
    panoramic_image *p = m ? m->image : NULL;
    if (p == NULL || p->bitmap == NULL || p->screen_image == NULL || p->width <= 0 || p->height <= 0)
        return 0;
    double c = cos(info.angle), s = sin(info.angle);
    int rw = (int)ceil(fabs(p->width * c) + fabs(p->height * s) - 1e-9);
    int rh = (int)ceil(fabs(p->width * s) + fabs(p->height * c) - 1e-9);
    free(m->rotate_image);
    m->rotate_image = calloc((size_t)rw * rh, 4);
    m->rotate_width = rw;
    m->rotate_height = rh;
    for (int y = 0; y < rh; y++)
        for (int x = 0; x < rw; x++) {
            double dx = x + 0.5 - rw / 2.0, dy = y + 0.5 - rh / 2.0;
            int sx = (int)floor(c * dx + s * dy + p->width / 2.0);
            int sy = (int)floor(-s * dx + c * dy + p->height / 2.0);
            if (sx >= 0 && sx < p->width && sy >= 0 && sy < p->height)
                m->rotate_image[y * rw + x] = p->bitmap[sy * p->width + sx];
        }
    double fit = fmin((double)p->screen_width / rw, (double)p->screen_height / rh) * info.screen_zoom_factor;
    int zw = (int)lround(rw * fit), zh = (int)lround(rh * fit);
    if (zw < 1) zw = 1;
    if (zh < 1) zh = 1;
    free(m->zoom_image);
    m->zoom_image = malloc((size_t)zw * zh * 4);
    m->zoom_width = zw;
    m->zoom_height = zh;
    for (int y = 0; y < zh; y++)
        for (int x = 0; x < zw; x++)
            m->zoom_image[y * zw + x] = m->rotate_image[(int)((long)y * rh / zh) * rw + (int)((long)x * rw / zw)];
    int left = (p->screen_width - zw) / 2 + (int)lround(info.translation_x);
    int top = (p->screen_height - zh) / 2 + (int)lround(info.translation_y);
    for (int y = 0; y < p->screen_height; y++)
        for (int x = 0; x < p->screen_width; x++) {
            int zx = x - left, zy = y - top;
            p->screen_image[y * p->screen_width + x] =
                (zx >= 0 && zx < zw && zy >= 0 && zy < zh) ? m->zoom_image[zy * zw + zx] : 0;
        }
    return 1;
}

EXPORT int RotateScreenImage(manipulate_image *m, screen_affine_info info) { return affine(m, info); }

EXPORT int TranslateScreenImage(manipulate_image *m, screen_affine_info info) { return affine(m, info); }

EXPORT int ZoomScreenImage(manipulate_image *m, screen_affine_info info) { return affine(m, info); }

EXPORT int ZoomRoiScreenImage(manipulate_image *m, roi_screen_zoom_info info)
{
    panoramic_image *p = m ? m->image : NULL;
    if (p == NULL || p->screen_image == NULL || info.roi_screen_width <= 0 || info.roi_screen_height <= 0)
        return 0;
    free(m->roi_screen_image);
    m->roi_screen_image = calloc((size_t)info.roi_screen_width * info.roi_screen_height, 4);
    m->roi_screen_width = info.roi_screen_width;
    m->roi_screen_height = info.roi_screen_height;
    for (int y = 0; y < info.roi_screen_height; y++)
        for (int x = 0; x < info.roi_screen_width; x++) {
            int sx = (int)floor((info.start_x_ratio + info.width_ratio * (x + 0.5) / info.roi_screen_width) * p->screen_width);
            int sy = (int)floor((info.start_y_ratio + info.height_ratio * (y + 0.5) / info.roi_screen_height) * p->screen_height);
            if (sx >= 0 && sx < p->screen_width && sy >= 0 && sy < p->screen_height)
                m->roi_screen_image[y * info.roi_screen_width + x] = p->screen_image[sy * p->screen_width + sx];
        }
    return 1;
}

EXPORT void PanoramicImageBufferRelease(manipulate_image *m)
{
    if (m == NULL)
        return;
    free(m->rotate_image);
    free(m->zoom_image);
    free(m->roi_screen_image);
    m->rotate_image = m->zoom_image = m->roi_screen_image = NULL;
    m->rotate_width = m->rotate_height = m->zoom_width = m->zoom_height = 0;
    m->roi_screen_width = m->roi_screen_height = 0;
}
