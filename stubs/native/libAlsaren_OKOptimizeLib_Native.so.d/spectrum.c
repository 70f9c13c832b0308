/* Stands in for the native automatic spectrum optimiser of the Doppler display: a handle keeps
 * its parameter store, the PRF adjustment count it is given and the adjustment of each step.
 * A pass sums the lines handed (bin 0 zero velocity; the baseline in [-1, 1] puts the
 * (1 + baseline) / 2 share of the bins from the last one down above it, the rest from bin 1 on
 * below it) and takes as flow the bins whose sum passes the mean bin's; with flow it moves the
 * baseline to the share of the flow above it (0 top .. 1 bottom), takes the smallest scale
 * handed that holds the flow's share of the current PRF (else the largest) as the new PRF,
 * flags a PRF change, and keeps these as the step's adjustment; with no flow it reports false. */
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    float offset;
    float new_prf;
    unsigned char is_flag;
    unsigned char is_invert;
} spectrum_msg;

typedef struct {
    void *image_pp;
    int prf_adj_count;
    spectrum_msg steps[4];
} spectrum_optimizer;

EXPORT void *OKOptimize_AutoSpetrumOptimizorCreateHandle(void *image_pp)
{
    spectrum_optimizer *o = calloc(1, sizeof *o);
    o->image_pp = image_pp;
    return o;
}

EXPORT void OKOptimize_AutoSpetrumOptimizorInitParam(spectrum_optimizer *o)
{
    if (o != NULL) {
        o->prf_adj_count = 0;
        memset(o->steps, 0, sizeof o->steps);
    }
}

/* scales: the count of speeds (the velocity scales as Doppler shifts); rows: the samples of a
 * line; columns: the lines. */
EXPORT unsigned char OKOptimize_AutoSpetrumOptimizorDoOptimizor(spectrum_optimizer *o, const unsigned int *in_datas,
    int scales, float *speeds, float *baseline, float *prf, int *rows, float *cut_off, int columns,
    unsigned char invert)
{
    (void)cut_off;
    int n = *rows;
    if (o == NULL || in_datas == NULL || n < 2 || columns < 1)
        return 0;
    double *sum = calloc(n, sizeof *sum), mean = 0;
    for (int c = 0; c < columns; c++)
        for (int k = 0; k < n; k++)
            sum[k] += in_datas[c * n + k];
    for (int k = 0; k < n; k++)
        mean += sum[k] / n;
    /* The bins above the baseline: the last `above` ones; below: bins 1 .. n - above - 1. */
    int above = (int)((1.0 + *baseline) / 2 * n + 0.5), up = 0, down = 0;
    for (int k = 1; k <= above && k < n; k++)
        if (sum[n - k] > mean) up = k;
    for (int k = 1; k < n - above; k++)
        if (sum[k] > mean) down = k;
    free(sum);
    if (up + down == 0)
        return 0;
    double need = *prf * (up + down) / n;
    float best = 0, largest = 0;
    for (int i = 0; i < scales; i++) {
        if (speeds[i] > largest) largest = speeds[i];
        if (speeds[i] >= need && (best == 0 || speeds[i] < best)) best = speeds[i];
    }
    spectrum_msg *m = &o->steps[o->prf_adj_count < 0 ? 0 : o->prf_adj_count > 3 ? 3 : o->prf_adj_count];
    m->offset = (float)up / (up + down);
    m->new_prf = best > 0 ? best : largest;
    m->is_flag = m->new_prf != *prf;
    m->is_invert = invert;
    *baseline = m->offset * 2 - 1;
    *prf = m->new_prf;
    return 1;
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
    if (result == NULL)
        return 0;
    if (o == NULL || index < 0 || index > 3) {
        memset(result, 0, sizeof *result);
        return 0;
    }
    *result = o->steps[index];
    return 1;
}

EXPORT void OKOptimize_AutoSpetrumOptimizorReleaseHandle(spectrum_optimizer *o)
{
    free(o);
}
