/* Stand-in for the one Windows API call the program makes, kernel32 GetPrivateProfileString, which Linux lacks:
   reads key=value under [section] from an INI file, else gives the default. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *default_value,
                            char *value, int size, const char *file_path)
{
    char path[4096], line[4096], *found = NULL, *p;
    int in_section = 0, n;
    snprintf(path, sizeof path, "%s", file_path);
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    FILE *f = fopen(path, "r");
    while (f && !found && fgets(line, sizeof line, f)) {
        char *s = trim(line);
        if (*s == '[' && (p = strchr(s, ']'))) {
            *p = 0;
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && *s != ';' && (p = strchr(s, '='))) {
            *p = 0;
            if (strcasecmp(trim(s), key) == 0)
                found = trim(p + 1);
        }
    }
    if (f)
        fclose(f);
    if (!found)
        found = default_value ? (char *)default_value : "";
    n = (int)strlen(found);
    if (n > size - 1)
        n = size - 1;
    if (n < 0)
        return 0;
    memcpy(value, found, n);
    value[n] = 0;
    return n;
}
