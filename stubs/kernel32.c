/* Stand-in for the one KERNEL32 call the library makes, GetPrivateProfileString (the INI reader
 * of XMLsettings.GetIniFileString), which Mono on Linux does not have. Built into
 * libkernel32.so and mapped by src/PRIDALIN.JalviRel.dll.config; Mono binds the UTF-16 entry
 * GetPrivateProfileStringW. Section and key names match ignoring case, the first match wins,
 * lines starting with ';' are comments, the value is trimmed and loses surrounding quotes; a
 * missing file, section or key gives the default. The file is read as UTF-8 (a byte that is no
 * UTF-8 is taken as Latin-1). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

static int lower(unsigned c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

static int space(char c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }

/* Trims [*s, *e) of white space. */
static void trim(char **s, char **e)
{
    while (*s < *e && space(**s)) (*s)++;
    while (*e > *s && space((*e)[-1])) (*e)--;
}

/* Copies the UTF-8 bytes [s, e) as UTF-16 into out, at most size - 1 units and a NUL. */
static int copy_utf8(const unsigned char *s, const unsigned char *e, wchar16 *out, int size)
{
    int n = 0;
    while (s < e && n < size - 1)
    {
        unsigned c = *s++, more = c >= 0xF0 && c < 0xF8 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0, i;
        if (c >= 0xF8 || s + more > e) more = 0;
        for (i = 0; i < more; i++) if ((s[i] & 0xC0) != 0x80) more = 0;
        if (more) c &= 0x3F >> more;
        for (i = 0; i < more; i++) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n + 2 > size - 1) break;
            c -= 0x10000;
            out[n++] = (wchar16)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (wchar16)c;
    }
    out[n] = 0;
    return n;
}

/* The UTF-16 name equals the UTF-8 bytes [s, e), ignoring ASCII case. */
static int same(const wchar16 *name, const char *s, const char *e)
{
    wchar16 text[256], *t = text;
    if (e - s >= 256) return 0;
    copy_utf8((const unsigned char *)s, (const unsigned char *)e, text, 256);
    for (; *t; t++, name++)
        if (lower(*name) != lower(*t)) return 0;
    return !*name;
}

/* The UTF-16 file name as UTF-8. */
static void to_utf8(const wchar16 *w, char *out, size_t size)
{
    size_t n = 0;
    for (; *w && n + 4 < size; w++)
    {
        unsigned c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else
        {
            if (c < 0x10000) out[n++] = (char)(0xE0 | c >> 12);
            else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); }
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

int GetPrivateProfileStringW(const wchar16 *app, const wchar16 *key, const wchar16 *def,
                             wchar16 *ret, int size, const wchar16 *file)
{
    char path[4096], *line = NULL;
    size_t cap = 0;
    int in_section = 0, seen = 0, n = -1;
    FILE *f;

    if (ret == NULL || size <= 0) return 0;
    if (file) to_utf8(file, path, sizeof path);
    f = app && key && file ? fopen(path, "rb") : NULL;
    while (f && n < 0 && getline(&line, &cap, f) > 0)
    {
        char *s = line, *e = line + strlen(line), *eq;
        trim(&s, &e);
        if (s == e || *s == ';') continue;
        if (*s == '[')
        {
            char *end = memchr(s, ']', e - s);
            if (seen) break;
            s++;
            if (end) e = end;
            trim(&s, &e);
            in_section = seen = same(app, s, e);
            continue;
        }
        if (!in_section || !(eq = memchr(s, '=', e - s))) continue;
        {
            char *k = s, *ke = eq, *v = eq + 1;
            trim(&k, &ke);
            if (!same(key, k, ke)) continue;
            trim(&v, &e);
            if (e - v >= 2 && (*v == '"' || *v == '\'') && e[-1] == *v) { v++; e--; }
            n = copy_utf8((unsigned char *)v, (unsigned char *)e, ret, size);
        }
    }
    free(line);
    if (f) fclose(f);
    if (n >= 0) return n;
    for (n = 0; def && def[n] && n < size - 1; n++) ret[n] = def[n];
    ret[n] = 0;
    return n;
}
