/*
 * Stand-in for the USB PTZ camera and its vendor library FarEndControlLib.dll. It keeps the
 * plugged cameras in memory and talks back through the callbacks as the hardware does. The cameras
 * present at start come from FARENDCONTROL_CAMERAS: "id,pid,name[,zmin,zmax,zstep,zdef];...".
 * Numbers shared with the plugin: CameraPTZType (0..6), HID_FAREND (1..10), PNP events.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_CAMERAS 16
#define NAME_LEN 128
#define NO_MOVE -1
#define PAN_LEFT 0
#define PAN_RIGHT 1
#define TILT_UP 2
#define TILT_DOWN 3
#define RESET_PAN_TILT 6
#define HID_LOCAL 8
#define HID_REMOTE 9
#define DEVICE_ARRIVAL 0x8000
#define DEVICE_REMOVED 0x8004
#define DEVICE_TYPE_CAMERA 1

typedef void (*speaker_cb)(int event_id);
typedef void (*pnp_cb)(int event_type, int device_type, int device_id);
typedef void (*exit_cb)(int some);

typedef struct
{
    int id, pid;
    char name[NAME_LEN];
    int zmin, zmax, zstep, zdef, zoom;
    int pan, tilt, move;
    int remote;
} camera;

static camera cameras[MAX_CAMERAS];
static int camera_count = 0;
static int initialized = 0;
static speaker_cb on_speaker;
static pnp_cb on_pnp;
static exit_cb on_exit_message;

static camera *find_by_id(int id)
{
    for (int i = 0; i < camera_count; i++)
        if (cameras[i].id == id)
            return &cameras[i];
    return NULL;
}

static camera *find_by_pid(int pid)
{
    for (int i = 0; i < camera_count; i++)
        if (cameras[i].pid == pid)
            return &cameras[i];
    return NULL;
}

static camera *add_camera(int id, int pid, const char *name, int zmin, int zmax, int zstep, int zdef)
{
    if (camera_count == MAX_CAMERAS || find_by_id(id) != NULL)
        return NULL;
    camera *c = &cameras[camera_count++];
    memset(c, 0, sizeof(*c));
    c->id = id;
    c->pid = pid;
    strncpy(c->name, name, NAME_LEN - 1);
    c->zmin = zmin;
    c->zmax = zmax;
    c->zstep = zstep;
    c->zdef = zdef;
    c->zoom = zdef;
    c->move = NO_MOVE;
    return c;
}

/* "id,pid,name[,zmin,zmax,zstep,zdef]" entries separated by ';'; zoom defaults to 100..500 step 10. */
static void load_cameras(void)
{
    const char *spec = getenv("FARENDCONTROL_CAMERAS");
    camera_count = 0;
    if (spec == NULL)
        return;
    char *copy = strdup(spec), *save = NULL;
    for (char *entry = strtok_r(copy, ";", &save); entry != NULL; entry = strtok_r(NULL, ";", &save))
    {
        int id = 0, pid = 0, zmin = 100, zmax = 500, zstep = 10, zdef = 100;
        char name[NAME_LEN] = "";
        if (sscanf(entry, "%d,%d,%127[^,],%d,%d,%d,%d", &id, &pid, name, &zmin, &zmax, &zstep, &zdef) >= 3)
            add_camera(id, pid, name, zmin, zmax, zstep, zdef);
    }
    free(copy);
}

static void report_mode(camera *c)
{
    if (on_speaker != NULL)
        on_speaker((c->pid << 16) | (c->remote ? HID_REMOTE : HID_LOCAL));
}

/* A BSTR: the byte length in the 4 bytes before the UTF-16 text, which ends with a NUL. */
static uint16_t *make_bstr(const char *text)
{
    size_t len = strlen(text);
    uint32_t *block = malloc(4 + (len + 1) * 2);
    uint16_t *chars = (uint16_t *)(block + 1);
    block[0] = (uint32_t)(len * 2);
    for (size_t i = 0; i <= len; i++)
        chars[i] = (unsigned char)text[i];
    return chars;
}

static camera *ready_camera(int id)
{
    return initialized ? find_by_id(id) : NULL;
}

int Initialize(const uint16_t *module_path, speaker_cb speaker, pnp_cb pnp, exit_cb exit_message)
{
    (void)module_path;
    on_speaker = speaker;
    on_pnp = pnp;
    on_exit_message = exit_message;
    load_cameras();
    initialized = 1;
    return 0;
}

int Uninitialize(void)
{
    initialized = 0;
    on_speaker = NULL;
    on_pnp = NULL;
    on_exit_message = NULL;
    return 0;
}

int GetCameraDeviceCount(int *count)
{
    if (!initialized)
        return -1;
    *count = camera_count;
    return 0;
}

int GetCameraInfo(int index, int *device_id, uint16_t **name, int *pid)
{
    if (!initialized || index < 0 || index >= camera_count)
        return -1;
    *device_id = cameras[index].id;
    *pid = cameras[index].pid;
    *name = make_bstr(cameras[index].name);
    return 0;
}

static int step(camera *c, int type)
{
    switch (type)
    {
    case PAN_LEFT: c->pan--; return 0;
    case PAN_RIGHT: c->pan++; return 0;
    case TILT_UP: c->tilt++; return 0;
    case TILT_DOWN: c->tilt--; return 0;
    case RESET_PAN_TILT: c->pan = 0; c->tilt = 0; return 0;
    default: return -1;
    }
}

int MoveCamera(int device_id, int type)
{
    camera *c = ready_camera(device_id);
    return c == NULL ? -1 : step(c, type);
}

int StartMoveCamera(int device_id, int type)
{
    camera *c = ready_camera(device_id);
    if (c == NULL || type < PAN_LEFT || type > TILT_DOWN)
        return -1;
    c->move = type;
    return 0;
}

/* Ends the running move; the camera has then moved one step in its direction. */
int StopMoveCamera(int device_id, int type)
{
    camera *c = ready_camera(device_id);
    if (c == NULL)
        return -1;
    if (c->move != NO_MOVE)
        step(c, c->move);
    c->move = NO_MOVE;
    (void)type;
    return 0;
}

int GetZoomRange(int device_id, int *zmin, int *zmax, int *zstep, int *zdef)
{
    camera *c = ready_camera(device_id);
    if (c == NULL)
        return -1;
    *zmin = c->zmin;
    *zmax = c->zmax;
    *zstep = c->zstep;
    *zdef = c->zdef;
    return 0;
}

int GetZoom(int device_id, int *zoom)
{
    camera *c = ready_camera(device_id);
    if (c == NULL)
        return -1;
    *zoom = c->zoom;
    return 0;
}

int SetZoom(int device_id, int zoom)
{
    camera *c = ready_camera(device_id);
    if (c == NULL)
        return -1;
    c->zoom = zoom < c->zmin ? c->zmin : zoom > c->zmax ? c->zmax : zoom;
    return 0;
}

int GetCurrentFarEndControlStatus(int pid, int *remote)
{
    camera *c = initialized ? find_by_pid(pid) : NULL;
    if (c == NULL)
        return -1;
    *remote = c->remote;
    report_mode(c);
    return 0;
}

int SetCurrentFarEndControlStatus(int pid, int status)
{
    camera *c = initialized ? find_by_pid(pid) : NULL;
    if (c == NULL)
        return -1;
    (void)status;
    c->remote = !c->remote;
    report_mode(c);
    return 0;
}

int ResetDevice(void)
{
    return initialized ? 0 : -1;
}

/* ---- What a test does to the hardware ---- */

int PressFarEndButton(int device_id, int hid_code)
{
    camera *c = find_by_id(device_id);
    if (c == NULL || on_speaker == NULL)
        return -1;
    on_speaker((c->pid << 16) | hid_code);
    return 0;
}

int PlugCamera(int id, int pid, const char *name, int zmin, int zmax, int zstep, int zdef)
{
    if (add_camera(id, pid, name, zmin, zmax, zstep, zdef) == NULL)
        return -1;
    if (on_pnp != NULL)
        on_pnp(DEVICE_ARRIVAL, DEVICE_TYPE_CAMERA, id);
    return 0;
}

/* notify 0: the camera is gone but its removal never reaches the program. */
int UnplugCamera(int id, int notify)
{
    camera *c = find_by_id(id);
    if (c == NULL)
        return -1;
    *c = cameras[--camera_count];
    if (notify && on_pnp != NULL)
        on_pnp(DEVICE_REMOVED, DEVICE_TYPE_CAMERA, id);
    return 0;
}

int SendExitMessage(void)
{
    if (on_exit_message == NULL)
        return -1;
    on_exit_message(0);
    return 0;
}

int GetCameraPosition(int id, int *pan, int *tilt, int *move)
{
    camera *c = find_by_id(id);
    if (c == NULL)
        return -1;
    *pan = c->pan;
    *tilt = c->tilt;
    *move = c->move;
    return 0;
}
