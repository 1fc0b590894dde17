/* Stand-in for the dock's GetBillboardDevices.dll: lists the attached docks from the device file (DOCK_DEVICE_FILE). */
/* A dock counts as attached while the machine file (WMI_REPOSITORY) holds its billboard device (DeviceID = its "Billboard"). */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <ctype.h>
#include "devicefile.h"

#define MAX_DOCKS 5

/* The record as dockmgr.svc DockDetection.DockDeviceInDLL declares it: sequential, Unicode ByValTStr. */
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

typedef struct { const char *filter; char *machine; DockDeviceInDLL *out; int found; } Listing;

/* Adds the dock to the listing when its machine type passes the filter and it is attached; stops at MAX_DOCKS. */
static int list_dock(const char *p, void *ctx)
{
    Listing *l = ctx;
    char machineType[128], key[5], billboard[256], text[128];
    get_string(p, "MachineType", machineType, sizeof machineType);
    get_string(p, "Billboard", billboard, sizeof billboard);
    machine_type_key(machineType, key);
    if (in_filter(l->filter, key) && attached(l->machine, billboard)) {
        DockDeviceInDLL *d = &l->out[l->found++];
        put_utf16(d->MachineType, 100, machineType);
        get_string(p, "SerialNumber", text, sizeof text); put_utf16(d->SerialNumber, 25, text);
        get_string(p, "FWVersion", text, sizeof text); d->FWVersion = fw_word(text);
        get_string(p, "idVendor", text, sizeof text); d->idVendor = (int32_t)strtol(text, NULL, 16);
        get_string(p, "idProduct", text, sizeof text); d->idProduct = (int32_t)strtol(text, NULL, 16);
        get_string(p, "ContainerID", text, sizeof text); put_utf16(d->ContainerID, 40, text);
        get_string(p, "LANFriendlyName", text, sizeof text); put_utf16(d->LANFriendlyName, 50, text);
        get_string(p, "DockId", text, sizeof text); put_utf16(d->DockId, 25, text);
    }
    return l->found == MAX_DOCKS;
}

int FindDevices(const char *filter, DockDeviceInDLL *pDockDevice, int *count)
{
    char *devices = read_file(device_file());
    Listing l = { filter, read_file(machine_file()), pDockDevice, 0 };
    if (devices) each(find_key(devices, "docks"), list_dock, &l);
    *count = l.found;
    free(devices);
    free(l.machine);
    return l.found > 0;
}

/* The records live in the caller's buffer, which the caller frees: nothing is held here. */
int ReleaseDockDevices(DockDeviceInDLL *pDockDevice)
{
    return 1;
}
