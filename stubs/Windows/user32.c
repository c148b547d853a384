/*
 * A plain stand-in for Windows' user32.dll, which does not exist on these machines. The file
 * dialogs ask it for their owner window, and there is no window here.
 */
#include <stddef.h>

void *GetForegroundWindow(void)
{
    return NULL;
}
