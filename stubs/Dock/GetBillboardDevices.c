/* Stand-in for the dock's GetBillboardDevices.dll: lists the attached docks from the device file (DOCK_DEVICE_FILE). */
/* A dock counts as attached while the machine file (WMI_REPOSITORY) holds its billboard device (DeviceID = its "Billboard"). */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <ctype.h>

#define MAX_DOCKS 5

/* The record as 003 DockDetection.DockDeviceInDLL declares it: sequential, Unicode ByValTStr. */
typedef struct {
    uint16_t MachineType[100];
    uint16_t SerialNumber[25];
    int32_t FWVersion;
    int32_t idVendor;
    int32_t idProduct;
    uint16_t ContainerID[40];
    uint16_t LANFriendlyName[50];
    uint16_t DockId[25];
} DockDeviceInDLL;

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(n + 1);
    if (buf && fread(buf, 1, n, f) != (size_t)n) { free(buf); buf = NULL; }
    if (buf) buf[n] = 0;
    fclose(f);
    return buf;
}

static const char *env_or(const char *name, const char *fallback)
{
    const char *v = getenv(name);
    return (v && *v) ? v : fallback;
}

/* ---- a small JSON reader: enough for the device file (objects, arrays, strings, numbers, literals) ---- */
static const char *ws(const char *p) { while (*p && isspace((unsigned char)*p)) p++; return p; }

/* Reads a JSON string at p (on its opening quote) into out (UTF-8, unescaped); returns the position after it. */
static const char *read_string(const char *p, char *out, size_t cap)
{
    size_t n = 0;
    if (*p != '"') return NULL;
    for (p++; *p && *p != '"'; p++) {
        char c = *p;
        if (c == '\\') {
            p++;
            switch (*p) {
            case 'n': c = '\n'; break;
            case 't': c = '\t'; break;
            case 'r': c = '\r'; break;
            case 'b': c = '\b'; break;
            case 'f': c = '\f'; break;
            case 'u': {
                unsigned cp = 0;
                if (sscanf(p + 1, "%4x", &cp) != 1) return NULL;
                p += 4;
                if (cp < 0x80) c = (char)cp;
                else if (cp < 0x800) { if (out && n + 1 < cap) out[n++] = (char)(0xC0 | (cp >> 6)); c = (char)(0x80 | (cp & 0x3F)); }
                else { if (out && n + 2 < cap) { out[n++] = (char)(0xE0 | (cp >> 12)); out[n++] = (char)(0x80 | ((cp >> 6) & 0x3F)); } c = (char)(0x80 | (cp & 0x3F)); }
                break;
            }
            case 0: return NULL;
            default: c = *p; break; /* \" \\ \/ */
            }
        }
        if (out && n + 1 < cap) out[n++] = c;
    }
    if (*p != '"') return NULL;
    if (out && cap) out[n] = 0;
    return p + 1;
}

/* Skips one JSON value at p; returns the position after it, or NULL when malformed. */
static const char *skip_value(const char *p)
{
    p = ws(p);
    if (*p == '"') return read_string(p, NULL, 0);
    if (*p == '{' || *p == '[') {
        char close = *p == '{' ? '}' : ']';
        p = ws(p + 1);
        if (*p == close) return p + 1;
        for (;;) {
            if (close == '}') {
                p = read_string(ws(p), NULL, 0);
                if (!p) return NULL;
                p = ws(p);
                if (*p != ':') return NULL;
                p++;
            }
            p = skip_value(p);
            if (!p) return NULL;
            p = ws(p);
            if (*p == ',') { p++; continue; }
            if (*p == close) return p + 1;
            return NULL;
        }
    }
    if (!*p) return NULL;
    while (*p && !strchr(",}] \t\r\n", *p)) p++;
    return p;
}

/* Finds the value of key in the object at p (on '{'); returns its position, or NULL. */
static const char *find_key(const char *p, const char *key)
{
    char name[64];
    p = ws(p);
    if (*p != '{') return NULL;
    p = ws(p + 1);
    while (*p == '"') {
        p = read_string(p, name, sizeof name);
        if (!p) return NULL;
        p = ws(p);
        if (*p != ':') return NULL;
        p = ws(p + 1);
        if (strcmp(name, key) == 0) return p;
        p = skip_value(p);
        if (!p) return NULL;
        p = ws(p);
        if (*p == ',') p = ws(p + 1);
    }
    return NULL;
}

static void get_string(const char *obj, const char *key, char *out, size_t cap)
{
    const char *v = find_key(obj, key);
    out[0] = 0;
    if (v && *v == '"') read_string(v, out, cap);
}

/* UTF-8 to the record's UTF-16 field, cut to cap - 1 characters as ByValTStr reads it. */
static void put_utf16(uint16_t *dst, size_t cap, const char *s)
{
    size_t n = 0;
    const unsigned char *u = (const unsigned char *)s;
    while (*u && n + 1 < cap) {
        unsigned cp = *u++;
        if (cp >= 0xE0 && u[0] && u[1]) { cp = ((cp & 0x0F) << 12) | ((u[0] & 0x3F) << 6) | (u[1] & 0x3F); u += 2; }
        else if (cp >= 0xC0 && u[0]) { cp = ((cp & 0x1F) << 6) | (u[0] & 0x3F); u += 1; }
        dst[n++] = (uint16_t)cp;
    }
    while (n < cap) dst[n++] = 0;
}

/* The four-character machine type: the whole value, or the four characters after " - " in "Name - 40XX". */
static void machine_type_key(const char *machineType, char key[5])
{
    const char *dash = strstr(machineType, " - ");
    const char *src = (strlen(machineType) > 4 && dash) ? dash + 3 : machineType;
    snprintf(key, 5, "%.4s", src);
}

static int in_filter(const char *filter, const char *key)
{
    char buf[1024];
    snprintf(buf, sizeof buf, "%s", filter ? filter : "");
    for (char *save = NULL, *t = strtok_r(buf, ";", &save); t; t = strtok_r(NULL, ";", &save)) {
        while (isspace((unsigned char)*t)) t++;
        if (strcasecmp(t, key) == 0) return 1;
    }
    return 0;
}

/* True when the machine file holds a device whose "DeviceID" is the billboard id (JSON doubles each backslash). */
static int attached(const char *machine, const char *billboard)
{
    char esc[512];
    size_t n = 0;
    if (!machine || !*billboard) return 0;
    esc[n++] = '"';
    for (const char *s = billboard; *s && n + 3 < sizeof esc; s++) {
        if (*s == '\\') esc[n++] = '\\';
        esc[n++] = *s;
    }
    esc[n++] = '"';
    esc[n] = 0;
    for (const char *hit = strcasestr(machine, esc); hit; hit = strcasestr(hit + 1, esc)) {
        const char *q = hit - 1;
        while (q > machine && isspace((unsigned char)*q)) q--;
        if (*q != ':') continue;
        q--;
        while (q > machine && isspace((unsigned char)*q)) q--;
        if (q - machine >= 9 && strncasecmp(q - 9, "\"DeviceID\"", 10) == 0) return 1;
    }
    return 0;
}

/* "1.2.34" (the dock's version string) to the firmware word 0x1234 that callers print with X4. */
static int32_t fw_word(const char *version)
{
    char hex[16];
    size_t n = 0;
    for (const char *s = version; *s && n + 1 < sizeof hex; s++)
        if (isxdigit((unsigned char)*s)) hex[n++] = *s;
    hex[n] = 0;
    return (int32_t)strtol(hex, NULL, 16);
}

int FindDevices(const char *filter, DockDeviceInDLL *pDockDevice, int *count)
{
    char *devices = read_file(env_or("DOCK_DEVICE_FILE", "/usr/share/Evritra/DockStandIn/dock-devices.json"));
    char *machine = read_file(env_or("WMI_REPOSITORY", "/usr/share/wmi-repository/repository.json"));
    int found = 0;
    const char *p = devices ? find_key(devices, "docks") : NULL;

    if (p && *p == '[') {
        p = ws(p + 1);
        while (*p == '{' && found < MAX_DOCKS) {
            char machineType[128], key[5], billboard[256], text[128];
            get_string(p, "MachineType", machineType, sizeof machineType);
            get_string(p, "Billboard", billboard, sizeof billboard);
            machine_type_key(machineType, key);
            if (in_filter(filter, key) && attached(machine, billboard)) {
                DockDeviceInDLL *d = &pDockDevice[found++];
                put_utf16(d->MachineType, 100, machineType);
                get_string(p, "SerialNumber", text, sizeof text); put_utf16(d->SerialNumber, 25, text);
                get_string(p, "FWVersion", text, sizeof text); d->FWVersion = fw_word(text);
                get_string(p, "idVendor", text, sizeof text); d->idVendor = (int32_t)strtol(text, NULL, 16);
                get_string(p, "idProduct", text, sizeof text); d->idProduct = (int32_t)strtol(text, NULL, 16);
                get_string(p, "ContainerID", text, sizeof text); put_utf16(d->ContainerID, 40, text);
                get_string(p, "LANFriendlyName", text, sizeof text); put_utf16(d->LANFriendlyName, 50, text);
                get_string(p, "DockId", text, sizeof text); put_utf16(d->DockId, 25, text);
            }
            p = skip_value(p);
            if (!p) break;
            p = ws(p);
            if (*p == ',') p = ws(p + 1);
        }
    }

    *count = found;
    free(devices);
    free(machine);
    return found > 0;
}

/* The records live in the caller's buffer, which the caller frees: nothing is held here. */
int ReleaseDockDevices(DockDeviceInDLL *pDockDevice)
{
    return 1;
}
