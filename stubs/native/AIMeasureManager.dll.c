/* Stands in for the AI measurement manager: the licence check always refuses (licence not
 * found, code 1). */
#define EXPORT __attribute__((visibility("default")))
#define LICENSE_NOT_FOUND 1

EXPORT int PIA_checkLicenseValidity(const char *path, const char *ai_model_type)
{
    (void)path; (void)ai_model_type;
    return LICENSE_NOT_FOUND;
}
