/* Stand-in for the 3D rendering library (NewRenderAPI) of the 3D display unit. It keeps one
 * engine: the render size, the module chosen, the scan geometry per stream, the last volume of
 * each stream (copied), the parameters set per module, property and control (numbers, booleans
 * or arrays of numbers; a value read back is a copy the caller frees), and the callbacks handed
 * in. A render result is the plainest view of the tissue volume: its middle plane, samples down
 * and beams across, scaled nearest-neighbour to the render size as gray BGRA pixels, with the
 * flow volume's non-zero samples there in red (as the 2D converter stand-in draws flow). Each new
 * volume and each parameter set with showImage calls the image callback. Follicle and vocal
 * results report nothing found; smoothing averages each sample with its two neighbours along the
 * vector, level times. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    double abdominal_constant;
    double scan_offset;
    double *image_angles;
    double *shot_angles;
    double voxel_size_m;
    uint16_t images;
    uint16_t shots;
    uint16_t samples;
    uint8_t geo_type;
    double volume_shift;
} scan_geo;

typedef struct {
    float width, height, left, top, mm_per_pixel;
    int type;
    int index;
} raw_view_port;

/* A VARIANT as the unit passes an object (by address): type tag, reserved words, 16 bytes of value. */
typedef struct {
    uint16_t vt;
    uint16_t reserved[3];
    uint8_t value[16];
} variant;

#define VT_SCALAR_LAST 25 /* VT_EMPTY .. VT_UI8 and friends hold their value inline */
#define VT_ARRAY 0x2000

/* A one-dimensional SAFEARRAY as the unit builds it. */
typedef struct {
    uint16_t dims;
    uint16_t features;
    uint32_t element_size;
    uint32_t locks;
    void *data;
    uint32_t count;
    int32_t lower_bound;
} safe_array;

static int is_number(uint16_t vt)
{
    return vt == 2 || vt == 3 || vt == 4 || vt == 5 || vt == 11 || (vt >= 16 && vt <= 21);
}

/* A copy of an array value: a new SAFEARRAY and data, which the receiver frees. */
static safe_array *copy_array(const safe_array *a)
{
    safe_array *c = malloc(sizeof(safe_array));
    *c = *a;
    c->data = malloc(a->count * a->element_size + 1);
    memcpy(c->data, a->data, a->count * a->element_size);
    return c;
}
#define STREAMS 4
#define MAX_PARAMS 512

typedef void (*plain_callback)(void);

typedef struct {
    int module, property, control;
    variant value;
} stored_param;

static struct {
    int created;
    int app; /* 0 none, 1 live, 2 static */
    int frozen;
    int width, height;
    int module;
    int smart_face;
    int smooth_level;
    int coarse;
    scan_geo geo[STREAMS];
    int geo_set[STREAMS];
    uint8_t *volume[STREAMS];
    int dims[STREAMS][3];
    stored_param params[MAX_PARAMS];
    int param_count;
    plain_callback image_callback;
    plain_callback follicle_callback;
    plain_callback vocal_callback;
} engine;

static void drop_volumes(void)
{
    for (int s = 0; s < STREAMS; s++) {
        free(engine.volume[s]);
        engine.volume[s] = NULL;
    }
}

EXPORT unsigned char PIA_Alsaren3D_CreateRenderEngine(void)
{
    engine.created = 1;
    return 1;
}

EXPORT void PIA_Alsaren3D_DestroyRenderEngine(void)
{
    drop_volumes();
    memset(&engine, 0, sizeof(engine));
}

EXPORT void PIA_CreateLive3DApp(void) { engine.app = 1; }

EXPORT void PIA_CreateStatic3DApp(void) { engine.app = 2; }

EXPORT int PIA_Alsaren3D_InitRenderEngine(int width, int height)
{
    if (!engine.created || width <= 0 || height <= 0)
        return 0;
    engine.width = width;
    engine.height = height;
    return 1;
}

/* The flow volume: the last stream after the tissue one holding a volume of the tissue's size. */
static const uint8_t *flow_volume(void)
{
    for (int s = STREAMS - 1; s > 0; s--)
        if (engine.volume[s] && !memcmp(engine.dims[s], engine.dims[0], sizeof(engine.dims[0])))
            return engine.volume[s];
    return NULL;
}

/* The middle plane of the tissue volume, scaled to the render size, as gray BGRA; where the
 * flow volume's sample there is not 0, that sample in red. */
EXPORT int PIA_Alsaren3D_GetRenderResult(uint8_t *bitmap, uint32_t length)
{
    int w = engine.width, h = engine.height;
    const uint8_t *vol = engine.volume[0];
    if (!bitmap || !vol || w <= 0 || h <= 0 || length < (uint32_t)w * h * 4)
        return 0;
    int samples = engine.dims[0][0], shots = engine.dims[0][1], slices = engine.dims[0][2];
    size_t middle = (size_t)(slices / 2) * samples * shots;
    const uint8_t *plane = vol + middle, *flow = flow_volume();
    for (int y = 0; y < h; y++) {
        int sample = (int)((int64_t)y * samples / h);
        for (int x = 0; x < w; x++) {
            int shot = (int)((int64_t)x * shots / w);
            uint8_t v = plane[(size_t)shot * samples + sample];
            uint8_t f = flow ? flow[middle + (size_t)shot * samples + sample] : 0;
            uint8_t *p = bitmap + ((size_t)y * w + x) * 4;
            p[0] = p[1] = f ? 0 : v;
            p[2] = f ? f : v;
            p[3] = 255;
        }
    }
    return 1;
}

EXPORT void PIA_Alsaren3D_SetImageCallback(plain_callback callback) { engine.image_callback = callback; }

EXPORT void PIA_Alsaren3D_SetFollicleInfoCallback(plain_callback callback) { engine.follicle_callback = callback; }

EXPORT void PIA_Alsaren3D_SetVocalInfoCallback(plain_callback callback) { engine.vocal_callback = callback; }

EXPORT void PIA_Alsaren4D_Freeze(void) { engine.frozen = 1; }

EXPORT void PIA_Alsaren4D_UnFreeze(void) { engine.frozen = 0; }

/* Leaves the current application: volumes, apps and callbacks go, the engine stays. */
EXPORT void PIA_Alsaren3D_Exit(void)
{
    drop_volumes();
    engine.app = 0;
    engine.frozen = 0;
    engine.image_callback = NULL;
    engine.follicle_callback = NULL;
    engine.vocal_callback = NULL;
    memset(engine.geo_set, 0, sizeof(engine.geo_set));
}

EXPORT void PIA_Alsaren3D_SetRenderModule(int module) { engine.module = module; }

EXPORT int PIA_Alsaren3D_InitScanGeometry(const scan_geo *geo, int stream, int use_coarse)
{
    if (!geo || stream < 0 || stream >= STREAMS || geo->images == 0 || geo->shots == 0 || geo->samples == 0)
        return 0;
    engine.geo[stream] = *geo;
    engine.geo[stream].image_angles = NULL; /* the tables belong to the caller */
    engine.geo[stream].shot_angles = NULL;
    engine.geo_set[stream] = 1;
    engine.coarse = use_coarse;
    return 1;
}

EXPORT int PIA_Alsaren3D_UpdateOBBResolution(int use_coarse)
{
    engine.coarse = use_coarse;
    return 1;
}

EXPORT void PIA_Alsaren3D_UpdateVolumeDataSmoothLevel(int level) { engine.smooth_level = level; }

EXPORT void PIA_Alsaren3D_EnableSmartFace(int enable) { engine.smart_face = enable; }

/* Keeps a copy of the volume (one byte per sample) of the stream; a new image is then ready. */
EXPORT void PIA_Alsaren3D_UpdateVolumeData(const uint8_t *data, int samples, int shots, int slices,
                                           int level, int stream, int direction)
{
    (void)direction;
    if (!data || samples <= 0 || shots <= 0 || slices <= 0 || stream < 0 || stream >= STREAMS)
        return;
    size_t size = (size_t)samples * shots * slices;
    free(engine.volume[stream]);
    engine.volume[stream] = malloc(size);
    memcpy(engine.volume[stream], data, size);
    engine.dims[stream][0] = samples;
    engine.dims[stream][1] = shots;
    engine.dims[stream][2] = slices;
    engine.smooth_level = level;
    if (engine.image_callback)
        engine.image_callback();
}

/* Writes the current render to each file as a binary PPM. */
EXPORT void PIA_Alsaren3D_Export(const char **filenames, int size)
{
    int w = engine.width, h = engine.height;
    if (w <= 0 || h <= 0)
        return;
    uint8_t *bgra = malloc((size_t)w * h * 4);
    if (!PIA_Alsaren3D_GetRenderResult(bgra, (uint32_t)w * h * 4)) {
        free(bgra);
        return;
    }
    for (int i = 0; i < size; i++) {
        FILE *f = filenames[i] ? fopen(filenames[i], "wb") : NULL;
        if (!f)
            continue;
        fprintf(f, "P6\n%d %d\n255\n", w, h);
        for (int p = 0; p < w * h; p++) {
            uint8_t rgb[3] = { bgra[p * 4 + 2], bgra[p * 4 + 1], bgra[p * 4] };
            fwrite(rgb, 1, 3, f);
        }
        fclose(f);
    }
    free(bgra);
}

static stored_param *find_param(int module, int property, int control)
{
    for (int i = 0; i < engine.param_count; i++)
        if (engine.params[i].module == module && engine.params[i].property == property && engine.params[i].control == control)
            return &engine.params[i];
    return NULL;
}

/* Keeps numbers, booleans and arrays of numbers (copied); other values are refused. */
EXPORT int PIA_Alsaren3D_SetParameter(int module, int property, int control, const variant *value, int show_image)
{
    if (!value || !(value->vt == 0 || is_number(value->vt) || ((value->vt & VT_ARRAY) && is_number(value->vt & ~VT_ARRAY))))
        return 0;
    stored_param *p = find_param(module, property, control);
    if (!p) {
        if (engine.param_count >= MAX_PARAMS)
            return 0;
        p = &engine.params[engine.param_count++];
        p->module = module;
        p->property = property;
        p->control = control;
    }
    else if (p->value.vt & VT_ARRAY) {
        safe_array *old;
        memcpy(&old, p->value.value, sizeof(old));
        free(old->data);
        free(old);
    }
    p->value = *value;
    if (value->vt & VT_ARRAY) {
        safe_array *a;
        memcpy(&a, value->value, sizeof(a));
        a = copy_array(a);
        memcpy(p->value.value, &a, sizeof(a));
    }
    if (show_image && engine.image_callback)
        engine.image_callback();
    return 1;
}

/* The value comes back by reference: the caller's VARIANT block, or a new one where it had none. */
EXPORT int PIA_Alsaren3D_GetParameter(int module, int property, int control, variant **slot)
{
    stored_param *p = find_param(module, property, control);
    if (!p || !slot)
        return 0;
    if (!*slot)
        *slot = calloc(1, sizeof(variant));
    variant *value = *slot;
    *value = p->value;
    if (p->value.vt & VT_ARRAY) {
        safe_array *a;
        memcpy(&a, p->value.value, sizeof(a));
        a = copy_array(a);
        memcpy(value->value, &a, sizeof(a));
    }
    return 1;
}

EXPORT void PIA_Alsaren3D_GetFollicleInfoResult(void *info, int *count)
{
    (void)info;
    if (count)
        *count = 0;
}

EXPORT void PIA_Alsaren3D_GetVocalInfoResult(void *info, int *count)
{
    (void)info;
    if (count)
        *count = 0;
}

/* Pixels per metre of the render: its height over the depth of the tissue geometry. */
EXPORT void PIA_Alsaren3D_GetModulePPM(int module, float *value)
{
    (void)module;
    const scan_geo *g = &engine.geo[0];
    if (!value)
        return;
    *value = engine.geo_set[0] && g->voxel_size_m > 0 ? (float)(engine.height / (g->voxel_size_m * g->samples)) : 0.0f;
}

/* One view port: the whole render area of the module. */
EXPORT int PIA_Alsaren3D_GetViewPorts(int module, raw_view_port *ports, int size, int *valid)
{
    (void)module;
    if (valid)
        *valid = 0;
    if (!ports || size < 1 || engine.width <= 0 || engine.height <= 0)
        return 0;
    const scan_geo *g = &engine.geo[0];
    memset(ports, 0, sizeof(raw_view_port));
    ports[0].width = (float)engine.width;
    ports[0].height = (float)engine.height;
    ports[0].mm_per_pixel = engine.geo_set[0] ? (float)(g->voxel_size_m * 1000.0 * g->samples / engine.height) : 0.0f;
    if (valid)
        *valid = 1;
    return 1;
}

/* Each sample becomes the mean of itself and its neighbours on the vector, level times. */
EXPORT int PIA_Alsaren3D_Smooth3D(uint8_t *data, int samples, int shots, int slices, int level, int is_signed)
{
    if (!data || samples <= 0 || shots <= 0 || slices <= 0)
        return 0;
    int8_t *line = malloc(samples);
    for (int pass = 0; pass < level; pass++) {
        for (long v = 0; v < (long)shots * slices; v++) {
            uint8_t *vec = data + (size_t)v * samples;
            memcpy(line, vec, samples);
            for (int s = 0; s < samples; s++) {
                int a = s > 0 ? s - 1 : s, b = s + 1 < samples ? s + 1 : s;
                if (is_signed)
                    vec[s] = (uint8_t)(int8_t)(((int)line[a] + line[s] + line[b]) / 3);
                else
                    vec[s] = (uint8_t)(((int)(uint8_t)line[a] + (uint8_t)line[s] + (uint8_t)line[b]) / 3);
            }
        }
    }
    free(line);
    return 1;
}
