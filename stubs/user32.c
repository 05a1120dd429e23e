/* Stand-in for Windows' user32 (the window manager these machines lack), built into libuser32.so
   so that DllImport("user32.dll") resolves under Mono. Only ShowWindow, which
   BrilariaUtils.MaximizeApplication calls: it prints the call to stderr and reports success. */
#include <stdio.h>

int ShowWindow(void *hWnd, int nCmdShow)
{
    fprintf(stderr, "user32 stand-in: ShowWindow(%p, %d)\n", hWnd, nCmdShow);
    return 1;
}
