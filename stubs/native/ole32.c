/* Stand-in for ole32.dll (Windows): no Office program runs here, so there is no running object table. */
#include <stdint.h>

#define MK_E_UNAVAILABLE ((int32_t)0x800401E3)

int32_t GetRunningObjectTable(int32_t reserved, void **table)
{
    *table = 0;
    return MK_E_UNAVAILABLE;
}

int32_t CreateBindCtx(int32_t reserved, void **context)
{
    *context = 0;
    return MK_E_UNAVAILABLE;
}
