/* Stand-in for the memory call the 3D display unit imports from kernel32.dll: CopyMemory copies
 * count bytes from src to dest (overlapping ranges allowed, as RtlMoveMemory). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT void CopyMemory(void *dest, const void *src, uint32_t count)
{
    memmove(dest, src, count);
}
