/* Stand-in for the two calls that the launcher's Program makes into Windows's user32.dll, which
 * Mono has none of. Built beside 喵Box.exe as libuser32.so, where Mono looks for "user32.dll". */
#include <stdint.h>

/* Like Windows, the same name gives the same id in 0xC000 to 0xFFFF, in every process. */
uint32_t RegisterWindowMessage(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    if (!name) return 0;
    for (; *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000u + hash % 0x4000u;
}

/* Nothing here carries window messages between processes: nothing is posted. */
int32_t PostMessage(void *hwnd, uint32_t message, void *wParam, void *lParam)
{
    (void)hwnd; (void)message; (void)wParam; (void)lParam;
    return 0;
}
