/* Stand-in for the two Windows kernel32 INI calls that ConfigManager makes,
 * GetPrivateProfileStringW and WritePrivateProfileStringW, built as libkernel32.so
 * where Windows is absent (the tests under Mono). Strings come in as UTF-16;
 * the file is read and written as UTF-8 text. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>

typedef struct
{
    char **line;
    long count;
} lines;

/* a new UTF-8 copy of a UTF-16 string */
static char *to_utf8(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        unsigned long c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* copies UTF-8 text into a UTF-16 buffer of size characters, zero-terminated; returns the characters copied */
static unsigned from_utf8(const char *s, char16_t *buffer, unsigned size)
{
    unsigned n = 0;
    if (size == 0) return 0;
    while (*s && n + 1 < size)
    {
        unsigned long c = (unsigned char)*s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n + 2 >= size) break;
            c -= 0x10000;
            buffer[n++] = 0xD800 + (c >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        buffer[n++] = c;
    }
    buffer[n] = 0;
    return n;
}

static void insert(lines *l, long at, char *line)
{
    l->line = realloc(l->line, (l->count + 1) * sizeof *l->line);
    memmove(l->line + at + 1, l->line + at, (l->count - at) * sizeof *l->line);
    l->line[at] = line;
    l->count++;
}

static lines read_lines(const char *path)
{
    lines l = { NULL, 0 };
    char *text = NULL;
    size_t capacity = 0;
    ssize_t length;
    FILE *f = fopen(path, "r");
    if (!f) return l;
    while ((length = getline(&text, &capacity, f)) >= 0)
    {
        while (length > 0 && (text[length - 1] == '\n' || text[length - 1] == '\r')) text[--length] = 0;
        insert(&l, l.count, strdup(text));
    }
    free(text);
    fclose(f);
    return l;
}

static void free_lines(lines *l)
{
    for (long i = 0; i < l->count; i++) free(l->line[i]);
    free(l->line);
}

static const char *skip_blanks(const char *s)
{
    while (isspace((unsigned char)*s)) s++;
    return s;
}

/* the length of the n characters at s less trailing blanks */
static size_t without_trailing_blanks(const char *s, size_t n)
{
    while (n > 0 && isspace((unsigned char)s[n - 1])) n--;
    return n;
}

/* whether the n characters at s, less trailing blanks, are name, ignoring case */
static int same_name(const char *s, size_t n, const char *name)
{
    n = without_trailing_blanks(s, n);
    return strlen(name) == n && strncasecmp(s, name, n) == 0;
}

/* whether line is a section header; *match tells whether it names section */
static int is_header(const char *line, const char *section, int *match)
{
    const char *s = skip_blanks(line), *end;
    if (*s != '[' || !(end = strchr(s, ']'))) return 0;
    s = skip_blanks(s + 1);
    *match = same_name(s, end - s, section);
    return 1;
}

/* the value when line sets key, else NULL */
static const char *value_of(const char *line, const char *key)
{
    const char *s = skip_blanks(line), *equals = strchr(s, '=');
    if (!equals || !same_name(s, equals - s, key)) return NULL;
    return skip_blanks(equals + 1);
}

/* the index of key's line in section, or -1; *end is set to the index after the
 * section's last non-blank line, or -1 when the section is missing */
static long find_key(lines *l, const char *section, const char *key, long *end)
{
    long i = 0, found = -1;
    int match = 0;
    while (i < l->count && !(is_header(l->line[i], section, &match) && match)) i++;
    if (i == l->count)
    {
        *end = -1;
        return -1;
    }
    for (*end = ++i; i < l->count && !is_header(l->line[i], section, &match); i++)
    {
        if (found < 0 && value_of(l->line[i], key)) found = i;
        if (*skip_blanks(l->line[i])) *end = i + 1;
    }
    return found;
}

unsigned GetPrivateProfileStringW(const char16_t *section, const char16_t *key, const char16_t *defaultValue,
                                  char16_t *buffer, unsigned size, const char16_t *file)
{
    char *s = to_utf8(section), *k = to_utf8(key), *path = to_utf8(file), *value;
    lines l = read_lines(path);
    long end, at = find_key(&l, s, k, &end);
    if (at >= 0)
    {
        const char *v = value_of(l.line[at], k);
        value = strndup(v, without_trailing_blanks(v, strlen(v)));
    }
    else
    {
        value = to_utf8(defaultValue ? defaultValue : u"");
    }
    unsigned copied = from_utf8(value, buffer, size);
    free_lines(&l);
    free(s); free(k); free(path); free(value);
    return copied;
}

long WritePrivateProfileStringW(const char16_t *section, const char16_t *key, const char16_t *value, const char16_t *file)
{
    char *s = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value), *path = to_utf8(file);
    lines l = read_lines(path);
    long end, at = find_key(&l, s, k, &end);
    char *line = malloc(strlen(k) + strlen(v) + 2);
    sprintf(line, "%s=%s", k, v);
    if (at >= 0)
    {
        free(l.line[at]);
        l.line[at] = line;
    }
    else
    {
        if (end < 0)
        {
            char *header = malloc(strlen(s) + 3);
            sprintf(header, "[%s]", s);
            insert(&l, l.count, header);
            end = l.count;
        }
        insert(&l, end, line);
    }
    long ok = 0;
    FILE *f = fopen(path, "w");
    if (f)
    {
        for (long i = 0; i < l.count; i++) fprintf(f, "%s\n", l.line[i]);
        ok = fclose(f) == 0;
    }
    free_lines(&l);
    free(s); free(k); free(v); free(path);
    return ok;
}
