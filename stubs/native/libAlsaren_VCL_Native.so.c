/* Stands in for the native VCL library's logger: LogAddCallback keeps one managed callback per
 * level (NULL detaches it) and reports each attachment through the callback just attached, as
 * the native logger reports its own state changes. */
#define EXPORT __attribute__((visibility("default")))
#include <stdio.h>

typedef void (*log_callback)(int level, const char *message);

#define LOG_LEVEL_COUNT 3

static log_callback log_callbacks[LOG_LEVEL_COUNT];

EXPORT void LogAddCallback(int level, log_callback func)
{
    if (level < 0 || level >= LOG_LEVEL_COUNT)
        return;
    log_callbacks[level] = func;
    if (func != NULL) {
        char line[64];
        snprintf(line, sizeof line, "logger: callback attached for level %d\n", level);
        func(level, line);
    }
}
