/* Stand-in for Windows' USB stack with simulated Zio-Link spectrometers behind it, so that the project runs on Linux.
 * It exports the functions of setupapi.dll, kernel32.dll and winusb.dll that WinUsbInterface imports, with their
 * Windows signatures, sets errno to the Win32 error of a failing call, and answers the commands that
 * ZioSpectrometer.cs sends as a device would, from each device's state. It is neither Windows nor the device.
 * Devices: ZIOLINK_DEVICES="PID:SERIAL:FIRMWARE ...", e.g. "0101:ZL1001:4.3.1.2"; unset, one device 0101:ZL000001:4.3.1.2. */
#include <ctype.h>
#include <errno.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint32_t DWORD;
typedef int BOOL;
typedef uint8_t UCHAR;
typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int PipeType; UCHAR PipeId; uint16_t MaximumPacketSize; UCHAR Interval; } WINUSB_PIPE_INFORMATION;

#define INVALID_HANDLE_VALUE ((void *)-1)
#define FAIL(error) do { errno = (error); return 0; } while (0)
#define FAIL_HANDLE(error) do { errno = (error); return INVALID_HANDLE_VALUE; } while (0)
enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_SHARING_VIOLATION = 32, ERROR_INVALID_PARAMETER = 87,
       ERROR_INSUFFICIENT_BUFFER = 122, ERROR_NO_MORE_ITEMS = 259, ERROR_INVALID_USER_BUFFER = 1784 };

static const GUID ZIOLINK_GUID = { 0x34EC51E0, 0x5052, 0x462B, { 0xA5, 0xA7, 0x5D, 0xC0, 0xAF, 0x78, 0x4A, 0x71 } };
static const char *MANUFACTURER = "Zio-Link", *PRODUCT = "Zio-Link Spectrometer";

/* the simulated spectrometer */
#define PIXELS 2048
#define HEADER 64
#define SPECTRUM (HEADER + 4 * PIXELS)
#define SLOTS 10
#define USER_DATA_MAX 1024
#define DAY 864000000.0 /* device clock in 0.1 ms */

#pragma pack(push, 1)
typedef struct {
    uint32_t exposure, averaging, time, date;
    float load_level, temperature;
    uint16_t pixels;
    uint8_t format, version;
    uint16_t exposure_settings, processing;
    char name[24];
    float dark_avg, readout_noise;
} header;
#pragma pack(pop)

/* settings of the command families Get 0x10xx, Set 0x11xx, Min 0x12xx, Max 0x13xx; families: bit n for 0x1n00 */
typedef struct { int value, min, max, families; } setting;
enum { EXPOSURE = 0x00, AVERAGING = 0x01, GAIN = 0x0D, SUBTRACT_DARK = 0x0E, UNIT = 0x0F, SETTINGS };
static const setting DEFAULTS[SETTINGS] = {
    [EXPOSURE] = { 100000, 10, 60000000, 15 }, [AVERAGING] = { 1, 1, 1000, 11 }, [0x02] = { 0, 0, 1, 3 } /* aux voltage */,
    [0x04] = { 0, 0, 0x1FF, 3 } /* trigger configuration */, [0x05] = { 0, 0, 1000000, 15 } /* trigger delay */,
    [0x06] = { 0, 0, 1, 3 } /* trigger enable */, [0x08] = { 0, 0, 1, 3 } /* LEDs off */, [0x09] = { 0, 0, 1, 3 } /* auto-exposure */,
    [0x0A] = { 200000, 1000, 10000000, 7 } /* auto-exposure time */, [GAIN] = { 0, 0, 3, 11 },
    [SUBTRACT_DARK] = { 0, 0, 1, 3 }, [UNIT] = { 0, 0, 5, 3 },
};
static const char *UNIT_NAMES[] = { "counts", "counts/ms", "T", "R", "A", "calibrated" };
static const float WAVELENGTH_COEFFICIENTS[4] = { 200.0f, 0.4f, -2e-5f, 1e-9f };

typedef struct {
    char path[128], serial[32];
    int pid, open;
    uint32_t firmware;
    setting settings[SETTINGS];
    double boot, start, clock, clock_set; /* clock: device time at clock_set */
    int requested, taken;
    uint8_t *slots[SLOTS];
    int slot_length[SLOTS];
    uint8_t user_data[USER_DATA_MAX];
    int user_data_length;
    uint8_t reply[4 + SPECTRUM];
    int reply_length;
} device;

static device devices[8];
static int device_count = -1;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}

static int value(device *d, int id) { return d->settings[id].value; }

/* seconds per spectrum */
static double period(device *d) { return value(d, EXPOSURE) * 1e-6 * value(d, AVERAGING); }

/* device time in 0.1 ms at time t of now() */
static double device_clock(device *d, double t) { return d->clock + (t - d->clock_set) * 1e4; }

/* sensor warming up after power-on */
static float temperature(device *d) { return 25.0f + 5.0f * (float)(1 - exp((d->boot - now()) / 600)); }

/* firmware below 4.2.7 numbers the calibration slots from FactoryDark on two lower */
static int old_slots(device *d) { return d->firmware < 0x04020700; }
static int dark_slot(device *d) { return 5 - 2 * old_slots(d); }

static float *slot_values(device *d, int slot, int *error, int missing)
{
    if (!d->slots[slot]) *error = missing;
    else if (d->slot_length[slot] != SPECTRUM) *error = 0x0B01;
    return *error ? NULL : (float *)(d->slots[slot] + HEADER);
}

/* kind 0: dark part, 1: whole spectrum with dark subtracted as set, 2: measured spectrum with all processing set.
 * Writes header and values to out at device time clock; returns 0 or the processing error. */
static int make_spectrum(device *d, int kind, double clock, uint8_t *out)
{
    header h = { value(d, EXPOSURE), value(d, AVERAGING), (uint32_t)fmod(clock, DAY), (uint32_t)(clock / DAY), 0,
                 temperature(d), PIXELS, 0, 0, value(d, GAIN), 0 };
    float v[PIXELS], dark_sum = 0, max = 0, noise = 3.0f, *cal;
    double ms = value(d, EXPOSURE) * 1e-3;
    int error = 0, unit = kind == 2 ? value(d, UNIT) : 0;
    if (d->firmware < 0x04000701) h.time = (uint32_t)((now() - d->boot) * 1e3); /* system tick before date/time support */
    for (int i = 0; i < PIXELS; i++) {
        float dark = 1000.0f + 0.02f * ms + 2 * (i % 7), x = (i - 1024) / 400.0f;
        float signal = kind ? 20.0f * ms * (1 << value(d, GAIN)) * expf(-x * x) : 0, sum = 0;
        for (int a = 0; a < value(d, AVERAGING); a++)
            sum += fminf(dark + signal + noise * (rand() / (float)RAND_MAX - 0.5f) * 3.46f, 65535.0f);
        v[i] = sum / value(d, AVERAGING);
        dark_sum += dark;
        max = fmaxf(max, v[i]);
    }
    h.load_level = max / 65535.0f;
    h.dark_avg = dark_sum / PIXELS;
    h.readout_noise = noise;
    if (kind && value(d, SUBTRACT_DARK)) {
        if (!(cal = slot_values(d, dark_slot(d), &error, 0x0B02))) return error;
        for (int i = 0; i < PIXELS; i++) v[i] -= cal[i];
        h.processing |= 1;
    }
    if (unit == 1)
        for (int i = 0; i < PIXELS; i++) v[i] /= ms;
    else if (unit >= 2 && unit <= 4) {
        if (!(cal = slot_values(d, dark_slot(d) + 2, &error, 0x0B03))) return error;
        for (int i = 0; i < PIXELS; i++) v[i] = unit == 4 ? -log10f(v[i] / cal[i]) : v[i] / cal[i];
        h.processing |= 2;
    } else if (unit == 5) {
        if (!(cal = slot_values(d, dark_slot(d) + 1, &error, 0x0B04))) return error;
        for (int i = 0; i < PIXELS; i++) v[i] *= cal[i];
        h.processing |= 4;
    }
    const char *names[] = { "Dark", "Reference", "Spectrum" };
    strcpy(h.name, names[kind]);
    strcpy(h.name + strlen(names[kind]) + 1, UNIT_NAMES[unit]);
    memcpy(out, &h, HEADER);
    memcpy(out + HEADER, v, sizeof v);
    return 0;
}

/* stores a copy of length bytes of data in a calibration slot; length 0 empties it */
static void set_slot(device *d, int slot, const void *data, int length)
{
    free(d->slots[slot]);
    d->slots[slot] = length > 0 ? memcpy(malloc(length), data, length) : NULL;
    d->slot_length[slot] = length;
}

static int take_calibration(device *d, int kind, int slot)
{
    uint8_t spectrum[SPECTRUM];
    int error = make_spectrum(d, kind, device_clock(d, now()), spectrum);
    if (!error) set_slot(d, slot, spectrum, SPECTRUM);
    return error;
}

static int spectra_ready(device *d, double t)
{
    double done = (t - d->start) / period(d);
    return done < d->requested ? (int)done : d->requested;
}

static uint32_t get32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* answers one message: reply code followed by the reply's data */
static void command(device *d, const uint8_t *message, int length)
{
    uint32_t cmd = get32(message), parameter = length >= 8 ? get32(message + 4) : 0, code = 0;
    uint8_t *data = d->reply + 4;
    int n = 0, id = cmd & 0xFF, family = (cmd >> 8) - 0x10, old = old_slots(d), slot = cmd - 0x4006;
    double t = now();
#define REPLY(value) do { __typeof__(value) v = (value); memcpy(data, &v, n = 4); } while (0)
#define REPLY_STRING(s) (strcpy((char *)data, s), n = (int)strlen(s) + 1)

    if (family >= 0 && family <= 3 && id < SETTINGS && (d->settings[id].families >> family & 1)) {
        setting *s = &d->settings[id];
        if (family == 1 && (length < 8 || (int)parameter < s->min || (int)parameter > s->max)) code = 0x0200;
        else if (family == 1) s->value = parameter;
        else REPLY(family == 0 ? s->value : family == 2 ? s->min : s->max);
    } else if (cmd >= 0x201C && cmd <= 0x201F) {
        REPLY(WAVELENGTH_COEFFICIENTS[cmd - 0x201C]);
    } else if (slot >= 0 && slot < SLOTS - 3 * old) {
        if (d->slots[slot]) memcpy(data, d->slots[slot], n = d->slot_length[slot]);
    } else if (slot >= 0x100 && slot < 0x100 + SLOTS - 3 * old) {
        slot -= 0x100; /* calibration spectrum written as sent; factory slots need a passcode, and none is accepted */
        if (slot < dark_slot(d)) code = 0x0600;
        else set_slot(d, slot, message + 4, length - 4);
    } else switch (cmd) {
    case 0x0000: case 0x0001: case 0x0005: case 0x00FF: /* reset, standby, cancel, bootloader: exposure stopped */
        d->requested = d->taken = 0;
        break;
    case 0x0004: d->requested = parameter; d->taken = 0; d->start = t; break;
    case 0x0006: code = take_calibration(d, 0, dark_slot(d)); break;
    case 0x0007: code = take_calibration(d, 1, dark_slot(d) + 2); break;
    case 0x0008: set_slot(d, dark_slot(d), d->slots[dark_slot(d) - 2], d->slot_length[dark_slot(d) - 2]); break;
    case 0x0009: set_slot(d, dark_slot(d) + 1, d->slots[dark_slot(d) - 1], d->slot_length[dark_slot(d) - 1]); break;
    case 0x2000: {
        char id_string[32];
        snprintf(id_string, sizeof id_string, "VID_354F&PID_%04X", d->pid);
        REPLY_STRING(id_string);
        break;
    }
    case 0x2001: REPLY_STRING(d->serial); break;
    case 0x2002: REPLY_STRING(MANUFACTURER); break;
    case 0x2003: REPLY_STRING(PRODUCT); break;
    case 0x2004: REPLY(0x01020000); break; /* hardware version 1.2.0.0 */
    case 0x2005: REPLY(d->firmware); break;
    case 0x2007: REPLY(PIXELS); break;
    case 0x2014: REPLY(USER_DATA_MAX); break;
    case 0x3000: { /* TakingSpectrum or Idle, ready spectra in bits 8-23 */
        int ready = spectra_ready(d, t);
        REPLY((ready < d->requested ? 2 : 0) | (ready - d->taken) << 8);
        break;
    }
    case 0x3001: REPLY(temperature(d)); break;
    case 0x3003: REPLY((uint32_t)((t - d->boot) * 1e3)); break;
    case 0x3008: REPLY(5.0f); break; /* supply voltage */
    case 0x4000:
        if (spectra_ready(d, t) <= d->taken) code = 0x0400;
        else {
            double done = d->start + ++d->taken * period(d);
            if (!(code = make_spectrum(d, 2, device_clock(d, done), data))) n = SPECTRUM;
        }
        break;
    case 0x4003: memcpy(data, d->user_data, n = d->user_data_length); break;
    case 0x4103:
        if (length - 4 > USER_DATA_MAX) code = 0x0200;
        else memcpy(d->user_data, message + 4, d->user_data_length = length - 4);
        break;
    case 0x4105: d->clock = get32(message + 8) * DAY + parameter; d->clock_set = t; break;
    default: code = 0x0100;
    }
    memcpy(d->reply, &code, 4);
    d->reply_length = code ? 4 : 4 + n;
}

static void init(void)
{
    if (device_count >= 0) return;
    const char *list = getenv("ZIOLINK_DEVICES");
    char entries[1024], *entry, *rest;
    snprintf(entries, sizeof entries, "%s", list ? list : "0101:ZL000001:4.3.1.2");
    device_count = 0;
    for (entry = strtok_r(entries, " ", &rest); entry && device_count < 8; entry = strtok_r(NULL, " ", &rest)) {
        device *d = &devices[device_count];
        unsigned v[4];
        if (sscanf(entry, "%x:%31[^:]:%u.%u.%u.%u", (unsigned *)&d->pid, d->serial, &v[0], &v[1], &v[2], &v[3]) != 6) continue;
        d->firmware = v[0] << 24 | v[1] << 16 | v[2] << 8 | v[3];
        int n = snprintf(d->path, sizeof d->path, "\\\\?\\usb#vid_354f&pid_%04x#", d->pid);
        for (char *s = d->serial; *s; s++) d->path[n++] = (char)tolower(*s);
        strcpy(d->path + n, "#{34ec51e0-5052-462b-a5a7-5dc0af784a71}");
        memcpy(d->settings, DEFAULTS, sizeof DEFAULTS);
        d->boot = d->clock_set = now();
        take_calibration(d, 0, dark_slot(d) - 2); /* factory dark spectrum */
        device_count++;
    }
}

/* Windows side */
static int device_lists[2]; /* device information sets: [1] lists the Zio-Link interfaces, [0] none */

void *SetupDiGetClassDevsW(const GUID *ClassGuid, const WCHAR *Enumerator, void *hwndParent, DWORD Flags)
{
    init();
    return &device_lists[memcmp(ClassGuid, &ZIOLINK_GUID, sizeof(GUID)) == 0];
}

BOOL SetupDiEnumDeviceInterfaces(void *DeviceInfoSet, void *DeviceInfoData, const GUID *InterfaceClassGuid, DWORD MemberIndex,
                                 SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    if (DeviceInterfaceData->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA)) FAIL(ERROR_INVALID_USER_BUFFER);
    if (DeviceInfoSet != &device_lists[1] || (int)MemberIndex >= device_count) FAIL(ERROR_NO_MORE_ITEMS);
    DeviceInterfaceData->InterfaceClassGuid = ZIOLINK_GUID;
    DeviceInterfaceData->Flags = 1; /* SPINT_ACTIVE */
    DeviceInterfaceData->Reserved = MemberIndex;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *DeviceInfoSet, SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData, void *DeviceInterfaceDetailData,
                                      DWORD DeviceInterfaceDetailDataSize, DWORD *RequiredSize, void *DeviceInfoData)
{
    const char *path = devices[DeviceInterfaceData->Reserved].path;
    DWORD size = 4 + 2 * (strlen(path) + 1);
    if (RequiredSize) *RequiredSize = size;
    if (!DeviceInterfaceDetailData || DeviceInterfaceDetailDataSize < size) FAIL(ERROR_INSUFFICIENT_BUFFER);
    if (*(DWORD *)DeviceInterfaceDetailData != (sizeof(void *) == 8 ? 8 : 6)) FAIL(ERROR_INVALID_USER_BUFFER);
    WCHAR *out = (WCHAR *)((char *)DeviceInterfaceDetailData + 4);
    do *out++ = (WCHAR)*path; while (*path++);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *DeviceInfoSet) { return 1; }

void *CreateFileW(const WCHAR *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
                  DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, void *hTemplateFile)
{
    char name[128];
    int n = 0;
    while (n < 127 && lpFileName[n]) name[n] = (char)lpFileName[n], n++;
    name[n] = 0;
    init();
    for (device *d = devices; d < devices + device_count; d++) {
        if (strcasecmp(d->path, name)) continue;
        if (d->open) FAIL_HANDLE(ERROR_SHARING_VIOLATION); /* WinUSB devices are opened by one handle at a time */
        d->open = 1;
        return d;
    }
    FAIL_HANDLE(ERROR_FILE_NOT_FOUND);
}

static device *opened(void *handle)
{
    device *d = handle;
    if (d < devices || d >= devices + device_count || !d->open) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    return d;
}

BOOL CloseHandle(void *hObject)
{
    device *d = opened(hObject);
    if (!d) return 0;
    d->open = 0;
    return 1;
}

BOOL WinUsb_Initialize(void *DeviceHandle, void **InterfaceHandle)
{
    return (*InterfaceHandle = opened(DeviceHandle)) != NULL;
}

BOOL WinUsb_Free(void *InterfaceHandle) { return 1; }

BOOL WinUsb_GetDescriptor(void *InterfaceHandle, UCHAR DescriptorType, UCHAR Index, uint16_t LanguageID, UCHAR *Buffer,
                          DWORD BufferLength, DWORD *LengthTransferred)
{
    device *d = opened(InterfaceHandle);
    if (!d) return 0;
    UCHAR descriptor[255] = { 4, 3, 0x09, 0x04 }; /* string descriptor 0: language en-US */
    const char *strings[] = { MANUFACTURER, PRODUCT, d->serial };
    if (DescriptorType == 1 && Index == 0) {
        UCHAR device_descriptor[18] = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0x4F, 0x35, (UCHAR)d->pid, (UCHAR)(d->pid >> 8), 0x00, 0x01, 1, 2, 3, 1 };
        memcpy(descriptor, device_descriptor, 18);
    } else if (DescriptorType == 3 && Index >= 1 && Index <= 3) {
        const char *s = strings[Index - 1];
        descriptor[0] = (UCHAR)(2 + 2 * strlen(s));
        for (int i = 0; s[i]; i++) descriptor[2 + 2 * i] = s[i], descriptor[3 + 2 * i] = 0;
    } else if (DescriptorType != 3 || Index != 0)
        FAIL(ERROR_INVALID_PARAMETER);
    *LengthTransferred = descriptor[0] < BufferLength ? descriptor[0] : BufferLength;
    memcpy(Buffer, descriptor, *LengthTransferred);
    return 1;
}

BOOL WinUsb_QueryInterfaceSettings(void *InterfaceHandle, UCHAR AlternateInterfaceNumber, UCHAR *UsbAltInterfaceDescriptor)
{
    const UCHAR descriptor[9] = { 9, 4, 0, 0, 2, 0xFF, 0, 0, 0 }; /* one vendor-specific interface with two endpoints */
    if (!opened(InterfaceHandle)) return 0;
    if (AlternateInterfaceNumber != 0) FAIL(ERROR_NO_MORE_ITEMS);
    memcpy(UsbAltInterfaceDescriptor, descriptor, 9);
    return 1;
}

BOOL WinUsb_QueryPipe(void *InterfaceHandle, UCHAR AlternateInterfaceNumber, UCHAR PipeIndex, WINUSB_PIPE_INFORMATION *PipeInformation)
{
    if (!opened(InterfaceHandle)) return 0;
    if (AlternateInterfaceNumber != 0 || PipeIndex > 1) FAIL(ERROR_NO_MORE_ITEMS);
    PipeInformation->PipeType = 2; /* UsbdPipeTypeBulk */
    PipeInformation->PipeId = PipeIndex ? 0x81 : 0x01;
    PipeInformation->MaximumPacketSize = 512;
    PipeInformation->Interval = 0;
    return 1;
}

BOOL WinUsb_WritePipe(void *InterfaceHandle, UCHAR PipeID, const UCHAR *Buffer, DWORD BufferLength, DWORD *LengthTransferred, void *Overlapped)
{
    device *d = opened(InterfaceHandle);
    if (!d) return 0;
    if (PipeID != 0x01 || BufferLength < 4) FAIL(ERROR_INVALID_PARAMETER);
    command(d, Buffer, BufferLength);
    *LengthTransferred = BufferLength;
    return 1;
}

BOOL WinUsb_ReadPipe(void *InterfaceHandle, UCHAR PipeID, UCHAR *Buffer, DWORD BufferLength, DWORD *LengthTransferred, void *Overlapped)
{
    device *d = opened(InterfaceHandle);
    if (!d) return 0;
    if (PipeID != 0x81) FAIL(ERROR_INVALID_PARAMETER);
    *LengthTransferred = (DWORD)d->reply_length < BufferLength ? (DWORD)d->reply_length : BufferLength;
    memcpy(Buffer, d->reply, *LengthTransferred);
    d->reply_length = 0; /* no reply pending: the next read transfers nothing */
    return 1;
}
