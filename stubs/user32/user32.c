/*
 * Stand-in for Windows' user32.dll under mono (built as libuser32.so beside QuarkQlip.exe).
 * Only the functions that the launcher and the history cover flow call under mono are here:
 * there is no Windows message system or desktop, so hotkey registrations are accepted,
 * SendMessage answers 0 and GetForegroundWindow answers that no window is known (NULL).
 * The other user32 imports (CaretHelper, FormEditText) are reached only from the text editor,
 * which opens on Windows alone, so they are not here.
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

void *GetForegroundWindow(void)
{
    return 0;
}
