/* Shared by the stand-ins in stubs/: UTF-16 <-> UTF-8 conversion of the C# strings, and reading a
   number or a string out of a JSON text (a plain key search, no JSON library). */
#ifndef STUBS_COMMON_H
#define STUBS_COMMON_H
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

typedef uint16_t wchar16;

/* UTF-16 text -> new UTF-8 text (free it); NULL gives NULL. */
static inline char *u8(const wchar16 *w)
{
    if (!w) return NULL;
    size_t n = 0, o = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 63); s[o++] = 0x80 | (c & 63); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 63); s[o++] = 0x80 | (c >> 6 & 63); s[o++] = 0x80 | (c & 63); }
    }
    s[o] = 0;
    return s;
}

/* UTF-8 text -> UTF-16 into dst of cap units, always terminated; returns the units written. */
static inline int w16(wchar16 *dst, const char *s, int cap)
{
    int o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && o < cap - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c < 0x10000) dst[o++] = c;
        else if (o < cap - 2) { c -= 0x10000; dst[o++] = 0xD800 + (c >> 10); dst[o++] = 0xDC00 + (c & 0x3FF); }
        else break;
    }
    if (cap > 0) dst[o] = 0;
    return o;
}

/* A new UTF-16 copy of a UTF-8 text (free it); NULL gives an empty text. */
static inline wchar16 *w16dup(const char *s)
{
    int n = strlen(s ? s : "") + 2;
    wchar16 *w = malloc(n * sizeof(wchar16));
    w16(w, s ? s : "", n);
    return w;
}

/* Where the value of "key" starts in json, or NULL. */
static inline const char *json_at(const char *json, const char *key)
{
    char pat[128];
    snprintf(pat, sizeof pat, "\"%s\"", key);
    for (const char *p = json ? strstr(json, pat) : NULL; p; p = strstr(p + 1, pat)) {
        const char *q = p + strlen(pat);
        while (*q == ' ' || *q == '\t' || *q == '\r' || *q == '\n') q++;
        if (*q != ':') continue;
        q++;
        while (*q == ' ' || *q == '\t' || *q == '\r' || *q == '\n') q++;
        return q;
    }
    return NULL;
}

static inline double json_num(const char *json, const char *key, double def)
{
    const char *v = json_at(json, key);
    if (!v) return def;
    if (!strncmp(v, "true", 4)) return 1;
    char *end;
    double d = strtod(v, &end);
    return end == v ? def : d;
}

/* The string value of "key" (escapes undone) into buf; 1, or 0 (buf empty) when it has none. */
static inline int json_str(const char *json, const char *key, char *buf, size_t size)
{
    const char *v = json_at(json, key);
    size_t o = 0;
    buf[0] = 0;
    if (!v || *v != '"') return 0;
    for (v++; *v && *v != '"' && o + 1 < size; v++) {
        if (*v == '\\' && v[1]) {
            v++;
            if (*v == 'n') buf[o++] = '\n';
            else if (*v == 't') buf[o++] = '\t';
            else if (*v == 'u') { unsigned c = 0; sscanf(v + 1, "%4x", &c); v += 4; buf[o++] = c < 0x80 ? c : '?'; }
            else buf[o++] = *v;
        } else buf[o++] = *v;
    }
    buf[o] = 0;
    return 1;
}
#endif
