/* Stand-in for the user32, kernel32 and setupapi calls that src/ makes outside its own Windows
   guards; Mono has no such libraries. The csproj builds this file into libuser32.so,
   libkernel32.so and libsetupapi.so beside the exe. There are no other processes' windows to
   reach and no serial devices to list. */
#include <errno.h>
#include <stdint.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_ITEMS 259
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* user32: the same name gives the same id (0xC000-0xFFFF) in every process. */
unsigned int RegisterWindowMessageW(const uint16_t *name) {
    uint32_t hash = 2166136261u;
    for (; name && *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000u + hash % 0x4000u;
}
int PostMessage(void *window, unsigned int message, void *wparam, void *lparam) { return 0; }
int IsIconic(void *window) { return 0; }

/* kernel32: no DOS devices to list. */
int QueryDosDeviceW(const uint16_t *device, uint16_t *target, int capacity) { errno = ERROR_FILE_NOT_FOUND; return 0; }

/* setupapi: no devices of any class. */
void *SetupDiGetClassDevsW(void *guid, const uint16_t *enumerator, void *parent, unsigned int flags) { errno = ERROR_INVALID_HANDLE; return INVALID_HANDLE_VALUE; }
int SetupDiEnumDeviceInfo(void *devices, unsigned int index, void *device) { errno = ERROR_NO_MORE_ITEMS; return 0; }
void *SetupDiOpenDevRegKey(void *devices, void *device, unsigned int scope, unsigned int profile, unsigned int type, unsigned int access) { errno = ERROR_INVALID_HANDLE; return INVALID_HANDLE_VALUE; }
int SetupDiDestroyDeviceInfoList(void *devices) { errno = ERROR_INVALID_HANDLE; return 0; }
