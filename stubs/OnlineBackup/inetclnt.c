/* Stand-in for the host program's internet client library (InetClnt.dll) and the two Windows loader calls
   that reach it (kernel32 LoadLibrary / GetProcAddress), mapped for Mono by App.config: loading
   "InetClnt.dll" gives a handle whose only entry point, ICInitialize, starts the client and answers 0. */
#include <stdint.h>
#include <string.h>
#include <ctype.h>

static int s_module;

static uint64_t ICInitialize(uint32_t reserved)
{
    (void)reserved;
    return 0;
}

/* the file name part of a UTF-16 path equals (ignoring case) an ASCII name */
static int is_named(const uint16_t *path, const char *name)
{
    const uint16_t *p = path, *base = path;
    size_t i;
    for (; *p; p++)
        if (*p == '\\' || *p == '/')
            base = p + 1;
    for (i = 0; name[i]; i++)
        if (base[i] > 127 || tolower(base[i]) != tolower((unsigned char)name[i]))
            return 0;
    return base[i] == 0;
}

void *LoadLibraryW(const uint16_t *fileName)
{
    return fileName && is_named(fileName, "InetClnt.dll") ? &s_module : NULL;
}

void *LoadLibrary(const uint16_t *fileName)
{
    return LoadLibraryW(fileName);
}

void *GetProcAddress(void *module, const char *procName)
{
    return module == &s_module && strcmp(procName, "ICInitialize") == 0 ? (void *)&ICInitialize : NULL;
}
