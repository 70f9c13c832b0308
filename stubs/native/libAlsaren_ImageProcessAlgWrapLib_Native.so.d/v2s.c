/* Stand-in for the NCD speckle-reduction filter of the native image-processing library (V2S
 * stage): handles are allocated structs keeping the geometry and zoom set on them; a filter pass
 * copies the input image (width samples by height vectors) to the output. */
#include <stdbool.h>
#include <stdint.h>
#include "common.h"

typedef struct {
    int blocks;
    void *image_pp;
    bool is_parallel, read_zoom, write_zoom;
    float origo_z, scan_width, depth_start, depth_end;
} vspeckle_ncd;

EXPORT void *PIA_VSpeckleNcd_CreateFilter(int blocks, void *image_pp)
{
    vspeckle_ncd *filter = calloc(1, sizeof(vspeckle_ncd));
    filter->blocks = blocks;
    filter->image_pp = image_pp;
    return filter;
}

EXPORT void PIA_VSpeckleNcd_Delete(void *handle)
{
    free(handle);
}

EXPORT bool PIA_VspeckleNcd_doFilterFrame(void *handle, const uint8_t *input, uint8_t *output, int width, int height,
                                          int blocks, int overlap, bool level_changed, const char *block_str,
                                          int edge_enhance_level)
{
    if (handle == NULL || input == NULL || output == NULL)
        return false;
    memmove(output, input, (size_t)width * height);
    return true;
}

EXPORT int PIA_VSpeckleNcd_SetGeometry(void *handle, bool is_parallel, float origo_z, float scan_width,
                                       float depth_start, float depth_end)
{
    vspeckle_ncd *filter = handle;
    filter->is_parallel = is_parallel;
    filter->origo_z = origo_z;
    filter->scan_width = scan_width;
    filter->depth_start = depth_start;
    filter->depth_end = depth_end;
    return 0;
}

EXPORT int PIA_VSpeckleNcd_SetZoom(void *handle, bool read_zoom, bool write_zoom)
{
    vspeckle_ncd *filter = handle;
    filter->read_zoom = read_zoom;
    filter->write_zoom = write_zoom;
    return 0;
}
