/* Stands in for the one-dimensional tissue operations of the native image-processing library that
 * the time-motion displays run on each line: the closing and edge-enhancement passes copy the line
 * unchanged (no morphology or sharpening is computed), the gain pass scales each sample and clamps
 * at 255, and the transition table holds maxWeight from the low to the high threshold, 0 outside. */
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT void TissueOperWrapAPI_GetTransitionCoeffLut(int *weight_lut, int low, int mid, int high, int max_weight)
{
    (void)mid;
    for (int v = 0; v < 256; v++)
        weight_lut[v] = (v >= low && v <= high) ? max_weight : 0;
}

EXPORT void TissueOperWrapAPI_ImageClosingOperation(const unsigned char *in, unsigned char *out, int max_hole, int weight, int size)
{
    (void)max_hole; (void)weight;
    if (size > 0 && in != out)
        memmove(out, in, (size_t)size);
}

EXPORT void TissueOperWrapAPI_EdgeEnhanceOperation(unsigned char *vector, int size, const int *weight_lut)
{
    (void)vector; (void)size; (void)weight_lut;
}

EXPORT void TissueOperWrapAPI_OneDEdgeEnhanceOperation(const unsigned char *in, unsigned char *out, int weight, int size)
{
    (void)weight;
    if (size > 0 && in != out)
        memmove(out, in, (size_t)size);
}

EXPORT void TissueOperWrapAPI_OneDGainOperation(unsigned char *vector, int size, double k)
{
    for (int i = 0; i < size; i++)
    {
        double v = vector[i] * k + 0.5;
        vector[i] = v > 255.0 ? 255 : (unsigned char)v;
    }
}
