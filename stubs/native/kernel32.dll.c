/* Stand-in for the memory call the 3D display unit imports from kernel32.dll: RtlMoveMemory
 * (its CopyMemory) copies count bytes from src to dest, overlapping ranges allowed. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT void RtlMoveMemory(void *dest, const void *src, uint32_t count)
{
    memmove(dest, src, count);
}
