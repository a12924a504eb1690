/*
 * Stand-in for two Windows kernel32 functions, GetPrivateProfileString and
 * WritePrivateProfileString, which IniFile (src/INI/IniFile.cs) calls to read and write INI
 * files. Built into libkernel32.so beside the assemblies, where Mono finds it.
 * Section and key names match without regard to case; values are trimmed of surrounding blanks.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The file's lines, each without its line end. */
typedef struct {
    char **lines;
    int count;
} ini_text;

static void ini_load(const char *path, ini_text *t)
{
    FILE *f = fopen(path, "rb");
    char *data = NULL;
    long size = 0;

    t->lines = NULL;
    t->count = 0;
    if (f == NULL)
        return;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(size + 1);
    size = (long)fread(data, 1, size, f);
    data[size] = 0;
    fclose(f);

    t->lines = malloc(sizeof(char *) * (size + 2));
    char *p = data;
    while (*p) {
        char *end = strchr(p, '\n');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        if (len > 0 && p[len - 1] == '\r')
            len--;
        t->lines[t->count] = strndup(p, len);
        t->count++;
        if (end == NULL)
            break;
        p = end + 1;
    }
    free(data);
}

static void ini_free(ini_text *t)
{
    for (int i = 0; i < t->count; i++)
        free(t->lines[i]);
    free(t->lines);
}

/* Copies s without its surrounding blanks into out (of outsize bytes). */
static void trim_into(const char *s, size_t len, char *out, size_t outsize)
{
    while (len > 0 && isspace((unsigned char)*s)) {
        s++;
        len--;
    }
    while (len > 0 && isspace((unsigned char)s[len - 1]))
        len--;
    if (len >= outsize)
        len = outsize - 1;
    memcpy(out, s, len);
    out[len] = 0;
}

/* True when the line is the header of the named section. */
static int is_section(const char *line, const char *section)
{
    char name[1024];
    const char *open = strchr(line, '[');
    const char *close = strrchr(line, ']');

    for (const char *c = line; c < (open ? open : line); c++)
        if (!isspace((unsigned char)*c))
            return 0;
    if (open == NULL || close == NULL || close < open)
        return 0;
    if (section == NULL)
        return 1;
    trim_into(open + 1, close - open - 1, name, sizeof name);
    return strcasecmp(name, section) == 0;
}

/* When the line sets the named key, returns where its value starts, else NULL. */
static const char *key_value(const char *line, const char *key)
{
    char name[1024];
    const char *eq = strchr(line, '=');

    if (eq == NULL || is_section(line, NULL))
        return NULL;
    trim_into(line, eq - line, name, sizeof name);
    return strcasecmp(name, key) == 0 ? eq + 1 : NULL;
}

/* Finds the header line of the section and the line past its last line. */
static int find_section(ini_text *t, const char *section, int *end)
{
    for (int i = 0; i < t->count; i++) {
        if (!is_section(t->lines[i], section))
            continue;
        int j = i + 1;
        while (j < t->count && !is_section(t->lines[j], NULL))
            j++;
        *end = j;
        return i;
    }
    return -1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    ini_text t;
    int end = 0;
    const char *found = def ? def : "";
    char value[4096];

    if (buffer == NULL || size <= 0)
        return 0;
    ini_load(path, &t);
    int start = find_section(&t, section, &end);
    for (int i = start + 1; start >= 0 && i < end; i++) {
        const char *v = key_value(t.lines[i], key);
        if (v != NULL) {
            trim_into(v, strlen(v), value, sizeof value);
            found = value;
            break;
        }
    }
    int len = (int)strlen(found);
    if (len > size - 1)
        len = size - 1;
    memcpy(buffer, found, len);
    buffer[len] = 0;
    ini_free(&t);
    return len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *path)
{
    ini_text t;
    int end = 0;
    int replace = -1;
    int insert_at = 0;
    char *entry;

    ini_load(path, &t);
    entry = malloc(strlen(key) + strlen(value) + 2);
    sprintf(entry, "%s=%s", key, value);

    int start = find_section(&t, section, &end);
    if (start >= 0) {
        for (int i = start + 1; i < end && replace < 0; i++)
            if (key_value(t.lines[i], key) != NULL)
                replace = i;
        /* A new key goes after the section's last line that is not blank. */
        insert_at = end;
        while (insert_at > start + 1 && t.lines[insert_at - 1][0] == 0)
            insert_at--;
    }

    FILE *f = fopen(path, "wb");
    if (f == NULL) {
        free(entry);
        ini_free(&t);
        return 0;
    }
    for (int i = 0; i < t.count; i++) {
        if (start >= 0 && replace < 0 && i == insert_at)
            fprintf(f, "%s\n", entry);
        fprintf(f, "%s\n", i == replace ? entry : t.lines[i]);
    }
    if (start >= 0 && replace < 0 && insert_at == t.count)
        fprintf(f, "%s\n", entry);
    if (start < 0)
        fprintf(f, "[%s]\n%s\n", section, entry);
    fclose(f);
    free(entry);
    ini_free(&t);
    return 1;
}
