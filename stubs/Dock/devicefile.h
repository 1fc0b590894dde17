/* Part of the dock's native stand-ins: reading the dock device file (DOCK_DEVICE_FILE) and the machine file (WMI_REPOSITORY), shared by the .c files. */
#ifndef DEVICEFILE_H
#define DEVICEFILE_H
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *read_file(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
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

static const char *device_file(void) { return env_or("DOCK_DEVICE_FILE", "/usr/share/Evritra/DockStandIn/dock-devices.json"); }

static const char *machine_file(void) { return env_or("WMI_REPOSITORY", "/usr/share/wmi-repository/repository.json"); }

/* ---- a small JSON reader: enough for the device file (objects, arrays, strings, numbers, literals) ---- */
static const char *ws(const char *p) { while (p && *p && isspace((unsigned char)*p)) p++; return p; }

/* Reads a JSON string at p (on its opening quote) into out (UTF-8, unescaped); returns the position after it. */
static const char *read_string(const char *p, char *out, size_t cap)
{
    size_t n = 0;
    if (!p || *p != '"') return NULL;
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
    if (out && cap) out[n] = 0;
    return *p == '"' ? p + 1 : NULL;
}

/* Skips one JSON value at p; returns the position after it, or NULL when malformed. */
static const char *skip_value(const char *p)
{
    p = ws(p);
    if (!p) return NULL;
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
    if (!p || *p != '{') return NULL;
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

/* Calls fn on each element of the array at p (on '['); stops when fn returns nonzero and returns that. */
static int each(const char *p, int (*fn)(const char *item, void *ctx), void *ctx)
{
    p = ws(p);
    if (!p || *p != '[') return 0;
    for (p = ws(p + 1); p && *p && *p != ']'; ) {
        int r = fn(p, ctx);
        if (r) return r;
        p = ws(skip_value(p));
        if (p && *p == ',') p = ws(p + 1);
    }
    return 0;
}

static void get_string(const char *obj, const char *key, char *out, size_t cap)
{
    const char *v = find_key(obj, key);
    out[0] = 0;
    if (v && *v == '"') read_string(v, out, cap);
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
#endif
