/* Stands in for the native automatic spectrum optimiser of the Doppler display: a handle keeps
 * its parameter store and the PRF adjustment count it is given; an optimisation pass finds
 * nothing to change (it reports false and leaves baseline, PRF and height as they are), and the
 * adjustment messages it is asked for are empty. */
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    void *image_pp;
    int prf_adj_count;
} spectrum_optimizer;

typedef struct {
    float offset;
    float new_prf;
    unsigned char is_flag;
} spectrum_msg;

EXPORT void *OKOptimize_AutoSpetrumOptimizorCreateHandle(void *image_pp)
{
    spectrum_optimizer *o = calloc(1, sizeof *o);
    o->image_pp = image_pp;
    return o;
}

EXPORT void OKOptimize_AutoSpetrumOptimizorInitParam(spectrum_optimizer *o)
{
    if (o != NULL)
        o->prf_adj_count = 0;
}

EXPORT unsigned char OKOptimize_AutoSpetrumOptimizorDoOptimizor(spectrum_optimizer *o, const unsigned int *in_datas,
    int fft_points, float *speeds, float *baseline, float *prf, int *rows, float *cut_off, int columns,
    unsigned char invert)
{
    (void)o; (void)in_datas; (void)fft_points; (void)speeds; (void)baseline; (void)prf; (void)rows;
    (void)cut_off; (void)columns; (void)invert;
    return 0;
}

EXPORT int OKOptimize_AutoSpetrumOptimizorGetPrfAdjCount(spectrum_optimizer *o)
{
    return o != NULL ? o->prf_adj_count : 0;
}

EXPORT void OKOptimize_AutoSpetrumOptimizorSetPrfAdjCount(spectrum_optimizer *o, int count)
{
    if (o != NULL)
        o->prf_adj_count = count;
}

EXPORT unsigned char OKOptimize_AutoSpetrumOptimizorGetParams(spectrum_optimizer *o, spectrum_msg *result, int index)
{
    (void)o; (void)index;
    if (result != NULL)
        memset(result, 0, sizeof *result);
    return 0;
}

EXPORT void OKOptimize_AutoSpetrumOptimizorReleaseHandle(spectrum_optimizer *o)
{
    free(o);
}
