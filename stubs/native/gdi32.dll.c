/* Stand-in for the bitmap calls the 3D display unit imports from gdi32.dll. CreateDIBSection
 * allocates the bitmap its BITMAPINFO header describes (rows padded to 4 bytes, zeroed) and hands
 * out its bits; a memory DC remembers the object selected into it; DeleteObject and DeleteDC free
 * what they name. Nothing is drawn on a screen. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    uint32_t biSize;
    int32_t biWidth;
    int32_t biHeight;
    uint16_t biPlanes;
    uint16_t biBitCount;
    uint32_t biCompression;
    uint32_t biSizeImage;
    int32_t biXPelsPerMeter;
    int32_t biYPelsPerMeter;
    uint32_t biClrUsed;
    uint32_t biClrImportant;
} bitmap_info_header;

#define KIND_BITMAP 0x42
#define KIND_DC 0x44

typedef struct {
    int kind;
    bitmap_info_header header;
    void *bits;
} dib_section;

typedef struct {
    int kind;
    void *selected;
} memory_dc;

EXPORT void *CreateDIBSection(void *hdc, const bitmap_info_header *info, uint32_t usage, void **bits,
                              void *section, uint32_t offset)
{
    (void)hdc; (void)usage; (void)section; (void)offset;
    if (bits)
        *bits = NULL;
    if (!info || info->biWidth <= 0 || info->biHeight == 0 || info->biBitCount == 0)
        return NULL;
    size_t stride = ((size_t)info->biWidth * info->biBitCount + 31) / 32 * 4;
    size_t rows = (size_t)(info->biHeight < 0 ? -info->biHeight : info->biHeight);
    dib_section *dib = calloc(1, sizeof(dib_section));
    dib->kind = KIND_BITMAP;
    dib->header = *info;
    dib->bits = calloc(rows, stride);
    if (bits)
        *bits = dib->bits;
    return dib;
}

EXPORT void *CreateCompatibleDC(void *hdc)
{
    (void)hdc;
    memory_dc *dc = calloc(1, sizeof(memory_dc));
    dc->kind = KIND_DC;
    return dc;
}

EXPORT void *SelectObject(void *hdc, void *object)
{
    memory_dc *dc = hdc;
    if (!dc || dc->kind != KIND_DC || !object)
        return NULL;
    void *previous = dc->selected;
    dc->selected = object;
    return previous;
}

EXPORT unsigned char DeleteDC(void *hdc)
{
    memory_dc *dc = hdc;
    if (!dc || dc->kind != KIND_DC)
        return 0;
    dc->kind = 0;
    free(dc);
    return 1;
}

EXPORT unsigned char DeleteObject(void *object)
{
    dib_section *dib = object;
    if (!dib || dib->kind != KIND_BITMAP)
        return 0;
    dib->kind = 0;
    free(dib->bits);
    free(dib);
    return 1;
}
