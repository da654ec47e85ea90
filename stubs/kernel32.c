/*
 * kernel32.c - stand-in for the kernel32.dll functions LoadLibrary, GetProcAddress and
 * FreeLibrary, used by TaltaRen's Utilities.loadLibrary /
 * freeLibrary / mapDLLFuncPtrToDelegate, mapped onto dlopen / dlsym / dlclose.
 * Built as bin/libkernel32stub.so; an assembly config beside TaltaRen.dll maps kernel32.dll to
 * it (<dllmap dll="kernel32.dll" target="libkernel32stub.so" os="!windows"/>).
 *
 *   void*    LoadLibrary(const char* name)
 *   void*    GetProcAddress(void* module, const char* name)
 *   int32_t  FreeLibrary(void* module)          BOOL: nonzero on success
 *
 * dlopen(name, RTLD_NOW | RTLD_LOCAL): a bare name is searched along LD_LIBRARY_PATH (and the
 * system paths); as Windows does, a name without an extension is tried again with ".dll".
 * Failures store a Windows error code in errno, which is what Mono's Marshal.GetLastWin32Error
 * reads for a [DllImport(SetLastError = true)] call on Linux: 126 ERROR_MOD_NOT_FOUND (load),
 * 127 ERROR_PROC_NOT_FOUND (lookup), 6 ERROR_INVALID_HANDLE (NULL module), 87
 * ERROR_INVALID_PARAMETER (NULL name).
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

static void set_error(uint32_t code)
{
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

EXPORT void *LoadLibrary(const char *name)
{
    return open_library(name);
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
