/* Stand-in for the two Windows kernel32 ini functions GetPrivateProfileString and
 * WritePrivateProfileString ([updater]), built as libkernel32.so so that UpdaterConfig's
 * [DllImport("kernel32", CharSet = CharSet.Unicode)] finds them on Linux, where the runtime
 * looks up the plain names (no "W" suffix).
 * Strings arrive as UTF-16 (char16_t); the ini file is read and written as UTF-8.
 * Section and key names match case-insensitively; values are trimmed of spaces. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

/* UTF-16 -> newly allocated UTF-8 (NULL stays NULL). */
static char *u8(const char16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* UTF-8 s[0..n) -> UTF-16 into out, at most cap-1 units + NUL; returns units written. */
static int u16(const char *s, size_t n, char16_t *out, int cap)
{
    int k = 0;
    if (cap <= 0) return 0;
    for (size_t i = 0; i < n;) {
        unsigned char b = s[i];
        int len = b < 0x80 ? 1 : b < 0xE0 ? 2 : b < 0xF0 ? 3 : 4;
        uint32_t c = len == 1 ? b : b & (0xFF >> (len + 1));
        for (int j = 1; j < len && i + j < n; j++) c = c << 6 | (s[i + j] & 63);
        i += len;
        if (c >= 0x10000) {
            if (k + 2 > cap - 1) break;
            out[k++] = 0xD800 + ((c - 0x10000) >> 10);
            out[k++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (k + 1 > cap - 1) break;
            out[k++] = c;
        }
    }
    out[k] = 0;
    return k;
}

static char *slurp(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *b = NULL;
    *len = 0;
    if (!f) return NULL;
    size_t cap = 0, r;
    do {
        b = realloc(b, cap += 4096);
        r = fread(b + *len, 1, cap - *len - 1, f);
        *len += r;
    } while (r > 0);
    fclose(f);
    b[*len] = 0;
    return b;
}

/* Trims [*a, *e) of spaces/tabs/CR. */
static void trim(const char **a, const char **e)
{
    while (*a < *e && isspace((unsigned char)**a)) (*a)++;
    while (*e > *a && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int eq(const char *a, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - a) == n && strncasecmp(a, name, n) == 0;
}

/* Classifies the line [a, e): 1 = section header (name in *na..*ne), 2 = key=value
 * (key *na..*ne, value *va..*ve, trimmed), 0 = other (blank, comment). */
static int parse(const char *a, const char *e, const char **na, const char **ne,
                 const char **va, const char **ve)
{
    trim(&a, &e);
    if (a < e && *a == '[') {
        const char *c = memchr(a, ']', e - a);
        *na = a + 1; *ne = c ? c : e;
        trim(na, ne);
        return 1;
    }
    const char *q = a < e && *a != ';' ? memchr(a, '=', e - a) : NULL;
    if (!q) return 0;
    *na = a; *ne = q; *va = q + 1; *ve = e;
    trim(na, ne); trim(va, ve);
    return 2;
}

int GetPrivateProfileString(const char16_t *section, const char16_t *key, const char16_t *def,
                            char16_t *ret, int size, const char16_t *file)
{
    char *sec = u8(section), *k = u8(key), *path = u8(file), *d = u8(def);
    size_t len;
    char *buf = path ? slurp(path, &len) : NULL, *p = buf;
    int n = -1, in = 0;
    if (p && len >= 3 && !memcmp(p, "\xEF\xBB\xBF", 3)) p += 3;
    while (p && *p && sec && k && n < 0) {
        char *e = strchr(p, '\n');
        if (!e) e = p + strlen(p);
        const char *na, *ne, *va, *ve;
        int t = parse(p, e, &na, &ne, &va, &ve);
        if (t == 1) in = eq(na, ne, sec);
        else if (t == 2 && in && eq(na, ne, k)) n = u16(va, ve - va, ret, size);
        p = *e ? e + 1 : e;
    }
    if (n < 0) { /* missing: the default, trimmed */
        const char *a = d ? d : "", *e = a + strlen(a);
        trim(&a, &e);
        n = u16(a, e - a, ret, size);
    }
    free(sec); free(k); free(path); free(d); free(buf);
    return n;
}

/* Returns nonzero on success (C# declares the result as long). */
int64_t WritePrivateProfileString(const char16_t *section, const char16_t *key,
                                  const char16_t *val, const char16_t *file)
{
    char *sec = u8(section), *k = u8(key), *v = u8(val), *path = u8(file);
    int64_t ok = 0;
    size_t len, olen, ins = 0;
    char *buf = path ? slurp(path, &len) : NULL, *out = NULL, *p = buf;
    const char *eol = buf && strstr(buf, "\r\n") ? "\r\n" : "\n";
    FILE *o = open_memstream(&out, &olen);
    int in = 0, found = 0, done = 0;
    while (p && *p && sec && k) {
        char *e = strchr(p, '\n'), *nx;
        if (!e) e = p + strlen(p);
        nx = *e ? e + 1 : e;
        const char *na, *ne, *va, *ve;
        int t = parse(p, e, &na, &ne, &va, &ve);
        if (t == 1) { in = !found && eq(na, ne, sec); found |= in; }
        if (t == 2 && in && !done && eq(na, ne, k)) {
            if (v) fprintf(o, "%s=%s%s", k, v, eol); /* a NULL value deletes the key */
            done = 1;
        } else {
            fwrite(p, 1, nx - p, o);
            if (!*e && e > p) fputs(eol, o); /* last line had no line end */
        }
        if (in && t) { fflush(o); ins = olen; }
        p = nx;
    }
    if (sec && k && !done && v) {
        fflush(o);
        if (found) { /* add the key after the section's last entry */
            char *rest = strdup(out + ins);
            fseek(o, ins, SEEK_SET);
            fprintf(o, "%s=%s%s%s", k, v, eol, rest);
            free(rest);
        } else
            fprintf(o, "%s[%s]%s%s=%s%s", olen ? eol : "", sec, eol, k, v, eol);
    }
    fclose(o);
    if (sec && k && path) {
        size_t tl = strlen(path) + 5;
        char *tmp = malloc(tl);
        snprintf(tmp, tl, "%s.tmp", path);
        FILE *f = fopen(tmp, "wb");
        if (f && fwrite(out, 1, olen, f) == olen && fclose(f) == 0) ok = rename(tmp, path) == 0;
        else if (f) fclose(f);
        if (!ok) remove(tmp);
        free(tmp);
    }
    free(sec); free(k); free(v); free(path); free(buf); free(out);
    return ok;
}
