/* Stands in for the AI measurement library AIMeasureEnhanceDll (uterus and endometrium): module
 * managers are allocated structs; a measure finds nothing: no geometry (count 0, and the first
 * geometry holds no points), and the endometrium measure returns 1 (not measured). */
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { void *points; int point_count; int type; } geometry;

typedef struct { int kind; int measures; } module_manager;

static void *create(int kind)
{
    module_manager *m = calloc(1, sizeof(module_manager));
    m->kind = kind;
    return m;
}

static void nothing_found(void *handle, geometry *geometries, int *geometry_count)
{
    if (handle)
        ((module_manager *)handle)->measures++;
    if (geometries)
        geometries[0].point_count = 0;
    *geometry_count = 0;
}

EXPORT void *PIA_createUterineModuleManager(void) { return create(1); }

EXPORT void *PIA_createEndoModuleManager(void) { return create(2); }

EXPORT int PIA_doUterineMeasure(void *handle, const void *image, int width, int height, int view_type,
                                int vertical_flip, int horizontal_flip,
                                geometry *geometries, int *geometry_count)
{
    (void)image; (void)width; (void)height; (void)view_type; (void)vertical_flip; (void)horizontal_flip;
    nothing_found(handle, geometries, geometry_count);
    return 1;
}

EXPORT int PIA_doENDOMeasure(void *handle, const void *image, int width, int height,
                             int vertical_flip, int horizontal_flip,
                             geometry *geometries, int *geometry_count)
{
    (void)image; (void)width; (void)height; (void)vertical_flip; (void)horizontal_flip;
    nothing_found(handle, geometries, geometry_count);
    return 1;
}
