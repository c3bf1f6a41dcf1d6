/*
 * Stand-in for Windows' user32.dll, which these machines lack. Nogicook calls it for the search
 * box's hint (SendMessage), the ruler strip's drag (ReleaseCapture, SendMessage) and its size
 * (SetWindowPos). Mono finds this library as libuser32.so beside the program. Every call is a
 * no-op that reports success, so the window system's own behaviour stays in place.
 */
#include <stdint.h>

intptr_t SendMessage(void *window, int message, intptr_t wParam, void *lParam)
{
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}

int SetWindowPos(void *window, void *insertAfter, int x, int y, int width, int height, unsigned int flags)
{
    return 1;
}
