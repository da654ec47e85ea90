/*
 * kernel32.c - stand-in for the kernel32.dll functions LoadLibrary, GetProcAddress and
 * FreeLibrary (with GetLastError/SetLastError), used by TaltaRen's Utilities.loadLibrary /
 * freeLibrary / mapDLLFuncPtrToDelegate, mapped onto dlopen / dlsym / dlclose.
 * Built as bin/libkernel32stub.so; an assembly config beside TaltaRen.dll maps kernel32.dll to
 * it (<dllmap dll="kernel32.dll" target="libkernel32stub.so" os="!windows"/>).
 *
 *   void*    LoadLibraryA(const char* name)    also exported as LoadLibrary
 *   void*    LoadLibraryW(const char16_t* name) UTF-16 name (CharSet.Unicode declarations)
 *   void*    GetProcAddress(void* module, const char* name)
 *   int32_t  FreeLibrary(void* module)          BOOL: nonzero on success
 *   uint32_t GetLastError(void)
 *   void     SetLastError(uint32_t code)
 *
 * dlopen(name, RTLD_NOW | RTLD_LOCAL): a bare name is searched along LD_LIBRARY_PATH (and the
 * system paths); as Windows does, a name without an extension is tried again with ".dll".
 * Failures set the calling thread's last error, Windows codes: 126 ERROR_MOD_NOT_FOUND (load),
 * 127 ERROR_PROC_NOT_FOUND (lookup), 6 ERROR_INVALID_HANDLE (NULL module), 87
 * ERROR_INVALID_PARAMETER (NULL name). The same code is stored in errno, which is what Mono's
 * Marshal.GetLastWin32Error reads for a [DllImport(SetLastError = true)] call on Linux.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_INVALID_HANDLE     6u
#define ERROR_INVALID_PARAMETER  87u
#define ERROR_MOD_NOT_FOUND      126u
#define ERROR_PROC_NOT_FOUND     127u

static __thread uint32_t lastError;

static void set_error(uint32_t code)
{
    lastError = code;
    errno = (int)code;
}

static void *open_library(const char *name)
{
    void *h;
    const char *base;

    if (name == NULL || name[0] == '\0')
    {
        set_error(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    dlerror();
    h = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    base = strrchr(name, '/');
    base = base ? base + 1 : name;
    if (h == NULL && strchr(base, '.') == NULL)
    {
        size_t len = strlen(name);
        char *withExt = malloc(len + 5);
        if (withExt != NULL)
        {
            memcpy(withExt, name, len);
            memcpy(withExt + len, ".dll", 5);
            h = dlopen(withExt, RTLD_NOW | RTLD_LOCAL);
            free(withExt);
        }
    }
    if (h == NULL)
    {
        set_error(ERROR_MOD_NOT_FOUND);
    }
    return h;
}

/* A UTF-16LE name (ASCII range kept, others replaced by '?') as a malloc'd narrow string. */
static char *narrow(const uint16_t *w)
{
    size_t n = 0;
    size_t i;
    char *s;

    while (w[n] != 0)
    {
        n++;
    }
    s = malloc(n + 1);
    if (s == NULL)
    {
        return NULL;
    }
    for (i = 0; i < n; i++)
    {
        s[i] = (w[i] < 0x80) ? (char)w[i] : '?';
    }
    s[n] = '\0';
    return s;
}

/* Looks like a UTF-16LE string handed to the ANSI entry point (Mono binds an entry point by its
 * plain name first, whatever the declared CharSet): "a\0b\0...". */
static int looks_wide(const char *name)
{
    return name != NULL && name[0] != '\0' && name[1] == '\0' && name[2] != '\0' &&
           name[3] == '\0';
}

static void *load_ansi(const char *name)
{
    if (looks_wide(name))
    {
        char *s = narrow((const uint16_t *)(const void *)name);
        void *h;
        if (s == NULL)
        {
            set_error(ERROR_MOD_NOT_FOUND);
            return NULL;
        }
        h = open_library(s);
        free(s);
        return h;
    }
    return open_library(name);
}

EXPORT void *LoadLibraryA(const char *name)
{
    return load_ansi(name);
}

EXPORT void *LoadLibrary(const char *name)
{
    return load_ansi(name);
}

EXPORT void *LoadLibraryW(const uint16_t *name)
{
    char *s;
    void *h;

    if (name == NULL)
    {
        set_error(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    s = narrow(name);
    if (s == NULL)
    {
        set_error(ERROR_MOD_NOT_FOUND);
        return NULL;
    }
    h = open_library(s);
    free(s);
    return h;
}

EXPORT void *GetProcAddress(void *module, const char *name)
{
    void *p;

    if (module == NULL)
    {
        set_error(ERROR_INVALID_HANDLE);
        return NULL;
    }
    /* Lookup by ordinal (a small integer in place of the name) has no dlsym equivalent. */
    if (name == NULL || (uintptr_t)name < 0x10000)
    {
        set_error(ERROR_PROC_NOT_FOUND);
        return NULL;
    }
    dlerror();
    p = dlsym(module, name);
    if (p == NULL)
    {
        set_error(ERROR_PROC_NOT_FOUND);
    }
    return p;
}

EXPORT int32_t FreeLibrary(void *module)
{
    if (module == NULL)
    {
        set_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    if (dlclose(module) != 0)
    {
        set_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    return 1;
}

EXPORT uint32_t GetLastError(void)
{
    return lastError;
}

EXPORT void SetLastError(uint32_t code)
{
    lastError = code;
}
