/* Stand-in for the native image-processing algorithm library (speckle reduction, spatial filter,
 * compounding). Handles are allocated structs; a filter pass copies each input vector to the
 * output and adds the offset it reads through the registered parameter callback
 * (section "VSpeckle1", tag "OutputOffset", default 0), saturating at 0 and 255. */
#include <stdbool.h>
#include <stdint.h>
#include "common.h"

typedef struct {
    int blocks;
    void *image_pp;
    bool cancel;
} vspeckle1;

EXPORT void *VSpeckle1Thread_CreateFilter(int blocks, void *image_pp)
{
    vspeckle1 *filter = calloc(1, sizeof(vspeckle1));
    filter->blocks = blocks;
    filter->image_pp = image_pp;
    return filter;
}

EXPORT void VSpeckle1Thread_Delete(void *handle)
{
    callbacks_unregister(handle);
    free(handle);
}

EXPORT void VSpeckle1Thread_Cancel(void *handle, bool cancel)
{
    ((vspeckle1 *)handle)->cancel = cancel;
}

EXPORT bool VSpeckle1Thread_doFilterFrame(void *handle, const uint8_t *input, uint8_t *output,
                                          int input_increment, int output_increment, int width,
                                          int height, int blocks, int overlap, bool level_changed,
                                          const char *block_str, int edge_enhance_level)
{
    vspeckle1 *filter = handle;
    if (filter == NULL || input == NULL || output == NULL || filter->cancel)
        return false;
    int offset = callbacks_get_int(handle, "VSpeckle1", "OutputOffset", 0);
    for (int v = 0; v < height; v++) {
        for (int s = 0; s < width; s++) {
            int value = input[v * input_increment + s] + offset;
            output[v * output_increment + s] = (uint8_t)(value < 0 ? 0 : value > 255 ? 255 : value);
        }
    }
    return true;
}

EXPORT void VSpeckle1Thread_RegisterCallback(void *handle, callback_base *callback, int kind, int alg_type)
{
    callbacks_register(handle, callback, kind);
}

EXPORT void VSpeckle1Thread_UnRegisterCallback(void *handle, int alg_type)
{
    callbacks_unregister(handle);
}

EXPORT void VFusionFilter_RegisterCallback(void *handle, callback_base *callback, int kind, int alg_type)
{
    callbacks_register(handle, callback, kind);
}

EXPORT void VFusionFilter_UnRegisterCallback(void *handle, int alg_type)
{
    callbacks_unregister(handle);
}

EXPORT void SpatialFilter_RegisterCallback(void *handle, callback_base *callback, int kind, int alg_type)
{
    callbacks_register(handle, callback, kind);
}

EXPORT void SpatialFilter_UnRegisterCallback(void *handle, int alg_type)
{
    callbacks_unregister(handle);
}
