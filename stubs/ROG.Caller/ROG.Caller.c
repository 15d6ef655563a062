/*
 * Stand-in for ROG.Caller.dll, the product's native desktop window host that HookLib's Program
 * calls. This machine has no such window host, so CreateCallerWindow creates no window and
 * answers ERROR_CODE_CREATE_CONTROLLS_FAILED, which ends Program.RunCallerWindow's loop at once;
 * DestroyCallerWindow does nothing.
 */
#include <stdint.h>
#include <stddef.h>

#define ERROR_CODE_CREATE_CONTROLLS_FAILED ((int32_t)0x8000000F)

int32_t CreateCallerWindow(void **phSyncThread)
{
    if (phSyncThread != NULL)
        *phSyncThread = NULL;
    return ERROR_CODE_CREATE_CONTROLLS_FAILED;
}

void DestroyCallerWindow(void)
{
}
