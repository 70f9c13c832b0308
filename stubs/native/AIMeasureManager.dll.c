/* Stands in for the AI measurement manager. Every AI measure is licensed and the licence check
 * always refuses (licence not found, code 1): setting a licence path fails, and the measures (OB,
 * DDH, follicle, VAS, levator hiatus and its edit) answer with that code and measure nothing. The
 * module manager is an allocated struct. */
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))
#define LICENSE_NOT_FOUND 1

typedef struct { int measures_refused; } module_manager;

EXPORT void *PIA_createModuleManager(void)
{
    return calloc(1, sizeof(module_manager));
}

EXPORT int PIA_checkLicenseValidity(const char *path, const char *ai_model_type)
{
    (void)path; (void)ai_model_type;
    return LICENSE_NOT_FOUND;
}

EXPORT int PIA_setLicensePath(const char *path, const char *ai_model_type)
{
    (void)path; (void)ai_model_type;
    return 0;
}

static int refuse(void *handle)
{
    if (handle)
        ((module_manager *)handle)->measures_refused++;
    return LICENSE_NOT_FOUND;
}

#define MEASURE(NAME) \
    EXPORT int NAME(void *handle, const void *image, int width, int height, int vertical_flip, int horizontal_flip, \
                    void *result) \
    { \
        (void)image; (void)width; (void)height; (void)vertical_flip; (void)horizontal_flip; (void)result; \
        return refuse(handle); \
    }

#define CHANNEL_MEASURE(NAME) \
    EXPORT int NAME(void *handle, const void *image, int width, int height, int channels, int vertical_flip, \
                    int horizontal_flip, void *result) \
    { \
        (void)image; (void)width; (void)height; (void)channels; (void)vertical_flip; (void)horizontal_flip; \
        (void)result; \
        return refuse(handle); \
    }

MEASURE(PIA_doOBMeasure)
MEASURE(PIA_doDDHMeasure)
MEASURE(PIA_doFOLLICLEMeasure)
MEASURE(PIA_doVASMeasure)
CHANNEL_MEASURE(PIA_doLEVAMeasure)
CHANNEL_MEASURE(PIA_ModifyLEVAMeasure)
