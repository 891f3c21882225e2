/* Stand-in for the two ini functions of Windows' kernel32 that ExistsProc.RWINI calls,
 * built into libkernel32.so beside the program when it runs under Mono. It really reads and
 * writes ini files: "[section]" lines and "key=value" lines, names compared without case. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* The section name when line is "[name]", else NULL (line is changed). */
static char *section_of(char *line)
{
    char *s = trim(line), *e;
    if (*s != '[' || (e = strchr(s, ']')) == NULL) return NULL;
    *e = 0;
    return trim(s + 1);
}

/* Reads the whole file; NULL when it cannot be read. */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n;
    char *buf;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    n = (long)fread(buf, 1, n, f);
    buf[n] = 0;
    fclose(f);
    return buf;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char *text = read_all(path), *line, *save = NULL, *name, *eq;
    const char *found = def ? def : "";
    int insection = 0, n;
    if (text) {
        for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
            char copy[4096];
            snprintf(copy, sizeof copy, "%s", line);
            if ((name = section_of(copy)) != NULL) { insection = strcasecmp(name, section) == 0; continue; }
            if (!insection || (eq = strchr(line, '=')) == NULL) continue;
            *eq = 0;
            if (strcasecmp(trim(line), key) == 0) { found = trim(eq + 1); break; }
        }
    }
    n = (int)strlen(found);
    if (size <= 0) n = 0;
    else if (n > size - 1) n = size - 1;
    if (size > 0) { memcpy(ret, found, n); ret[n] = 0; }
    free(text);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char *text = read_all(path), *p, *name, *tmp = malloc(strlen(path) + 8);
    FILE *f = NULL;
    int insection = 0, done = 0, sawsection = 0, fd;
    struct stat st;
    if (!text) text = calloc(1, 1);
    /* The new text goes to a file beside the ini that is then renamed over it,
     * so that a reader sees the old ini or the new one, never a part of it. */
    sprintf(tmp, "%s.XXXXXX", path);
    if ((fd = mkstemp(tmp)) < 0 || (f = fdopen(fd, "wb")) == NULL) {
        if (fd >= 0) { close(fd); unlink(tmp); }
        free(tmp); free(text); return 0;
    }
    if (stat(path, &st) == 0) fchmod(fd, st.st_mode & 07777); /* the ini keeps its mode */
    for (p = text; *p && !done; ) {
        char *end = strchr(p, '\n'), line[4096], copy[4096], *eq;
        size_t len = end ? (size_t)(end - p) : strlen(p);
        snprintf(line, sizeof line, "%.*s", (int)len, p);
        if (len && line[len - 1] == '\r') line[len - 1] = 0;
        snprintf(copy, sizeof copy, "%s", line);
        if ((name = section_of(copy)) != NULL) {
            if (insection) { fprintf(f, "%s=%s\r\n", key, val); done = 1; fprintf(f, "%s\r\n", line); }
            else fprintf(f, "%s\r\n", line);
            insection = strcasecmp(name, section) == 0;
            sawsection |= insection;
        } else if (insection && (eq = strchr(line, '=')) != NULL
                   && (snprintf(copy, sizeof copy, "%.*s", (int)(eq - line), line), strcasecmp(trim(copy), key) == 0)) {
            fprintf(f, "%s=%s\r\n", key, val);
            done = 1;
        } else if (trim(copy)[0] != 0 || end) {
            fprintf(f, "%s\r\n", line);
        }
        p = end ? end + 1 : p + len;
    }
    if (done) fputs(p, f);
    else {
        if (!sawsection) fprintf(f, "[%s]\r\n", section);
        fprintf(f, "%s=%s\r\n", key, val);
    }
    free(text);
    if (fclose(f) != 0 || rename(tmp, path) != 0) { unlink(tmp); free(tmp); return 0; }
    free(tmp);
    return 1;
}
