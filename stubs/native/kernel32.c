/*
 * Stand-in for the three Windows kernel32 calls the voice code loads its native libraries with
 * (LoadLibraryW, GetProcAddress, FreeLibrary), on dlopen/dlsym/dlclose. GameHost points the
 * plug-in's [DllImport("kernel32.dll")] at this library. The arguments are those the plug-in
 * marshals: LoadLibraryW a UTF-16 path (CharSet.Unicode), GetProcAddress a UTF-8 name
 * (CharSet.Ansi), FreeLibrary a handle, answered with a 4-byte BOOL. A failure sets errno to the
 * Win32 error code, which the plug-in reads as the last error (SetLastError = true).
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

/* Win32's codes for a module or an export that can't be found. */
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_INVALID_HANDLE 6

/* UTF-16 to UTF-8; an unpaired surrogate becomes U+FFFD. The caller frees the result. */
static char *utf16_to_utf8(const uint16_t *in)
{
    size_t n = 0;
    while (in[n] != 0) n++;
    char *out = malloc(n * 3 + 1); /* a UTF-16 unit takes at most 3 bytes, a pair 4 for 2 units */
    if (out == NULL) return NULL;
    char *o = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = in[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && in[i + 1] >= 0xDC00 && in[i + 1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[i + 1] - 0xDC00);
            i++;
        }
        else if (c >= 0xD800 && c <= 0xDFFF)
        {
            c = 0xFFFD;
        }
        if (c < 0x80)
        {
            *o++ = (char)c;
        }
        else if (c < 0x800)
        {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = '\0';
    return out;
}

EXPORT void *LoadLibraryW(const uint16_t *path)
{
    if (path == NULL)
    {
        errno = ERROR_MOD_NOT_FOUND;
        return NULL;
    }
    char *utf8 = utf16_to_utf8(path);
    if (utf8 == NULL)
    {
        errno = ENOMEM;
        return NULL;
    }
    void *module = dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
    if (module == NULL)
    {
        /* Windows has no text for the reason; the dynamic loader's is worth seeing. */
        const char *why = dlerror();
        fprintf(stderr, "[kernel32 stand-in] LoadLibraryW %s: %s\n", utf8, why != NULL ? why : "failed");
        errno = ERROR_MOD_NOT_FOUND;
    }
    free(utf8);
    return module;
}

EXPORT void *GetProcAddress(void *module, const char *name)
{
    if (module == NULL || name == NULL)
    {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    dlerror();
    void *proc = dlsym(module, name);
    if (proc == NULL) errno = ERROR_PROC_NOT_FOUND;
    return proc;
}

EXPORT int32_t FreeLibrary(void *module)
{
    if (module == NULL || dlclose(module) != 0)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}
