/*
 * Stand-in for the two Windows kernel32 calls that IniFile declares, GetPrivateProfileString and
 * WritePrivateProfileString, which Mono on Linux does not have. Built by the sdiscover project
 * into libkernel32.so beside the .exe files, where Mono finds it. Section and key names match
 * without regard to case, and blanks around names and values are ignored, as on Windows.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Cuts the blanks, "\r" included, from both ends of s in place. */
static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* 1 when line is a "[name]" header, setting *same to whether name is section. */
static int header(const char *line, const char *section, int *same)
{
    char name[1024], *close;
    if (line[0] != '[' || (close = strchr(line, ']')) == NULL) return 0;
    snprintf(name, sizeof name, "%.*s", (int)(close - line - 1), line + 1);
    *same = strcasecmp(trim(name), section) == 0;
    return 1;
}

/* 1 when line is "key=..." for this key; *value then points at the trimmed value. */
static int keyline(char *line, const char *key, char **value)
{
    char *eq = strchr(line, '=');
    if (eq == NULL) return 0;
    *eq = '\0';
    if (strcasecmp(trim(line), key) != 0) return 0;
    *value = trim(eq + 1);
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
    char line[4096], *value = NULL;
    const char *found = def ? def : "";
    int inSection = 0, same, len;
    FILE *f = fopen(filePath, "r");
    if (f != NULL)
    {
        while (fgets(line, sizeof line, f) != NULL)
        {
            char *t = trim(line);
            if (header(t, section, &same)) inSection = same;
            else if (inSection && keyline(t, key, &value)) { found = value; break; }
        }
        fclose(f);
    }
    if (size <= 0) return 0;
    len = (int)strlen(found);
    if (len > size - 1) len = size - 1;
    memcpy(retVal, found, len);
    retVal[len] = '\0';
    return len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char *old = NULL, *line, *next, *value;
    long n = 0;
    int inSection = 0, done = 0, same;
    FILE *f = fopen(filePath, "rb");
    if (f != NULL)
    {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        fseek(f, 0, SEEK_SET);
        old = calloc(n + 1, 1);
        n = (long)fread(old, 1, n, f);
        fclose(f);
    }
    if ((f = fopen(filePath, "wb")) == NULL) { free(old); return 0; }
    /* Every line is written back as it was, except the key's own, which gets the new value; a
       missing key goes at the end of its section, a missing section at the end of the file. */
    for (line = old; line != NULL && *line != '\0'; line = next)
    {
        char copy[4096], *t;
        next = strchr(line, '\n');
        if (next != NULL) *next++ = '\0';
        snprintf(copy, sizeof copy, "%s", line);
        t = trim(copy);
        if (header(t, section, &same))
        {
            if (inSection && !done) { fprintf(f, "%s=%s\n", key, val); done = 1; }
            inSection = same;
        }
        else if (inSection && !done && keyline(t, key, &value))
        {
            fprintf(f, "%s=%s\n", key, val);
            done = 1;
            continue;
        }
        fprintf(f, "%s\n", line);
    }
    if (!done)
    {
        if (!inSection) fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, val);
    }
    fclose(f);
    free(old);
    return 1;
}
