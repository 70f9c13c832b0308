/* Stand-in: the spatial filter and dynamic range functions, shared with the shared-object
 * stand-in of the same library. */
#include "../libAlsaren_ImageProcessAlgWrapLib_Native.so.d/spatialfilter.c"
