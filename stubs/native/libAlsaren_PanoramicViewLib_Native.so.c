/* Stands in for the native panoramic (extended field of view) library. A handle keeps the image
 * geometry it is given (frame size BitmapWidth x BitmapHeight, the screen size as
 * MaxImageWidth x MaxImageHeight). No panorama is stitched: each frame handed in (4-byte pixels of
 * the frame size) is placed to the right of the ones before, so the panorama is the frames side by
 * side (status Success). GetImage gives that panorama and its screen image: the panorama scaled by
 * the zoom factor that fits it to the screen (the smaller of the two ratios), centred,
 * nearest-neighbour, black outside. No motion or length is computed (velocity and total length
 * 0). The ROI reported is the geometry's four corners as given. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    int probe_type;
    int scale_unit;
    double bitmap_width, bitmap_height, depth_start, depth_end;
    double top_left_x, top_left_y, top_right_x, top_right_y;
    double bottom_left_x, bottom_left_y, bottom_right_x, bottom_right_y;
    double roc_x, width, steer_angle, distance_per_pixel, max_image_width, max_image_height;
    void *vector_angles;
    int vector_angles_length;
} geometry_description;

typedef struct { double x, y, z; } dvector3d;

/* PanoramicImage of the managed side. */
typedef struct {
    uint32_t *bitmap;
    int width, height;
    uint32_t *screen_image;
    int screen_width, screen_height;
    dvector3d velocity;
    double zoom_factor, total_length;
} panoramic_image;

typedef struct {
    geometry_description geometry;
    int has_geometry;
    int frames;
    int stopped;
    panoramic_image image;
} pview;

EXPORT void *PanoramicViewLib_Create(void) { return calloc(1, sizeof(pview)); }

static void clear_image(pview *p)
{
    free(p->image.bitmap);
    free(p->image.screen_image);
    memset(&p->image, 0, sizeof p->image);
}

EXPORT void PanoramicViewLib_Release(pview *p)
{
    if (p == NULL)
        return;
    clear_image(p);
    free(p);
}

EXPORT int UpdateGeometryInfo(pview *p, geometry_description geometry)
{
    if (p == NULL)
        return 0;
    p->geometry = geometry;
    p->has_geometry = 1;
    return 1;
}

/* The screen image: the panorama fitted to the screen, centred. */
static void draw_screen(pview *p)
{
    panoramic_image *m = &p->image;
    int sw = (int)p->geometry.max_image_width, sh = (int)p->geometry.max_image_height;
    if (sw <= 0 || sh <= 0)
        return;
    if (m->screen_image == NULL || m->screen_width != sw || m->screen_height != sh) {
        free(m->screen_image);
        m->screen_image = calloc((size_t)sw * sh, 4);
        m->screen_width = sw;
        m->screen_height = sh;
    }
    double fit = fmin((double)sw / m->width, (double)sh / m->height);
    int zw = (int)lround(m->width * fit), zh = (int)lround(m->height * fit);
    if (zw < 1) zw = 1;
    if (zh < 1) zh = 1;
    int left = (sw - zw) / 2, top = (sh - zh) / 2;
    for (int y = 0; y < sh; y++)
        for (int x = 0; x < sw; x++) {
            int zx = x - left, zy = y - top;
            m->screen_image[y * sw + x] = (zx >= 0 && zx < zw && zy >= 0 && zy < zh)
                ? m->bitmap[(int)((long)zy * m->height / zh) * m->width + (int)((long)zx * m->width / zw)] : 0;
        }
    m->zoom_factor = fit;
}

/* PViewStatus: 0 Success, 1 Failed. */
EXPORT int ProcessFrame(pview *p, const uint32_t *frame, int roi_color)
{
    (void)roi_color;
    if (p == NULL || frame == NULL || !p->has_geometry || p->stopped)
        return 1;
    int fw = (int)p->geometry.bitmap_width, fh = (int)p->geometry.bitmap_height;
    if (fw <= 0 || fh <= 0 || (p->frames > 0 && fh != p->image.height))
        return 1;
    int w = p->image.width + fw;
    uint32_t *bitmap = malloc((size_t)w * fh * 4);
    for (int y = 0; y < fh; y++) {
        if (p->image.width > 0)
            memcpy(bitmap + (size_t)y * w, p->image.bitmap + (size_t)y * p->image.width, (size_t)p->image.width * 4);
        memcpy(bitmap + (size_t)y * w + p->image.width, frame + (size_t)y * fw, (size_t)fw * 4);
    }
    free(p->image.bitmap);
    p->image.bitmap = bitmap;
    p->image.width = w;
    p->image.height = fh;
    draw_screen(p);
    p->frames++;
    return 0;
}

EXPORT panoramic_image GetImage(pview *p)
{
    panoramic_image none;
    memset(&none, 0, sizeof none);
    return p != NULL ? p->image : none;
}

EXPORT void Stop(pview *p) { if (p) p->stopped = 1; }

EXPORT void Clear(pview *p)
{
    if (p == NULL)
        return;
    clear_image(p);
    p->frames = 0;
    p->stopped = 0;
}

EXPORT void GetRoi(pview *p, dvector3d *top_left, dvector3d *top_right, dvector3d *bottom_left, dvector3d *bottom_right)
{
    geometry_description g;
    memset(&g, 0, sizeof g);
    if (p != NULL)
        g = p->geometry;
    *top_left = (dvector3d){ g.top_left_x, g.top_left_y, 0 };
    *top_right = (dvector3d){ g.top_right_x, g.top_right_y, 0 };
    *bottom_left = (dvector3d){ g.bottom_left_x, g.bottom_left_y, 0 };
    *bottom_right = (dvector3d){ g.bottom_right_x, g.bottom_right_y, 0 };
}
