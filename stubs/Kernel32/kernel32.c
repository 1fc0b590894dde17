/* Stand-in for the Windows kernel32.dll language functions the window calls: the user's UI
   language comes from the POSIX locale (LC_ALL, else LC_MESSAGES, else LANG) as a Windows LANGID;
   a thread's UI language is what SetThreadUILanguage last set on it, else the user's. */
#include <stdlib.h>
#include <string.h>

static const struct { const char *locale; unsigned short langid; } locales[] = {
    {"en_US", 0x0409}, {"en_GB", 0x0809}, {"de_DE", 0x0407}, {"fr_FR", 0x040C},
    {"es_ES", 0x0C0A}, {"it_IT", 0x0410}, {"ja_JP", 0x0411}, {"ko_KR", 0x0412},
    {"zh_CN", 0x0804}, {"zh_TW", 0x0404}, {"pt_BR", 0x0416}, {"ru_RU", 0x0419},
};

static __thread unsigned short threadUILanguage;

unsigned short GetUserDefaultUILanguage(void)
{
    const char *names[] = {"LC_ALL", "LC_MESSAGES", "LANG"};
    const char *value = NULL;
    for (int i = 0; i < 3 && (value == NULL || *value == '\0'); i++)
        value = getenv(names[i]);
    /* No locale, or the plain C/POSIX one, is the system's base language: English (US). */
    if (value == NULL || *value == '\0' || strcmp(value, "C") == 0 || strncmp(value, "C.", 2) == 0 || strcmp(value, "POSIX") == 0)
        return 0x0409;
    for (size_t i = 0; i < sizeof locales / sizeof locales[0]; i++)
        if (strncmp(value, locales[i].locale, 5) == 0)
            return locales[i].langid;
    return 0x1000; /* LOCALE_CUSTOM_UNSPECIFIED: a language without a LANGID here */
}

unsigned short SetThreadUILanguage(unsigned short langId)
{
    threadUILanguage = langId;
    return langId;
}

unsigned short GetThreadUILanguage(void)
{
    return threadUILanguage != 0 ? threadUILanguage : GetUserDefaultUILanguage();
}
