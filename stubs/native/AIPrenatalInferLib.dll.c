/* Stands in for the prenatal AI inference library: managers are allocated handles; the licence
 * matches always refuse (licence not found, code 1), so no model is ever loaded. */
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))
#define LICENSE_NOT_FOUND 1

typedef struct {
    int licensed;
} infer_manager;

EXPORT void *PIA_CreateAIPrenatalInferManager(void)
{
    return calloc(1, sizeof(infer_manager));
}

EXPORT void PIA_ReleaseAIPrenatalInferManager(void *handle)
{
    free(handle);
}

EXPORT int PIA_MatchInferLicense(void *handle, const char *license_path)
{
    (void)handle; (void)license_path;
    return LICENSE_NOT_FOUND;
}

EXPORT int PIA_MatchMeasureLicense(void *handle, const char *license_path, const char *log_dir)
{
    (void)handle; (void)license_path; (void)log_dir;
    return LICENSE_NOT_FOUND;
}
