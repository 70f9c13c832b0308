/* Stands in for the IVC auto-measure library AutoIvcMeasureDll (vessel walls in an M-mode image).
 * It reads the display's BGRA bitmap (4 bytes a pixel, rows of width pixels, gray in G) and, on
 * each column from start to end, takes the brightest pixel of the upper half of the rows as the
 * top wall and that of the lower half as the bottom wall; the vessel width is their distance in
 * rows. The time per pixel is not used. */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

static int brightest_row(const uint8_t *bgra, int width, int x, int from, int to)
{
    int best = from, best_gray = -1;
    for (int y = from; y < to; y++) {
        int gray = bgra[((long)y * width + x) * 4 + 1];
        if (gray > best_gray) {
            best_gray = gray;
            best = y;
        }
    }
    return best;
}

EXPORT int AutoMeasureMmode(const uint8_t *img, int width, int height, int start, int end, double time_interval,
                            int *edge_bottom, int *edge_top, int *vessel_width)
{
    (void)time_interval;
    if (img == 0 || width <= 0 || height < 2 || start < 0 || end > width || end < start)
        return 0;
    for (int x = start; x < end; x++) {
        int top = brightest_row(img, width, x, 0, height / 2);
        int bottom = brightest_row(img, width, x, height / 2, height);
        edge_top[x - start] = top;
        edge_bottom[x - start] = bottom;
        vessel_width[x - start] = bottom - top;
    }
    return 1;
}
