/* Stand-in for the two kernel32.dll calls of decryptAC: the system locale (from LANG) and its ANSI code page. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LOCALE_IDEFAULTANSICODEPAGE 0x1004

static const struct { const char *name; unsigned lcid; int codepage; } locales[] = {
    { "en", 0x0409, 1252 }, { "de", 0x0407, 1252 }, { "fr", 0x040C, 1252 }, { "es", 0x0C0A, 1252 },
    { "it", 0x0410, 1252 }, { "nl", 0x0413, 1252 }, { "pl", 0x0415, 1250 }, { "cs", 0x0405, 1250 },
    { "hu", 0x040E, 1250 }, { "ru", 0x0419, 1251 }, { "uk", 0x0422, 1251 }, { "el", 0x0408, 1253 },
    { "tr", 0x041F, 1254 }, { "he", 0x040D, 1255 }, { "ar", 0x0401, 1256 }, { "lt", 0x0427, 1257 },
    { "vi", 0x042A, 1258 }, { "th", 0x041E, 874 }, { "ja", 0x0411, 932 }, { "zh", 0x0804, 936 },
    { "ko", 0x0412, 949 },
};
#define LOCALES (sizeof locales / sizeof locales[0])

unsigned GetSystemDefaultLCID(void)
{
    const char *lang = getenv("LANG");
    for (size_t i = 0; lang && i < LOCALES; i++)
        if (strncmp(lang, locales[i].name, 2) == 0)
            return locales[i].lcid;
    return 0x0409;
}

int GetLocaleInfo(unsigned locale, unsigned type, char *data, int size)
{
    char text[8];
    if (type != LOCALE_IDEFAULTANSICODEPAGE)
        return 0;
    for (size_t i = 0; i < LOCALES; i++)
        if ((locales[i].lcid & 0x3FF) == (locale & 0x3FF)) {
            int length = snprintf(text, sizeof text, "%d", locales[i].codepage) + 1;
            if (size < length)
                return 0;
            memcpy(data, text, length);
            return length;
        }
    return 0;
}
