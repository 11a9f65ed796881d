/* Stand-in for the members of Windows' kernel32 that the program calls, for Mono on Linux
 * (mapped by the <dllmap> entries in HLClientUpdater.exe.config): LoadLibrary and FreeLibrary
 * over dlopen, GetDiskFreeSpaceEx over statvfs, and WritePrivateProfileStringW as a real INI
 * write taking UTF-16 strings. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/statvfs.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}

intptr_t FreeLibrary(void *handle)
{
    return handle && dlclose(handle) == 0;
}

int GetDiskFreeSpaceEx(const char *dir, uint64_t *avail, uint64_t *total, uint64_t *total_free)
{
    struct statvfs st;
    if (statvfs(dir, &st) != 0)
        return 0;
    *avail = (uint64_t)st.f_bavail * st.f_frsize;
    *total = (uint64_t)st.f_blocks * st.f_frsize;
    *total_free = (uint64_t)st.f_bfree * st.f_frsize;
    return 1;
}

/* UTF-16 to a new UTF-8 string; backslashes become slashes when path is set. */
static char *to_utf8(const uint16_t *s, int path)
{
    size_t n = 0, o = 0;
    while (s[n])
        n++;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (path && c == '\\')
            c = '/';
        if (c < 0x80)
            r[o++] = c;
        else if (c < 0x800) {
            r[o++] = 0xC0 | c >> 6;
            r[o++] = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            r[o++] = 0xE0 | c >> 12;
            r[o++] = 0x80 | ((c >> 6) & 0x3F);
            r[o++] = 0x80 | (c & 0x3F);
        } else {
            r[o++] = 0xF0 | c >> 18;
            r[o++] = 0x80 | ((c >> 12) & 0x3F);
            r[o++] = 0x80 | ((c >> 6) & 0x3F);
            r[o++] = 0x80 | (c & 0x3F);
        }
    }
    r[o] = 0;
    return r;
}

/* Sets key=value in [app], replacing the key's line or adding it at the end of the section,
 * and adding the section when it is missing. */
int WritePrivateProfileStringW(const uint16_t *app16, const uint16_t *key16, const uint16_t *val16,
                               const uint16_t *file16)
{
    char *app = to_utf8(app16, 0), *key = to_utf8(key16, 0), *val = to_utf8(val16, 0);
    char *file = to_utf8(file16, 1), *old = NULL, line[4096];
    size_t old_len = 0;
    int in_section = 0, done = 0, ok = 0;
    FILE *f = fopen(file, "r");
    FILE *m = open_memstream(&old, &old_len);

    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *p = line;
            while (*p == ' ' || *p == '\t')
                p++;
            if (*p == '[') {
                char *e = strchr(p, ']');
                if (in_section && !done) {
                    fprintf(m, "%s=%s\r\n", key, val);
                    done = 1;
                }
                in_section = e && (size_t)(e - p - 1) == strlen(app) && !strncasecmp(p + 1, app, strlen(app));
            } else if (in_section && !done && !strncasecmp(p, key, strlen(key))) {
                char *q = p + strlen(key);
                while (*q == ' ' || *q == '\t')
                    q++;
                if (*q == '=') {
                    fprintf(m, "%s=%s\r\n", key, val);
                    done = 1;
                    continue;
                }
            }
            fputs(line, m);
        }
        fclose(f);
    }
    if (!done) {
        if (!in_section)
            fprintf(m, "[%s]\r\n", app);
        fprintf(m, "%s=%s\r\n", key, val);
    }
    fclose(m);
    f = fopen(file, "w");
    if (f) {
        ok = fwrite(old, 1, old_len, f) == old_len;
        fclose(f);
    }
    free(old);
    free(app);
    free(key);
    free(val);
    free(file);
    return ok;
}
