/*
 * Stand-in for the two INI-file functions of Windows' kernel32 that IniFile calls:
 * GetPrivateProfileString and WritePrivateProfileString. Mono looks for DllImport("kernel32")
 * as libkernel32.so; this file builds into it. It reads and writes plain "[section]" /
 * "key=value" files, with section and key names matched without regard to case, as Windows
 * does. Paths arrive as the Windows code wrote them: backslashes are turned into slashes.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Copies path with every backslash turned into a slash. The caller frees the result. */
static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* Reads the whole file into a string, or returns NULL when it can't be opened. */
static char *read_all(const char *path)
{
    char *local_path = unix_path(path), *buf;
    FILE *f = fopen(local_path, "rb");
    long n;
    free(local_path);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    n = (long)fread(buf, 1, n, f);
    buf[n] = '\0';
    fclose(f);
    return buf;
}

/* Trims blanks (and a carriage return) from both ends of [*start, *end). */
static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        (*end)--;
}

/* True when the text [s, e) equals name, ignoring case. */
static int same_name(const char *s, const char *e, const char *name)
{
    return (size_t)(e - s) == strlen(name) && strncasecmp(s, name, e - s) == 0;
}

/*
 * Looks at one line [line, eol). Returns 1 for a "[name]" line, with the name in [*ns, *ne);
 * 2 for a "key=value" line, with the key in [*ns, *ne) and the value in [*vs, *ve); 0 else.
 */
static int parse_line(const char *line, const char *eol, const char **ns, const char **ne,
                      const char **vs, const char **ve)
{
    const char *s = line, *e = eol, *eq;
    trim(&s, &e);
    if (s < e && *s == '[')
    {
        const char *close = memchr(s, ']', e - s);
        if (!close)
            return 0;
        *ns = s + 1;
        *ne = close;
        trim(ns, ne);
        return 1;
    }
    if (s < e && *s == ';')
        return 0;
    eq = memchr(s, '=', e - s);
    if (!eq)
        return 0;
    *ns = s;
    *ne = eq;
    trim(ns, ne);
    *vs = eq + 1;
    *ve = e;
    trim(vs, ve);
    return 2;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char *text = read_all(path);
    const char *found = def ? def : "", *found_end = found + strlen(found);
    const char *line, *eol, *ns, *ne, *vs, *ve;
    int in_section = 0, n;
    if (text)
    {
        for (line = text; *line; line = *eol ? eol + 1 : eol)
        {
            eol = strchr(line, '\n');
            if (!eol)
                eol = line + strlen(line);
            switch (parse_line(line, eol, &ns, &ne, &vs, &ve))
            {
            case 1:
                in_section = same_name(ns, ne, section);
                break;
            case 2:
                if (in_section && same_name(ns, ne, key))
                {
                    found = vs;
                    found_end = ve;
                    goto copy;
                }
                break;
            }
        }
    }
copy:
    n = (int)(found_end - found);
    if (size <= 0)
        n = 0;
    else if (n > size - 1)
        n = size - 1;
    if (size > 0)
    {
        memcpy(ret, found, n);
        ret[n] = '\0';
    }
    free(text);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *path)
{
    char *text = read_all(path), *local_path = unix_path(path);
    const char *line, *eol, *ns, *ne, *vs, *ve;
    int in_section = 0, done = 0, kind;
    FILE *f = fopen(local_path, "wb");
    free(local_path);
    if (!f)
    {
        free(text);
        return 0;
    }
    for (line = text ? text : ""; *line; line = *eol ? eol + 1 : eol)
    {
        eol = strchr(line, '\n');
        if (!eol)
            eol = line + strlen(line);
        kind = parse_line(line, eol, &ns, &ne, &vs, &ve);
        if (kind == 1)
        {
            /* The section ends without the key: it goes in before the next section. */
            if (in_section && !done)
            {
                fprintf(f, "%s=%s\n", key, value);
                done = 1;
            }
            in_section = same_name(ns, ne, section);
        }
        if (kind == 2 && in_section && !done && same_name(ns, ne, key))
        {
            fprintf(f, "%s=%s\n", key, value);
            done = 1;
            continue;
        }
        fwrite(line, 1, eol - line, f);
        fputc('\n', f);
    }
    if (!done)
    {
        if (!in_section)
            fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, value);
    }
    fclose(f);
    free(text);
    return 1;
}
