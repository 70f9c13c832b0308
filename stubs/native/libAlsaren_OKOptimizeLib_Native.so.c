/* Stands in for the native automatic gray-scale optimiser: a handle keeps the algorithm type and
 * the level it is given, and reads its level through the parameter callback managed code
 * registers (section: the algorithm type, tag "Level"); a pass copies the input map to the
 * output map unchanged (no optimisation is computed). */
#include "common.h"

typedef struct {
    void *image_pp;
    char alg_type[64];
    int level;
} optimizer;

EXPORT void *OKOptimize_AutoGrayScaleOptimizorCreateHandle(void *image_pp)
{
    optimizer *o = calloc(1, sizeof *o);
    o->image_pp = image_pp;
    return o;
}

EXPORT void OKOptimize_AutoGrayScaleOptimizorInitial(optimizer *o, const char *alg_type)
{
    if (o == NULL)
        return;
    strncpy(o->alg_type, alg_type ? alg_type : "", sizeof o->alg_type - 1);
}

EXPORT void OKOptimize_AutoGrayScaleOptimizorReadImagePP(optimizer *o)
{
    if (o == NULL)
        return;
    o->level = callbacks_get_int(o, o->alg_type, "Level", o->level);
}

/* The parameter callbacks of the optimisers' handles (gray scale and spectrum). */
EXPORT void OKOptimize_RegisterCallback(void *handle, callback_base *callback, int kind, int alg_type)
{
    (void)alg_type;
    callbacks_register(handle, callback, kind);
}

EXPORT void OKOptimize_UnRegisterCallback(void *handle, int alg_type)
{
    (void)alg_type;
    callbacks_unregister(handle);
}

EXPORT int OKOptimize_AutoGrayScaleOptimizorUpdateLevel(optimizer *o, int level)
{
    if (o == NULL)
        return 0;
    o->level = level;
    return 1;
}

static void copy_map(const unsigned char *in, int in_length, unsigned char *out, int out_length)
{
    if (in == NULL || out == NULL)
        return;
    memcpy(out, in, (size_t)(in_length < out_length ? in_length : out_length));
}

EXPORT void OKOptimize_AutoGrayScaleOptimizorApplyPrevMinMax(optimizer *o, const unsigned char *in, int in_length,
                                                             unsigned char *out, int out_length, int right, int left)
{
    (void)o; (void)right; (void)left;
    copy_map(in, in_length, out, out_length);
}

EXPORT void OKOptimize_AutoGrayScaleOptimizorProcess(optimizer *o, void *frame, const unsigned char *in, int in_length,
                                                     unsigned char *out, int out_length, void *par)
{
    (void)o; (void)frame; (void)par;
    copy_map(in, in_length, out, out_length);
}

EXPORT void OKOptimize_AutoGrayScaleOptimizorRelease(optimizer *o)
{
    free(o);
}
