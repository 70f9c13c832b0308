/* Stands in for the auto-VTI library AutoVtiMeasureLib (separate cardiac cycles in a Doppler peak
 * trace): it finds no cycle and reports a count of 0. */
#define EXPORT __attribute__((visibility("default")))

typedef struct { double x, y; } dpoint;

EXPORT void PIA_AutoVTIMeasure(const dpoint *points, int count, int *out_waves, int *wave_count)
{
    (void)points; (void)count; (void)out_waves;
    *wave_count = 0;
}
