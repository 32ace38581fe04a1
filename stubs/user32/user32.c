/*
 * Stand-in for Windows' user32.dll under mono (built as libuser32.so beside QuarkQlip.exe).
 * Only the three functions that the program imports are here: there is no Windows message
 * system, so hotkey registrations are accepted and SendMessage answers 0.
 */
#include <stdint.h>

int RegisterHotKey(void *hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    return 1;
}

int UnregisterHotKey(void *hWnd, int id)
{
    return 1;
}

intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
