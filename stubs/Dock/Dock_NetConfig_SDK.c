/* Stand-in for the dock's Dock_NetConfig_SDK.dll: provisions the attached dock described in the device file (DOCK_DEVICE_FILE). */
/* A dock is attached while the machine file (WMI_REPOSITORY) holds its billboard device (DeviceID = its "Billboard"). The dock keeps its provisioned state
   in <device file>.provisioned; the cloud report goes to <device file>.cloud-report. Progress steps last DOCK_PROVISION_STEP_MS. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <ctype.h>
#include <time.h>
#include <unistd.h>
#include "devicefile.h"

/* The records as dockmgr.svc declares them (Dock_Register_Provision_State, ProvisionStatus, NetworkConfigStruct). */
typedef struct { uint8_t State_Code, State_Param1, State_Param2, State_Param3; } ProvisionState;
typedef struct { int32_t Provision_Status, Internet_Status, Cloud_Register_State, errCode; } ProvisionStatus;
typedef struct {
    int32_t _type;
    const uint16_t *_ssid, *_password, *_dbUserName, *_dbPassword, *_rootCa, *_clientCa, *_clientCaKey, *_clientCaKeyPassword;
} NetworkConfigStruct;
typedef void (*StatusCallback)(ProvisionState *state);

/* INTERFACE_ERR values from dockmgr.svc DockProvisionManager.cs */
enum { OK = 0, CMD_FAILURE = -3, DEVICE_OFF = -10, TOKEN_FILE_UNFINDED = -22, TOKEN_INFO_ERR = -23, CONFIG_FILE_UNFINDED = -24,
       UN_CONNECT_INTERNET = -31, NOT_FIND_SSID = -47, WIFI_CONNECT_FAIL = -48, ROOT_CA_PATH_ERR = -53, ROOT_CA_VALUE_ERR = -54,
       CLIENT_CA_PATH_ERR = -55, CLIENT_CA_VALUE_ERR = -56, CLIENT_KEY_PATH_ERR = -57, CLIENT_KEY_VALUE_ERR = -58,
       EAP_USER_NULL = -59, PROVISION_ING = -60, EAP_PASSWORD_NULL = -65, SSID_NULL = -66, WIFI_PASSWORD_NULL = -67,
       TYPE_NOT_SUPPORTED = -68, TOKEN_EXPIRED = -69, ABORTED = -70 };

static StatusCallback callback;
static int initialized, encryption;
static volatile int busy, aborted;
static char current_sn[64];   /* the dock FindDockDevice found */

static void side_file(char *out, size_t cap, const char *suffix) { snprintf(out, cap, "%s%s", device_file(), suffix); }

/* UTF-16 (as Mono marshals CharSet.Unicode) to UTF-8; NULL gives "". */
static void utf8(const uint16_t *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; s && *s && n + 4 < cap; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* ---- the attached dock ---- */
typedef struct { const char *machine; int pid, vid; const char *sn; char *devices; const char *found; } Lookup;

static int match_dock(const char *dock, void *ctx)
{
    Lookup *l = ctx;
    char text[256];
    get_string(dock, "Billboard", text, sizeof text);
    if (!attached(l->machine, text)) return 0;
    get_string(dock, "idVendor", text, sizeof text);
    if (l->vid >= 0 && strtol(text, NULL, 16) != l->vid) return 0;
    get_string(dock, "idProduct", text, sizeof text);
    if (l->pid >= 0 && strtol(text, NULL, 16) != l->pid) return 0;
    get_string(dock, "SerialNumber", text, sizeof text);
    if (l->sn && *l->sn && strcasecmp(text, l->sn) != 0) return 0;
    l->found = dock;
    return 1;
}

/* Finds an attached dock (pid/vid -1 = any, sn NULL = any); the caller frees l->devices. */
static const char *lookup(Lookup *l)
{
    char *machine = read_file(machine_file());
    l->devices = read_file(device_file());
    l->machine = machine;
    l->found = NULL;
    if (l->devices) each(find_key(l->devices, "docks"), match_dock, l);
    free(machine);
    l->machine = NULL;
    return l->found;
}

/* The current dock, if still attached. */
static const char *current_dock(Lookup *l)
{
    memset(l, 0, sizeof *l);
    l->pid = l->vid = -1;
    l->sn = current_sn;
    if (!*current_sn) return NULL;
    return lookup(l);
}

/* ---- the provisioned state the dock keeps: lines "<serial> <provision> <internet> <cloud> <encrypted> <type> <ssid>" ---- */
static int load_state(const char *sn, ProvisionStatus *st)
{
    char path[1024], line[512], s[64];
    int p, i, c;
    side_file(path, sizeof path, ".provisioned");
    FILE *f = fopen(path, "r");
    st->Provision_Status = st->Internet_Status = st->Cloud_Register_State = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%63s %d %d %d", s, &p, &i, &c) == 4 && strcasecmp(s, sn) == 0) {
            st->Provision_Status = p; st->Internet_Status = i; st->Cloud_Register_State = c;
        }
    fclose(f);
    return 1;
}

static void save_state(const char *sn, int p, int i, int c, int type, const char *ssid)
{
    char path[1024], tmp[1040], line[512], s[64];
    side_file(path, sizeof path, ".provisioned");
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *in = fopen(path, "r"), *out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return; }
    while (in && fgets(line, sizeof line, in))
        if (sscanf(line, "%63s", s) == 1 && strcasecmp(s, sn) != 0) fputs(line, out);
    fprintf(out, "%s %d %d %d %d %d %s\n", sn, p, i, c, encryption, type, ssid);
    if (in) fclose(in);
    fclose(out);
    rename(tmp, path);
}

/* ---- exports ---- */
void RegisterEvent(StatusCallback cb) { callback = cb; }

void InitProvisionData(StatusCallback cb) { callback = cb; initialized = 1; aborted = 0; }

void FreeProvisionData(void) { aborted = 1; initialized = 0; callback = NULL; }

void SetProvisionIsEncryption(int bEncryption) { encryption = bEncryption != 0; }

int FindDockDevice(int16_t pid, int16_t vid, const char *sn)
{
    Lookup l = { .pid = (uint16_t)pid, .vid = (uint16_t)vid, .sn = sn };
    int found = lookup(&l) != NULL;
    current_sn[0] = 0;
    if (found) get_string(l.found, "SerialNumber", current_sn, sizeof current_sn);
    free(l.devices);
    return found ? OK : DEVICE_OFF;
}

void GetProvisionState(ProvisionStatus *st)
{
    Lookup l;
    memset(st, 0, sizeof *st);
    if (current_dock(&l)) load_state(current_sn, st);
    else st->errCode = DEVICE_OFF;
    free(l.devices);
}

int GetPowerInData(uint16_t *adapter, uint16_t *delivery)
{
    Lookup l;
    const char *dock = current_dock(&l), *a = dock ? find_key(dock, "PowerAdapter") : NULL, *d = dock ? find_key(dock, "DeliveryPower") : NULL;
    int ok = a && d && isdigit((unsigned char)*a) && isdigit((unsigned char)*d);
    if (ok) { *adapter = (uint16_t)atoi(a); *delivery = (uint16_t)atoi(d); }
    free(l.devices);
    return ok;
}

/* The cloud report: one JSON line per report. */
void ReportDockDataToWeb(const char *sn, const char *appVersion, const char *model, int online)
{
    char path[1024], stamp[32];
    ProvisionStatus st;
    time_t now = time(NULL);
    side_file(path, sizeof path, ".cloud-report");
    load_state(sn ? sn : "", &st);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    FILE *f = fopen(path, "a");
    if (!f) return;
    fprintf(f, "{\"time\":\"%s\",\"dockSN\":\"%s\",\"appVersion\":\"%s\",\"deviceModel\":\"%s\",\"online\":%s,\"provisioned\":%s}\n",
            stamp, sn ? sn : "", appVersion ? appVersion : "", model ? model : "", online ? "true" : "false",
            st.Provision_Status == 1 && st.Cloud_Register_State == 1 ? "true" : "false");
    fclose(f);
}

/* A cancel or timeout: the dock drops its network settings and a running provisioning returns INTERFACE_DEVICE_ABORT_PROVISION. */
void ClearDockNetconfigData(void)
{
    aborted = 1;
    if (*current_sn) save_state(current_sn, 0, 0, 0, 0, "");
}

int AbortProvision(void) { aborted = 1; return busy; }

static void report(uint8_t code, uint8_t p1, uint8_t p2, uint8_t p3)
{
    ProvisionState s = { code, p1, p2, p3 };
    if (callback) callback(&s);
}

/* Reports one progress state, then lets the step's time pass; nonzero when the run was aborted meanwhile. */
static int step(uint8_t code, uint8_t p1, uint8_t p2, uint8_t p3)
{
    report(code, p1, p2, p3);
    for (int ms = atoi(env_or("DOCK_PROVISION_STEP_MS", "1000")); ms > 0 && !aborted; ms -= 50) usleep(50 * 1000);
    return aborted;
}

static int pem_file(const char *path, const char *marker, int path_err, int value_err)
{
    char *text = read_file(path);
    int r = !text ? path_err : strstr(text, marker) ? OK : value_err;
    free(text);
    return r;
}

typedef struct { const char *ssid, *password; int open, found, password_ok; } WifiCheck;

static int match_network(const char *net, void *ctx)
{
    WifiCheck *w = ctx;
    char ssid[128], password[128];
    get_string(net, "ssid", ssid, sizeof ssid);
    if (strcmp(ssid, w->ssid) != 0) return 0;
    get_string(net, "password", password, sizeof password);
    w->found = 1;
    w->password_ok = w->open ? !*password : (!w->password || strcmp(password, w->password) == 0);
    return 1;
}

/* Checks the settings for the network type, then runs the dock's steps: network information, router, cloud, registration. */
static int provision(const char *token, const NetworkConfigStruct *c, int bSave, const char *configfile)
{
    char ssid[128], password[128], user[128], userpw[128], root[512], client[512], key[512], sn[64];
    int type = c->_type, r, personal, tls, eap;
    Lookup l;
    const char *dock, *exp;

    if (!initialized) return CMD_FAILURE;
    if (!current_dock(&l)) { free(l.devices); return DEVICE_OFF; }
    dock = l.found;
    snprintf(sn, sizeof sn, "%s", current_sn);
    if (!token || !*token || *ws(token) != '{' || !skip_value(token)) { free(l.devices); return TOKEN_INFO_ERR; }
    utf8(c->_ssid, ssid, sizeof ssid); utf8(c->_password, password, sizeof password);
    utf8(c->_dbUserName, user, sizeof user); utf8(c->_dbPassword, userpw, sizeof userpw);
    utf8(c->_rootCa, root, sizeof root); utf8(c->_clientCa, client, sizeof client); utf8(c->_clientCaKey, key, sizeof key);
    personal = type == 1 || type == 6 || type == 14;
    tls = type == 2 || type == 7 || type == 10;
    eap = type == 3 || type == 4 || type == 8 || type == 9 || type == 12;
    r = OK;
    if (!personal && !tls && !eap && type != 0 && type != 11) r = TYPE_NOT_SUPPORTED;
    else if (type != 11 && !*ssid) r = SSID_NULL;
    else if (personal && !*password) r = WIFI_PASSWORD_NULL;
    else if (eap && !*user) r = EAP_USER_NULL;
    else if (eap && !*userpw) r = EAP_PASSWORD_NULL;
    else if (tls && (r = pem_file(root, "-----BEGIN CERTIFICATE-----", ROOT_CA_PATH_ERR, ROOT_CA_VALUE_ERR)) == OK
             && (r = pem_file(client, "-----BEGIN CERTIFICATE-----", CLIENT_CA_PATH_ERR, CLIENT_CA_VALUE_ERR)) == OK)
        r = pem_file(key, "PRIVATE KEY-----", CLIENT_KEY_PATH_ERR, CLIENT_KEY_VALUE_ERR);
    if (r == OK && bSave) {
        FILE *f = *configfile ? fopen(configfile, "w") : NULL;
        if (!f) r = CONFIG_FILE_UNFINDED;
        else { fprintf(f, "{\"type\":%d,\"ssid\":\"%s\"}\n", type, ssid); fclose(f); }
    }
    if (r != OK) { free(l.devices); return r; }
    if (busy) { free(l.devices); return PROVISION_ING; }
    busy = 1;
    aborted = 0;

    if (step(0x11, 0, 0, 0) || step(0x12, 0, 0, 0) || step(0x01, 0, 0, 0)) { r = ABORTED; goto done; }
    if (type == 11) {
        const char *cable = find_key(dock, "LanCable");
        if (!cable || strncmp(cable, "true", 4) != 0) { report(0x01, 0x01, 0x02, 0); r = UN_CONNECT_INTERNET; goto done; }
    } else {
        WifiCheck w = { ssid, personal ? password : NULL, type == 0, 0, 0 };
        each(find_key(dock, "Networks"), match_network, &w);
        if (!w.found) { report(0x01, 0x01, 0x01, 0); r = NOT_FIND_SSID; goto done; }
        if (!w.password_ok) { report(0x01, 0x01, 0x02, 0); r = WIFI_CONNECT_FAIL; goto done; }
    }
    if (step(0x01, 0x02, 0, 0) || step(0x02, 0, 0, 0) || step(0x02, 0x02, 0, 0) || step(0x03, 0, 0, 0)) { r = ABORTED; goto done; }
    /* A token that names its expiry ("exp", Unix seconds) is refused by the cloud once past it. */
    exp = find_key(token, "exp");
    if (exp && isdigit((unsigned char)*exp) && atoll(exp) < (long long)time(NULL)) { report(0x03, 0x01, 0x01, 0x90); r = TOKEN_EXPIRED; goto done; }
    save_state(sn, 1, 1, 1, type, ssid);
    report(0x03, 0x02, 0, 0);
done:
    if (r == ABORTED) save_state(sn, 0, 0, 0, 0, "");
    busy = 0;
    free(l.devices);
    return r;
}

int ProvisionFromFile_Struct(const uint16_t *tokenfile, NetworkConfigStruct config, int bSave, const uint16_t *configfile)
{
    char path[1024], cfg[1024];
    utf8(tokenfile, path, sizeof path);
    utf8(configfile, cfg, sizeof cfg);
    char *token = read_file(path);
    if (!token) return TOKEN_FILE_UNFINDED;
    int r = provision(token, &config, bSave, cfg);
    free(token);
    return r;
}

int ProvisionFromString_Struct(const char *token, int length, NetworkConfigStruct config, int bSave, const uint16_t *configfile)
{
    char cfg[1024];
    utf8(configfile, cfg, sizeof cfg);
    int chars = 0;   /* the length comes as a count of UTF-16 characters */
    for (const unsigned char *u = (const unsigned char *)token; u && *u; u++) chars += ((*u & 0xC0) != 0x80) + (*u >= 0xF0);
    if (!token || chars != length) return TOKEN_INFO_ERR;
    return provision(token, &config, bSave, cfg);
}
