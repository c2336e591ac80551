// Stand-in for Windows' winmm (MCI): keeps opened aliases, answers MCI's error codes, prints each command, plays nothing.
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_MISSING_PARAMETER 273
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289

#define MAX_ALIASES 64
static char aliases[MAX_ALIASES][128];

// .NET marshals CharSet.Unicode strings as UTF-16; the commands are printed and the paths opened as UTF-8.
static void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s && n + 5 < size; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

// Splits the command into words in place; a "quoted path" is one word.
static int split(char *s, char **words, int max)
{
    int n = 0;
    while (*s && n < max)
    {
        while (*s == ' ') s++;
        if (!*s) break;
        if (*s == '"') { words[n++] = ++s; while (*s && *s != '"') s++; }
        else { words[n++] = s; while (*s && *s != ' ') s++; }
        if (*s) *s++ = 0;
    }
    return n;
}

static int find(const char *alias)
{
    for (int i = 0; i < MAX_ALIASES; i++) if (aliases[i][0] && strcmp(aliases[i], alias) == 0) return i;
    return -1;
}

static uint32_t open_alias(char **w, int n)
{
    const char *alias = NULL;
    for (int i = 2; i + 1 < n; i++) if (strcmp(w[i], "alias") == 0) alias = w[i + 1];
    if (n < 2 || !alias) return MCIERR_MISSING_PARAMETER;
    FILE *f = fopen(w[1], "rb");
    if (!f) return MCIERR_FILE_NOT_FOUND;
    fclose(f);
    if (find(alias) >= 0) return MCIERR_DUPLICATE_ALIAS;
    for (int i = 0; i < MAX_ALIASES; i++)
        if (!aliases[i][0] && strlen(alias) < sizeof aliases[i]) { strcpy(aliases[i], alias); return 0; }
    return MCIERR_OUT_OF_MEMORY;
}

uint32_t mciSendStringW(const uint16_t *command, uint16_t *returnValue, uint32_t returnLength, void *callback)
{
    char line[4096], *w[16];
    to_utf8(command, line, sizeof line);
    printf("[winmm] %s\n", line);
    fflush(stdout);
    if (returnValue && returnLength) returnValue[0] = 0;
    int n = split(line, w, 16);
    if (n == 0) return MCIERR_UNRECOGNIZED_COMMAND;
    if (strcmp(w[0], "open") == 0) return open_alias(w, n);
    if (strcmp(w[0], "close") == 0 && n > 1 && strcmp(w[1], "all") == 0)
    {
        memset(aliases, 0, sizeof aliases);
        return 0;
    }
    if (strcmp(w[0], "stop") && strcmp(w[0], "play") && strcmp(w[0], "setaudio") && strcmp(w[0], "close")) return MCIERR_UNRECOGNIZED_COMMAND;
    if (n < 2) return MCIERR_MISSING_PARAMETER;
    int i = find(w[1]);
    if (i < 0) return MCIERR_INVALID_DEVICE_NAME;
    if (strcmp(w[0], "close") == 0) aliases[i][0] = 0;
    return 0;
}

int mciGetErrorStringW(uint32_t error, uint16_t *text, uint32_t length)
{
    const char *s;
    switch (error)
    {
        case MCIERR_UNRECOGNIZED_COMMAND: s = "The command is not recognized."; break;
        case MCIERR_INVALID_DEVICE_NAME: s = "The device is not open or not recognized."; break;
        case MCIERR_OUT_OF_MEMORY: s = "Out of memory."; break;
        case MCIERR_MISSING_PARAMETER: s = "The command is missing a parameter."; break;
        case MCIERR_FILE_NOT_FOUND: s = "The file was not found."; break;
        case MCIERR_DUPLICATE_ALIAS: s = "The alias is already in use."; break;
        default: return 0;
    }
    if (!text || length == 0) return 0;
    uint32_t i = 0;
    for (; s[i] && i + 1 < length; i++) text[i] = (uint16_t)s[i];
    text[i] = 0;
    return 1;
}
