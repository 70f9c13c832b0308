/* Shared parts of the native stand-ins: the parameter callbacks that managed code registers
 * (ImagePPNetCallBack), kept per handle and kind, and used to read parameters. */
#ifndef STANDIN_COMMON_H
#define STANDIN_COMMON_H

#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* The object managed code pins: a pointer to a one-slot function table and the callback kind. */
typedef struct {
    void **vfptr;
    int kind;
} callback_base;

typedef int (*int_callback)(void *thisptr, const char *section, const char *tag, int def);

#define MAX_CALLBACKS 4096
#define CALLBACK_GET_VALUE_INT 1

typedef struct {
    void *handle;
    int kind;
    callback_base *callback;
} callback_entry;

/* One table per library, shared by all its sources (weak: each source may define it). */
__attribute__((weak, visibility("hidden"))) callback_entry callbacks[MAX_CALLBACKS];

static inline void callbacks_register(void *handle, callback_base *callback, int kind)
{
    int free_slot = -1;
    for (int i = 0; i < MAX_CALLBACKS; i++) {
        if (callbacks[i].handle == handle && callbacks[i].kind == kind) {
            callbacks[i].callback = callback;
            return;
        }
        if (callbacks[i].handle == NULL && free_slot < 0)
            free_slot = i;
    }
    if (free_slot >= 0) {
        callbacks[free_slot].handle = handle;
        callbacks[free_slot].kind = kind;
        callbacks[free_slot].callback = callback;
    }
}

static inline void callbacks_unregister(void *handle)
{
    for (int i = 0; i < MAX_CALLBACKS; i++)
        if (callbacks[i].handle == handle)
            memset(&callbacks[i], 0, sizeof(callbacks[i]));
}

/* Reads an int parameter through the handle's registered callback, or gives the default. */
static inline int callbacks_get_int(void *handle, const char *section, const char *tag, int def)
{
    for (int i = 0; i < MAX_CALLBACKS; i++) {
        if (callbacks[i].handle == handle && callbacks[i].kind == CALLBACK_GET_VALUE_INT && callbacks[i].callback) {
            int_callback fn = (int_callback)callbacks[i].callback->vfptr[0];
            return fn(callbacks[i].callback, section, tag, def);
        }
    }
    return def;
}

#endif
