/*
 * Stand-in for kernel32.dll's GetUserDefaultUILanguage: the Windows language ID of LANG, for the
 * languages the updater has help pages for; anything else is US English (0x0409). Mapped in by
 * <dllmap> in the program's config. Not vendor code.
 */
#include <stdlib.h>
#include <string.h>

static const struct { const char *locale; unsigned short id; } ids[] = {
    { "zh_TW", 0x0404 }, { "zh_HK", 0x0C04 }, { "zh", 0x0804 }, { "ja", 0x0411 },
    { "pt_PT", 0x0816 }, { "pt", 0x0416 }, { "ru", 0x0419 }, { "fr_CA", 0x0C0C },
    { "fr", 0x040C }, { "es_MX", 0x080A }, { "es", 0x0C0A }, { "de_AT", 0x0C07 },
    { "de_CH", 0x0807 }, { "de", 0x0407 }, { "en_GB", 0x0809 },
};

unsigned short GetUserDefaultUILanguage(void)
{
    const char *lang = getenv("LANG");
    for (size_t i = 0; lang && i < sizeof ids / sizeof ids[0]; i++) {
        size_t n = strlen(ids[i].locale);
        if (!strncmp(lang, ids[i].locale, n) && (lang[n] == 0 || strchr("_.@", lang[n])))
            return ids[i].id;
    }
    return 0x0409;
}
