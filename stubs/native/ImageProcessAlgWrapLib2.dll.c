/* Stand-in for the second image-processing library (contrast imaging speckle and contrast
 * stages). Handles are allocated structs; frames are 8-bit, gridSize.X samples on each of
 * gridSize.Y vectors, packed. The speckle and contrast passes copy the frame; the S-curve pass
 * maps each sample in place through the 256-entry table it is given. */
#include <stdint.h>
#include "common.h"

typedef struct {
    int x, y, z;
} ivector3d;

typedef struct {
    void *image_pp;
} cbi_algorithm2;

EXPORT void *PDA_CBIAlgorithm2_Create(void *image_pp)
{
    cbi_algorithm2 *h = calloc(1, sizeof(cbi_algorithm2));
    h->image_pp = image_pp;
    return h;
}

EXPORT void *PDA_CBIAlgorithm2_Release(void *handle)
{
    free(handle);
    return NULL;
}

EXPORT void PDA_CBISpeckle_FilterFrame(void *handle, const uint8_t *frame, uint8_t *output, ivector3d grid,
                                       int speckle_para, double gauss)
{
    if (frame != NULL && output != NULL)
        memcpy(output, frame, (size_t)grid.x * grid.y);
}

EXPORT void PDA_CBIContrast_FilterFrame(void *handle, const uint8_t *frame, uint8_t *output, ivector3d grid,
                                        double para1, double para2, double scale)
{
    if (frame != NULL && output != NULL)
        memcpy(output, frame, (size_t)grid.x * grid.y);
}

EXPORT void PDA_CBISMF_FilterFrame(void *handle, uint8_t *frame, ivector3d grid, const uint8_t *table)
{
    if (frame == NULL || table == NULL)
        return;
    size_t n = (size_t)grid.x * grid.y;
    for (size_t i = 0; i < n; i++)
        frame[i] = table[frame[i]];
}
