/*
 * Stand-in for the four kernel32 functions that the programs call through DllImport("kernel32"),
 * so that GameSettings and the launcher's Play run under Mono on Linux. The test build compiles it
 * into libkernel32.so beside the test assemblies, where Mono looks for it. Not part of the Windows
 * programs, which use the real kernel32.
 *
 * INI files as the callers use them: "[section]" lines and "key=value" lines, section and key names
 * matched ignoring case, text in UTF-8 (a UTF-8 byte order mark is skipped), new lines written with
 * CRLF. Strings cross the boundary as UTF-16, as CharSet.Unicode passes them to the W entry points.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar;

/* UTF-16 to a new UTF-8 string; NULL gives NULL. */
static char *utf8(const wchar *s) {
    if (!s) return NULL;
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0; return out;
}

/* UTF-8 into at most size-1 UTF-16 units and a NUL; returns the units written. */
static uint32_t utf16(const char *s, wchar *out, uint32_t size) {
    uint32_t n = 0; const unsigned char *p = (const unsigned char *)s;
    if (!out || size == 0) return 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p & 0x3F) << 12; if (*p) p++; c |= (*p & 0x3F) << 6; if (*p) p++; c |= *p & 0x3F; if (*p) p++; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p & 0x3F) << 6; if (*p) p++; c |= *p & 0x3F; if (*p) p++; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p & 0x3F; if (*p) p++; }
        if (c >= 0x10000) { if (n + 2 > size - 1) break; out[n++] = (wchar)(0xD800 + ((c - 0x10000) >> 10)); out[n++] = (wchar)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
        else { if (n + 1 > size - 1) break; out[n++] = (wchar)c; }
    }
    out[n] = 0; return n;
}

/* The whole file as lines without their line ends; NULL when it cannot be read. */
typedef struct { char **line; size_t count; } lines;
static int load(const char *path, lines *l) {
    l->line = NULL; l->count = 0;
    FILE *f = fopen(path, "rb"); if (!f) return 0;
    char *text = NULL; size_t len = 0, cap = 0, got; char buf[4096];
    while ((got = fread(buf, 1, sizeof buf, f)) > 0) { if (len + got + 1 > cap) { cap = (len + got + 1) * 2; text = realloc(text, cap); } memcpy(text + len, buf, got); len += got; }
    int failed = ferror(f); fclose(f);
    if (failed) { free(text); return 0; }
    if (!text) text = calloc(1, 1);
    text[len] = 0;
    char *p = text; if (len >= 3 && memcmp(p, "\xEF\xBB\xBF", 3) == 0) p += 3;
    while (*p) {
        char *end = strchr(p, '\n'); size_t n = end ? (size_t)(end - p) : strlen(p);
        char *line = malloc(n + 1); memcpy(line, p, n); line[n] = 0; if (n && line[n - 1] == '\r') line[n - 1] = 0;
        l->line = realloc(l->line, (l->count + 1) * sizeof *l->line); l->line[l->count++] = line;
        p += end ? n + 1 : n;
    }
    free(text); return 1;
}
static void release(lines *l) { for (size_t i = 0; i < l->count; i++) free(l->line[i]); free(l->line); }

/* A name between start and end, spaces and tabs trimmed, compared with want ignoring case. */
static int same(const char *start, const char *end, const char *want) {
    while (start < end && (*start == ' ' || *start == '\t')) start++;
    while (end > start && (end[-1] == ' ' || end[-1] == '\t')) end--;
    return strlen(want) == (size_t)(end - start) && strncasecmp(start, want, end - start) == 0;
}
/* The section a "[name]" line opens: 1 when it is want, 0 when another, -1 when not a header. */
static int header(const char *line, const char *want) {
    while (*line == ' ' || *line == '\t') line++;
    const char *close = strchr(line, ']');
    if (*line != '[' || !close) return -1;
    return same(line + 1, close, want);
}
/* The value of a "key=value" line that names want, spaces trimmed; NULL when it names another key. */
static const char *value(const char *line, const char *want) {
    const char *eq = strchr(line, '=');
    if (!eq || *line == ';' || !same(line, eq, want)) return NULL;
    for (eq++; *eq == ' ' || *eq == '\t'; eq++) {}
    return eq;
}
/* Finds key in section: its line index, or -1; *last is the last line of the section, or -1. */
static long find(const lines *l, const char *section, const char *key, long *last) {
    int inside = 0; *last = -1;
    for (size_t i = 0; i < l->count; i++) {
        int h = header(l->line[i], section);
        if (h >= 0) { inside = h; if (h) *last = (long)i; continue; }
        if (!inside) continue;
        if (l->line[i][0]) *last = (long)i;
        if (value(l->line[i], key)) return (long)i;
    }
    return -1;
}
/* The trimmed value of key in section as a new string, or NULL. */
static char *lookup(const wchar *path, const wchar *section, const wchar *key) {
    char *p = utf8(path), *s = utf8(section), *k = utf8(key), *found = NULL; lines l; long last;
    if (p && s && k && load(p, &l)) {
        long i = find(&l, s, k, &last);
        if (i >= 0) { const char *v = value(l.line[i], k); size_t n = strlen(v); while (n && (v[n - 1] == ' ' || v[n - 1] == '\t')) n--; found = strndup(v, n); }
        release(&l);
    }
    free(p); free(s); free(k); return found;
}

uint32_t GetPrivateProfileIntW(const wchar *section, const wchar *key, int32_t fallback, const wchar *path) {
    char *v = lookup(path, section, key);
    if (!v) return (uint32_t)fallback;
    const char *p = v; int negative = *p == '-'; if (*p == '-' || *p == '+') p++;
    uint32_t n = 0; while (*p >= '0' && *p <= '9') n = n * 10 + (uint32_t)(*p++ - '0');
    free(v); return negative ? (uint32_t)0 - n : n;
}

uint32_t GetPrivateProfileStringW(const wchar *section, const wchar *key, const wchar *fallback, wchar *out, uint32_t size, const wchar *path) {
    char *v = lookup(path, section, key);
    if (!v) v = fallback ? utf8(fallback) : strdup("");
    uint32_t n = utf16(v, out, size); free(v); return n;
}

int32_t WritePrivateProfileStringW(const wchar *section, const wchar *key, const wchar *text, const wchar *path) {
    char *p = utf8(path), *s = utf8(section), *k = utf8(key), *v = utf8(text); lines l; long last; int ok = 0;
    /* A file that is there but cannot be read is not overwritten. */
    if (!p || !s || !k || !v || (!load(p, &l) && access(p, F_OK) == 0)) goto done;
    char *entry = malloc(strlen(k) + strlen(v) + 2); sprintf(entry, "%s=%s", k, v);
    long i = find(&l, s, k, &last);
    FILE *f = fopen(p, "wb");
    if (f) {
        for (size_t j = 0; j < l.count; j++) {
            fprintf(f, "%s\r\n", (long)j == i ? entry : l.line[j]);
            if (i < 0 && (long)j == last) fprintf(f, "%s\r\n", entry);
        }
        if (last < 0) fprintf(f, "[%s]\r\n%s\r\n", s, entry);
        ok = fclose(f) == 0;
    }
    free(entry); release(&l);
done:
    free(p); free(s); free(k); free(v); return ok;
}

uint32_t GetTickCount(void) {
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)((uint64_t)t.tv_sec * 1000 + (uint64_t)t.tv_nsec / 1000000);
}
