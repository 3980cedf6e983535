/*
 * Stand-in for the HTS mouse driver DLL (hts.dll) and the mice behind it.
 * It is not the vendor driver: it simulates plugged-in mice in memory so that
 * WinMouse runs without a mouse. Each mouse keeps its own settings; a read
 * returns what was last written, hts_set_default restores its defaults.
 *
 * The mice plugged in come from HTS_STUB_DEVICES: hex PIDs, comma-separated,
 * a 'w' suffix for a wireless one (default "5408w,5917").
 * Struct layouts follow src/Models/MouseParams.cs and NativeDriver.cs.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VID 0x33E4
#define MAX_MICE 16
#define MAX_HANDLES 64

typedef struct { int code, wl_pid, wr_pid, device_type; } HtsInit;
typedef struct { uint32_t rf_id; } HtsRfId;
typedef struct { int v1, v2, v3, v4, v5, v6, sensor_type; } HtsVersion;
typedef struct { unsigned char charging; int percent; } HtsBattery;
typedef struct { int dpi_level, dpi_cur; uint16_t dpis[7]; uint16_t dpisY[7]; uint32_t colors[7]; } HtsDpiColor;
typedef struct { unsigned char dc_bef, dc_aft, up_bef, up_aft, scroll_debounce, scroll_rate, scroll_mode; } HtsDebounce;
typedef struct { int angle; } HtsAngle;
typedef struct { int state; } HtsConnectState;
typedef struct { uint16_t sleep_time; } HtsSleep;

typedef struct {
    HtsDpiColor dpi;
    HtsDebounce debounce;
    HtsAngle angle;
    HtsSleep sleep;
    int lod, rate, motion_sync, sensor_angle;
} Settings;

typedef struct {
    unsigned short pid;
    int wireless;
    uint32_t rfid;
    char path[128];
    HtsBattery battery;
    int awake;
    Settings settings;
} Mouse;

static Mouse mice[MAX_MICE];
static int mouse_count = -1;
static int handles[MAX_HANDLES]; /* handle i+1 -> mouse index + 1, 0 when free */
static intptr_t current_handle;

static Settings defaults(void)
{
    static const uint16_t stages[7] = { 400, 800, 1600, 3200, 6400, 12800, 26000 };
    Settings s;
    memset(&s, 0, sizeof s);
    s.dpi.dpi_level = 5;
    s.dpi.dpi_cur = 2;
    for (int i = 0; i < 7; i++) {
        s.dpi.dpis[i] = s.dpi.dpisY[i] = stages[i];
        s.dpi.colors[i] = 0xFF0000u >> (i * 3);
    }
    s.debounce = (HtsDebounce){ 4, 35, 5, 10, 8, 0, 'A' };
    s.sleep.sleep_time = 10;
    s.lod = 1;
    s.rate = 1000;
    return s;
}

static void add_mouse(unsigned short pid, int wireless)
{
    Mouse *m = &mice[mouse_count];
    memset(m, 0, sizeof *m);
    m->pid = pid;
    m->wireless = wireless;
    m->rfid = 0xA1000000u | ((uint32_t)pid << 4) | (uint32_t)mouse_count;
    snprintf(m->path, sizeof m->path,
             "\\\\?\\hid#vid_%04x&pid_%04x&mi_02#%d&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
             VID, pid, mouse_count);
    m->battery.percent = 90 - 10 * mouse_count;
    m->battery.charging = !wireless;
    m->awake = 1;
    m->settings = defaults();
    mouse_count++;
}

static void plug_in(void)
{
    if (mouse_count >= 0)
        return;
    mouse_count = 0;
    const char *env = getenv("HTS_STUB_DEVICES");
    char list[256];
    snprintf(list, sizeof list, "%s", env ? env : "5408w,5917");
    for (char *item = strtok(list, ", "); item && mouse_count < MAX_MICE; item = strtok(NULL, ", ")) {
        char *end;
        unsigned long pid = strtoul(item, &end, 16);
        if (end != item && pid > 0 && pid <= 0xFFFF)
            add_mouse((unsigned short)pid, *end == 'w' || *end == 'W');
    }
}

static Mouse *current(void)
{
    if (current_handle < 1 || current_handle > MAX_HANDLES || !handles[current_handle - 1])
        return NULL;
    return &mice[handles[current_handle - 1] - 1];
}

int hts_enum_device(int index, unsigned short vid, unsigned short *pid, char *path, int size)
{
    plug_in();
    if (vid != VID || index < 0 || index >= mouse_count)
        return 0;
    *pid = mice[index].pid;
    snprintf(path, (size_t)size, "%s", mice[index].path);
    return 1;
}

intptr_t hts_open(const char *path)
{
    plug_in();
    for (int m = 0; path && m < mouse_count; m++) {
        if (strcmp(path, mice[m].path) != 0)
            continue;
        for (int h = 0; h < MAX_HANDLES; h++) {
            if (!handles[h]) {
                handles[h] = m + 1;
                return h + 1;
            }
        }
    }
    return 0;
}

void hts_close(intptr_t handle)
{
    if (handle >= 1 && handle <= MAX_HANDLES)
        handles[handle - 1] = 0;
}

void SetDeviceHandle(intptr_t handle) { current_handle = handle; }
/* The stand-in reaches every mouse the same way, wired or through a receiver. */
void SetWirelessState(int wireless) { (void)wireless; }

int hts_get_init(HtsInit *v)
{
    Mouse *m = current();
    if (!m)
        return 0;
    v->code = 0;
    v->wl_pid = m->wireless ? m->pid : 0;
    v->wr_pid = m->wireless ? 0 : m->pid;
    v->device_type = m->wireless;
    return 1;
}

int hts_get_rfid(HtsRfId *v)
{
    Mouse *m = current();
    if (m)
        v->rf_id = m->rfid;
    return m != NULL;
}

int hts_get_version(HtsVersion *v)
{
    Mouse *m = current();
    if (m)
        *v = (HtsVersion){ 1, 0, m->pid & 0xFF, 0, 0, 0, 1 };
    return m != NULL;
}

int hts_get_battery(HtsBattery *v)
{
    Mouse *m = current();
    if (m)
        *v = m->battery;
    return m != NULL;
}

int hts_get_connect_state(HtsConnectState *v)
{
    Mouse *m = current();
    if (m)
        v->state = m->awake;
    return m != NULL;
}

/* get != 0 reads the mouse's value into *v, get == 0 writes *v to the mouse */
#define SET_GET(name, type, field)                                  \
    int name(int get, type *v)                                      \
    {                                                               \
        Mouse *m = current();                                       \
        if (!m)                                                     \
            return 0;                                               \
        if (get)                                                    \
            *v = m->settings.field;                                 \
        else                                                        \
            m->settings.field = *v;                                 \
        return 1;                                                   \
    }

SET_GET(hts_set_get_dpi, HtsDpiColor, dpi)
SET_GET(hts_set_get_debounce, HtsDebounce, debounce)
SET_GET(hts_set_get_lod, int, lod)
SET_GET(hts_set_get_angle, HtsAngle, angle)
SET_GET(hts_set_get_rate, int, rate)
SET_GET(hts_set_get_sleep, HtsSleep, sleep)
SET_GET(hts_set_get_motion_sync, int, motion_sync)
SET_GET(hts_set_get_sensor_angle, int, sensor_angle)

int hts_set_default(void)
{
    Mouse *m = current();
    if (m)
        m->settings = defaults();
    return m != NULL;
}
