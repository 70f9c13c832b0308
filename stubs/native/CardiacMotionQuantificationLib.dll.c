/* Stand-in for the native cardiac motion quantification library CardiacMotionQuantificationLib
 * (strain rate: segmentation, tracking, velocities, volumes). A handle is an allocated struct
 * keeping the view and the pinned segment ids of the last initialize. Segmentation from reference
 * points cuts the polyline through them into one segment per stretch, five key nodes evenly along
 * it (endo, myo and epi on the line); AI, rat and mouse segmentation find nothing. Tracking moves
 * every key node by the shift of the intensity centroid from the previous to the current 8-bit
 * image. Drift compensation finds no drift and the data is valid. Velocities: the radial
 * displacement of a segment is the distance (cm) its mean key node moved from the first frame,
 * its velocity the forward difference times the frame rate (the last frame repeats it); the
 * global displacement and velocity are their means over the segments. Volumes: the area of the
 * polygon of the endo points (cm^2), the length from the first to the last endo point and the
 * area-length volume 8A^2/(3 pi L). VVI points are the endo key nodes with their motion to the
 * next frame. The Simpson volume of AI contours is not computed (0). */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { float x, y, dx, dy; } vec_point;

typedef struct {
    vec_point epi, myo, endo;
    float loc_strain_c, loc_strain_l, loc_strain_r, loc_strain_rate_c, loc_strain_rate_l, loc_strain_rate_r;
    float vel_radial, vel_tangent, disp_radial, disp_tangent;
} key_node;

typedef struct {
    int seg_id, seg_no_pts;
    float strain_c, strain_l, strain_r, strain_rate_c, strain_rate_l, strain_rate_r;
    float disp_r, disp_t, vel_r, vel_t;
    key_node *key_nodes;
} segment_info;

typedef struct {
    int all_frame_number;
    float cm_per_pixel;
    unsigned char advanced_strain, long_axis;
    int points_number_per_layer, seg_number;
    float frame_time;
    unsigned char is_mouse_strain, execute_mouse_strain, is_vet_product;
    int view_type, vvi_display_points_per_seg;
    unsigned char support_vvi, support_displacement;
} calc_params;

typedef struct { unsigned char image_crop; float left, right, top, bottom; } interest_region;

typedef struct {
    float *layer_diameters;
    int layer_diameters_count;
    float length, volume, volume_differential, area;
} simpson_volume_info;

typedef struct { int width, height; } int_size;

typedef struct {
    void *image_pp;
    int view_type;
    int seg_ids[16];
    int seg_id_count;
} cmq;

#define KEY_NODES_PER_SEGMENT 5

EXPORT void *CMQ_CreatHandle(void *image_pp)
{
    cmq *h = calloc(1, sizeof(cmq));
    h->image_pp = image_pp;
    return h;
}

EXPORT void CMQ_ReleaseHandle(void *handle)
{
    free(handle);
}

EXPORT void cmq_initialize(void *handle, int view_type, const int *seg_ids, int count)
{
    cmq *h = handle;
    h->view_type = view_type;
    h->seg_id_count = count < 16 ? count : 16;
    for (int i = 0; i < h->seg_id_count; i++)
        h->seg_ids[i] = seg_ids[i];
}

EXPORT void CMQ_CardiacSegmentation(void *handle, const void *image, int_size size, const vec_point *ref_points,
                                    int ref_count, segment_info *dst, int capability, int *seg_count, int species)
{
    cmq *h = handle;
    int n = ref_count - 1 < capability ? ref_count - 1 : capability;
    *seg_count = n > 0 ? n : 0;
    for (int s = 0; s < *seg_count; s++) {
        dst[s].seg_id = s < h->seg_id_count ? h->seg_ids[s] : s;
        dst[s].seg_no_pts = KEY_NODES_PER_SEGMENT;
        for (int k = 0; k < KEY_NODES_PER_SEGMENT; k++) {
            float t = (float)k / (KEY_NODES_PER_SEGMENT - 1);
            vec_point p = { ref_points[s].x + t * (ref_points[s + 1].x - ref_points[s].x),
                            ref_points[s].y + t * (ref_points[s + 1].y - ref_points[s].y), 0, 0 };
            memset(&dst[s].key_nodes[k], 0, sizeof(key_node));
            dst[s].key_nodes[k].epi = dst[s].key_nodes[k].myo = dst[s].key_nodes[k].endo = p;
        }
    }
}

EXPORT void CMQ_RatCardiacSegmentation(void *handle, const void *image, int_size size, vec_point *endo, int count,
                                       vec_point *epi, segment_info *dst, int *seg_count, int smooth, int length, int mwt)
{
    *seg_count = 0;
}

EXPORT void cmq_ai_roi_post_process(void *handle, int_size size, const int *points, int count, segment_info *dst,
                                    int capability, int *seg_count)
{
    *seg_count = 0;
}

EXPORT int cmq_ai_roi_post_process_mouse(void *handle, const int *endo, const int *epi, int endo_length, int epi_length,
                                         int points_per_layer, int itv_points, segment_info *dst, int *seg_count,
                                         float theta_input, float theta_rotate)
{
    *seg_count = 0;
    return 0;
}

EXPORT void cmq_resize_roi(void *handle, const vec_point *mid_points, vec_point *points, int count)
{
    memcpy(points, mid_points, sizeof(vec_point) * (count > 0 ? count : 0));
}

EXPORT void CMQ_Simpson_VolumeCalculation(void *handle, const int *yx, int yxs, int layers, float *length,
                                          float *bisector, float *apical, float *layer_xs, float *layer_ys,
                                          float cm_per_pixel, float *volume)
{
    *length = 0;
    *volume = 0;
}

/* The intensity centroid of an 8-bit image; 0 when it is black. */
static void centroid(const unsigned char *image, int_size size, double *x, double *y)
{
    double sum = 0, sx = 0, sy = 0;
    for (int r = 0; r < size.height; r++)
        for (int c = 0; c < size.width; c++) {
            double v = image[r * size.width + c];
            sum += v;
            sx += v * c;
            sy += v * r;
        }
    *x = sum > 0 ? sx / sum : 0;
    *y = sum > 0 ? sy / sum : 0;
}

static void move(vec_point *p, float dx, float dy)
{
    p->x += dx;
    p->y += dy;
    p->dx = dx;
    p->dy = dy;
}

EXPORT int CMQ_CardiacMotionTracking(void *handle, const unsigned char *prev, int_size prev_size, const segment_info *src,
                                     const unsigned char *curr, int_size curr_size, segment_info *dst, int capability,
                                     int seg_count, const void *mask, float *weights, interest_region region)
{
    double px, py, cx, cy;
    centroid(prev, prev_size, &px, &py);
    centroid(curr, curr_size, &cx, &cy);
    float dx = (float)(cx - px), dy = (float)(cy - py);
    for (int s = 0; s < seg_count && s < capability; s++) {
        key_node *nodes = dst[s].key_nodes;
        dst[s] = src[s];
        dst[s].key_nodes = nodes;
        for (int k = 0; k < src[s].seg_no_pts; k++) {
            nodes[k] = src[s].key_nodes[k];
            move(&nodes[k].epi, dx, dy);
            move(&nodes[k].myo, dx, dy);
            move(&nodes[k].endo, dx, dy);
        }
    }
    return 1;
}

EXPORT void cmq_drifts_compensation(void *handle, segment_info *frames, int frame_count, int seg_count, const segment_info *ed)
{
}

EXPORT int cmq_validate_strain_data(void *handle, const segment_info *frames, calc_params param)
{
    return 1;
}

/* The mean myo point of a segment. */
static void segment_centre(const segment_info *s, double *x, double *y)
{
    *x = *y = 0;
    for (int k = 0; k < s->seg_no_pts; k++) {
        *x += s->key_nodes[k].myo.x / s->seg_no_pts;
        *y += s->key_nodes[k].myo.y / s->seg_no_pts;
    }
}

static void velocities(segment_info *frames, const calc_params *p, float fps, float *disp_global, float *vel_global)
{
    int n = p->all_frame_number, segs = p->seg_number;
    for (int s = 0; s < segs; s++) {
        double x0, y0;
        segment_centre(&frames[s], &x0, &y0);
        for (int f = 0; f < n; f++) {
            double x, y;
            segment_centre(&frames[f * segs + s], &x, &y);
            frames[f * segs + s].disp_r = (float)(hypot(x - x0, y - y0) * p->cm_per_pixel);
        }
        for (int f = 0; f < n; f++) {
            int g = f + 1 < n ? f : f - 1;
            frames[f * segs + s].vel_r = g >= 0 ? (frames[(g + 1) * segs + s].disp_r - frames[g * segs + s].disp_r) * fps : 0;
        }
    }
    for (int f = 0; f < n && disp_global; f++) {
        disp_global[f] = vel_global[f] = 0;
        for (int s = 0; s < segs; s++) {
            disp_global[f] += frames[f * segs + s].disp_r / segs;
            vel_global[f] += frames[f * segs + s].vel_r / segs;
        }
    }
}

EXPORT int cmq_calc_velocity_human(void *handle, segment_info *frames, calc_params param, float fps, float *disp_global, float *vel_global)
{
    velocities(frames, &param, fps, disp_global, vel_global);
    return 1;
}

EXPORT int cmq_calc_velocity_vet(void *handle, segment_info *frames, calc_params param, const int *ed_frames, int ed_count, float fps)
{
    velocities(frames, &param, fps, NULL, NULL);
    return 1;
}

EXPORT int calc_volumeinfos(void *handle, const segment_info *frames, const segment_info *ed, calc_params *param, simpson_volume_info *volumes)
{
    int n = param->all_frame_number, segs = param->seg_number;
    float cm = param->cm_per_pixel;
    for (int f = 0; f < n; f++) {
        double area = 0, fx = 0, fy = 0, lx = 0, ly = 0, px = 0, py = 0;
        int first = 1;
        for (int s = 0; s < segs; s++) {
            const segment_info *seg = &frames[f * segs + s];
            for (int k = 0; k < seg->seg_no_pts; k++) {
                double x = seg->key_nodes[k].endo.x, y = seg->key_nodes[k].endo.y;
                if (first) { fx = x; fy = y; first = 0; }
                else area += px * y - x * py;
                px = lx = x;
                py = ly = y;
            }
        }
        area += lx * fy - fx * ly;
        volumes[f].area = (float)(fabs(area) / 2 * cm * cm);
        volumes[f].length = (float)(hypot(lx - fx, ly - fy) * cm);
        volumes[f].volume = volumes[f].length > 0
            ? (float)(8 * volumes[f].area * volumes[f].area / (3 * M_PI * volumes[f].length)) : 0;
    }
    return 1;
}

EXPORT void calc_vvi(void *handle, const segment_info *frames, vec_point *vvi, calc_params param)
{
    int n = param.all_frame_number, segs = param.seg_number, per = param.vvi_display_points_per_seg, i = 0;
    for (int f = 0; f + 1 < n; f++)
        for (int s = 0; s < segs; s++)
            for (int k = 0; k < per; k++) {
                const segment_info *seg = &frames[f * segs + s];
                int node = k < seg->seg_no_pts ? k : seg->seg_no_pts - 1;
                vvi[i] = node >= 0 ? seg->key_nodes[node].endo : (vec_point){ 0, 0, 0, 0 };
                if (node >= 0) {
                    vvi[i].dx = frames[(f + 1) * segs + s].key_nodes[node].endo.x - vvi[i].x;
                    vvi[i].dy = frames[(f + 1) * segs + s].key_nodes[node].endo.y - vvi[i].y;
                }
                i++;
            }
}
