/* Stand-in for the native camera and recognition plugin "recognition-engine": every function that
 * the SDK's DllImport lines name, plus camera_server_init, working in memory. There is no camera:
 * frames are a pattern that changes with each rendered frame. There is no recognition server: a
 * target file holds the 16 numbers of the target's pose in the engine's right-handed camera frame,
 * row by row, and recognising the target yields that pose. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_OBJECTS 64
#define MAX_TARGETS 16
#define MAX_PICTURES 1024

/* LotusEvent, AddTargetResult and RecognitionState in the SDK. */
enum { CameraStartPreview = 2, CameraStopPreview = 3, RecogSuccess = 5, CameraRuntimeError = 8,
       AuthenticationFailure = 9, SuccessfulAuthentication = 10, CalibrationFailure = 11,
       SuccessfulCalibration = 12, OnceFrameRender = 13 };
enum { TSuccess = 1, TFail = 2, TAdded = 3 };
enum { Preparing = 0, Unauthorized = 1, Start = 2, Stop = 3, TimeOut = 4 };

typedef void (*add_target_callback)(int result, int targetId);
typedef void (*img_name_callback)(const char *imgName);
typedef void (*state_callback)(int state);
typedef void (*projection_callback)(float *projection, int size);

/* ---- events ---- */
static int *queued_events, *queued_datas, queued_count, queued_capacity;
static int *handed_events, *handed_datas;

static void queue_event(int evt, int data)
{
    if (queued_count == queued_capacity) {
        queued_capacity = queued_capacity ? queued_capacity * 2 : 16;
        queued_events = realloc(queued_events, queued_capacity * sizeof(int));
        queued_datas = realloc(queued_datas, queued_capacity * sizeof(int));
    }
    queued_events[queued_count] = evt;
    queued_datas[queued_count++] = data;
}

/* The arrays handed over stay valid until the next call. */
void event_center_getEventsAndClear(int **events, int **datas, int *count)
{
    free(handed_events);
    free(handed_datas);
    *events = handed_events = queued_events;
    *datas = handed_datas = queued_datas;
    *count = queued_count;
    queued_events = queued_datas = NULL;
    queued_count = queued_capacity = 0;
}

/* ---- camera server and frames ---- */
static int server_ready;
static int frame_width = 640, frame_height = 480;
static unsigned frame_number;

void camera_server_init(void) { server_ready = 1; }

static int server_missing(void)
{
    if (server_ready) return 0;
    queue_event(CameraRuntimeError, 0);
    return 1;
}

static unsigned char frame_pixel(int x, int y, int channel)
{
    return (unsigned char)(x * 3 + y * 5 + channel * 64 + frame_number);
}

static void write_bgra(unsigned char *dst, int w, int h)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++, dst += 4) {
            for (int c = 0; c < 3; c++) dst[c] = frame_pixel(x, y, c);
            dst[3] = 255;
        }
}

/* ---- recognition engine ---- */
typedef struct { char file[512]; int id; float pose[16]; } target;
typedef struct {
    int used, connected, fps, target_count, recognized, recognized_id;
    target targets[MAX_TARGETS];
    state_callback state;
} engine;
static engine engines[MAX_OBJECTS];

static engine *engine_at(int id) { return id >= 0 && id < MAX_OBJECTS && engines[id].used ? &engines[id] : NULL; }

static int find_target(engine *e, const char *file, int id)
{
    for (int i = 0; i < e->target_count; i++)
        if (e->targets[i].id == id && (!file || strcmp(e->targets[i].file, file) == 0)) return i;
    return -1;
}

int recognition_engine_create(int cameraId, int recognitionType)
{
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (!engines[i].used) {
            memset(&engines[i], 0, sizeof engines[i]);
            engines[i].used = 1;
            return i;
        }
    return -1;
}

int recognition_engine_destroy(int objId)
{
    engine *e = engine_at(objId);
    if (!e) return -1;
    e->used = 0;
    return 0;
}

int recognition_engine_connectServer(int objId)
{
    engine *e = engine_at(objId);
    if (!e || server_missing()) return -1;
    e->connected = 1;
    return 0;
}

int recognition_engine_disconnectServer(int objId)
{
    engine *e = engine_at(objId);
    if (!e) return -1;
    e->connected = 0;
    return 0;
}

int recognition_engine_supportedPreviewSize(int objId, int *width, int *height)
{
    if (!engine_at(objId)) return 0;
    *width = 640;
    *height = 480;
    return 1;
}

int recognition_engine_setPreviewSize(int objId, int width, int height)
{
    if (!engine_at(objId)) return -1;
    frame_width = width;
    frame_height = height;
    return 0;
}

void recognition_engine_setRecognitionFps(int objId, int fps)
{
    engine *e = engine_at(objId);
    if (e) e->fps = fps;
}

void recognition_engine_addTargetFileAsync(int objId, const char *targetFile, const char *orbVoc, int targetId,
                                           add_target_callback callback)
{
    engine *e = engine_at(objId);
    if (!e) return;
    if (find_target(e, targetFile, targetId) >= 0) {
        callback(TAdded, targetId);
        return;
    }
    target t;
    int n = 0;
    FILE *f = fopen(targetFile, "r");
    if (f) {
        while (n < 16 && fscanf(f, "%f", &t.pose[n]) == 1) n++;
        fclose(f);
    }
    if (n < 16 || e->target_count == MAX_TARGETS) {
        callback(TFail, targetId);
        return;
    }
    snprintf(t.file, sizeof t.file, "%s", targetFile);
    t.id = targetId;
    e->targets[e->target_count++] = t;
    callback(TSuccess, targetId);
}

unsigned char recognition_engine_isTargetAdded(int objId, const char *targetFile, int targetId)
{
    engine *e = engine_at(objId);
    return e && find_target(e, targetFile, targetId) >= 0;
}

int recognition_engine_removeTargetFile(int objId, int targetId)
{
    engine *e = engine_at(objId);
    int i = e ? find_target(e, NULL, targetId) : -1;
    if (i < 0) return -1;
    memmove(&e->targets[i], &e->targets[i + 1], (e->target_count - i - 1) * sizeof(target));
    e->target_count--;
    return 0;
}

void recognition_engine_startRecognitionAsync(int objId, const char *token, const char *key, int timeOut,
                                              int recognitionMode, state_callback callback)
{
    engine *e = engine_at(objId);
    if (!e) return;
    e->state = callback;
    callback(Preparing);
    if (!token || !*token || !key || !*key) {
        callback(Unauthorized);
        return;
    }
    callback(Start);
    if (e->target_count == 0) {
        callback(TimeOut);
        return;
    }
    e->recognized = 1;
    e->recognized_id = e->targets[0].id;
    queue_event(RecogSuccess, e->recognized_id);
}

void recognition_engine_stopRecognition(int objId)
{
    engine *e = engine_at(objId);
    if (e && e->state) e->state(Stop);
}

/* The target's pose as target-to-camera, identity as camera-to-world; id -1 asks for the
 * recognised target. */
void recognition_engine_getRecognitionData(int objId,
    float *m00, float *m01, float *m02, float *m03, float *m10, float *m11, float *m12, float *m13,
    float *m20, float *m21, float *m22, float *m23, float *m30, float *m31, float *m32, float *m33,
    float *n00, float *n01, float *n02, float *n03, float *n10, float *n11, float *n12, float *n13,
    float *n20, float *n21, float *n22, float *n23, float *n30, float *n31, float *n32, float *n33,
    int id, img_name_callback onImgRecoResult)
{
    float *pose[16] = { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
    float *world[16] = { n00, n01, n02, n03, n10, n11, n12, n13, n20, n21, n22, n23, n30, n31, n32, n33 };
    engine *e = engine_at(objId);
    int i = -1;
    if (e && (id != -1 || e->recognized)) i = find_target(e, NULL, id == -1 ? e->recognized_id : id);
    for (int k = 0; k < 16; k++) {
        *pose[k] = i < 0 ? 0 : e->targets[i].pose[k];
        *world[k] = i >= 0 && k % 5 == 0;
    }
    if (i >= 0 && onImgRecoResult) {
        const char *slash = strrchr(e->targets[i].file, '/');
        onImgRecoResult(slash ? slash + 1 : e->targets[i].file);
    }
}

/* ---- video see background ---- */
typedef struct {
    int used, open, previewing, width, height, texture_width, texture_height, format;
    unsigned char *texture_y, *texture_uv;
} background;
static background backgrounds[MAX_OBJECTS];

static background *background_at(int id)
{
    return id >= 0 && id < MAX_OBJECTS && backgrounds[id].used ? &backgrounds[id] : NULL;
}

int video_see_background_create(int cameraId)
{
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (!backgrounds[i].used) {
            memset(&backgrounds[i], 0, sizeof backgrounds[i]);
            backgrounds[i].used = 1;
            backgrounds[i].width = 640;
            backgrounds[i].height = 480;
            return i;
        }
    return -1;
}

int video_see_background_destroy(int objId)
{
    background *b = background_at(objId);
    if (!b) return -1;
    b->used = 0;
    return 0;
}

int video_see_background_openCamera(int objId)
{
    background *b = background_at(objId);
    if (!b || server_missing()) return -1;
    b->open = 1;
    return 0;
}

int video_see_background_supportedPreviewSize(int objId, int *width, int *height)
{
    if (!background_at(objId)) return 0;
    *width = 640;
    *height = 480;
    return 1;
}

int video_see_background_setPreviewSize(int objId, int width, int height)
{
    background *b = background_at(objId);
    if (!b) return -1;
    b->width = frame_width = width;
    b->height = frame_height = height;
    return 0;
}

void video_see_background_setTexturePtr(int objId, void *textureY, void *textureUV, int w, int h, int format)
{
    background *b = background_at(objId);
    if (!b) return;
    b->texture_y = textureY;
    b->texture_uv = textureUV;
    b->texture_width = w;
    b->texture_height = h;
    b->format = format;
}

/* A perspective of a 60 degree vertical field of view, column by column. */
int video_see_background_startPreviewAsync(int objId, projection_callback callback)
{
    background *b = background_at(objId);
    if (!b || !b->open) return -1;
    float near = 0.1f, far = 1000.0f, f = 1.0f / tanf(30.0f * (float)M_PI / 180.0f);
    float projection[16] = { 0 };
    projection[0] = f * b->height / b->width;
    projection[5] = f;
    projection[10] = (far + near) / (near - far);
    projection[11] = -1;
    projection[14] = 2 * far * near / (near - far);
    callback(projection, 16);
    b->previewing = 1;
    queue_event(CameraStartPreview, 0);
    return 0;
}

int video_see_background_stopPreview(int objId)
{
    background *b = background_at(objId);
    if (!b) return -1;
    b->previewing = 0;
    queue_event(CameraStopPreview, 0);
    return 0;
}

int video_see_background_closeCamera(int objId)
{
    background *b = background_at(objId);
    if (!b) return -1;
    b->open = b->previewing = 0;
    return 0;
}

/* Format 1: a Y plane of w x h bytes and a UV plane of (w/2) x (h/2) byte pairs; format 0: BGRA. */
static void video_render(int eventID)
{
    frame_number++;
    for (int i = 0; i < MAX_OBJECTS; i++) {
        background *b = &backgrounds[i];
        if (!b->used || !b->previewing || !b->texture_y) continue;
        int w = b->texture_width, h = b->texture_height;
        if (b->format != 1) {
            write_bgra(b->texture_y, w, h);
            continue;
        }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) b->texture_y[y * w + x] = frame_pixel(x, y, 0);
        for (int y = 0; y < h / 2; y++)
            for (int x = 0; x < w / 2; x++) {
                b->texture_uv[(y * (w / 2) + x) * 2] = frame_pixel(x, y, 1);
                b->texture_uv[(y * (w / 2) + x) * 2 + 1] = frame_pixel(x, y, 2);
            }
    }
    queue_event(OnceFrameRender, eventID);
}

void *video_see_background_getRenderFun(void) { return (void *)video_render; }

/* ---- picture texture ---- */
static struct { unsigned char *texture; int width, height; } pictures[MAX_PICTURES];

float picture_texture_getDataSize(int *width, int *height)
{
    *width = frame_width;
    *height = frame_height;
    return (float)frame_width * frame_height * 4;
}

void picture_texture_createTexturePtr(void *texture, int texID, int w, int h)
{
    if (texID < 0 || texID >= MAX_PICTURES) return;
    pictures[texID].texture = texture;
    pictures[texID].width = w;
    pictures[texID].height = h;
}

static void picture_render(int texID)
{
    if (texID >= 0 && texID < MAX_PICTURES && pictures[texID].texture)
        write_bgra(pictures[texID].texture, pictures[texID].width, pictures[texID].height);
}

void *picture_texture_getRenderFun(void) { return (void *)picture_render; }

/* ---- camera calibration ---- */
static int calibration_ready;

void camera_calibration_service_init(int nImgW, int nImgH) { calibration_ready = 1; }

void camera_calibration_service_deinit(void) { calibration_ready = 0; }

void camera_calibration_service_calibration(void)
{
    queue_event(calibration_ready ? SuccessfulAuthentication : AuthenticationFailure, 0);
    queue_event(calibration_ready ? SuccessfulCalibration : CalibrationFailure, 0);
}
