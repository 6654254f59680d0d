/* Stand-in for the three kernel32.dll calls that DllHost imports (LoadLibrary, GetProcAddress,
 * FreeLibrary), over dlopen, dlsym and dlclose. GrouperCSharpAPI.dll.config maps kernel32.dll to
 * this library under Mono. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

/* Non-zero on success, as FreeLibrary returns. */
int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
