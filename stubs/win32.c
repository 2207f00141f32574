/* Stand-in for the Windows API that Larpcord.exe calls (user32, gdi32, dwmapi), for Mono off
   Windows: each function does nothing and reports success. The screen answers 96 dpi. */
#include <stdint.h>

int SetProcessDPIAware(void) { return 1; }
int SetProcessDpiAwarenessContext(intptr_t value) { return 1; }
intptr_t GetDC(intptr_t hwnd) { return 1; }
int ReleaseDC(intptr_t hwnd, intptr_t dc) { return 1; }
/* 88 is LOGPIXELSX. */
int GetDeviceCaps(intptr_t dc, int index) { return index == 88 ? 96 : 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t hwnd, int msg, int wparam, int lparam) { return 0; }
int DwmSetWindowAttribute(intptr_t hwnd, int attribute, int *value, int size) { return 0; }
