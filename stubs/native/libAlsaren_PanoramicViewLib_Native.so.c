/* Stands in for the native panoramic (extended field of view) library. A handle keeps the image
 * geometry it is given and counts the frames handed to it; no panorama is stitched, so each frame
 * is taken (status Success) without changing anything, and the ROI reported is the geometry's four
 * corners as given. */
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

typedef struct {
    geometry_description geometry;
    int has_geometry;
    int frames;
    int stopped;
} pview;

EXPORT void *PanoramicViewLib_Create(void) { return calloc(1, sizeof(pview)); }

EXPORT void PanoramicViewLib_Release(pview *p) { free(p); }

EXPORT int UpdateGeometryInfo(pview *p, geometry_description geometry)
{
    if (p == NULL)
        return 0;
    p->geometry = geometry;
    p->has_geometry = 1;
    return 1;
}

/* PViewStatus: 0 Success, 1 Failed. */
EXPORT int ProcessFrame(pview *p, void *frame, int roi_color)
{
    (void)roi_color;
    if (p == NULL || frame == NULL || !p->has_geometry || p->stopped)
        return 1;
    p->frames++;
    return 0;
}

EXPORT void Stop(pview *p) { if (p) p->stopped = 1; }

EXPORT void Clear(pview *p)
{
    if (p == NULL)
        return;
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
