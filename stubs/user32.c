/* Stands in for Windows' user32.dll on Linux, where Mono has none: EasyWin calls SendMessageW only to set a text
   box's cue banner (EM_SETCUEBANNER). Answers 0: no cue text here. stubs/setup.sh builds it as .state/lib/libuser32.so,
   which Mono loads for "user32.dll" (stubs/env.sh puts that folder on LD_LIBRARY_PATH). */
#include <stdint.h>

intptr_t SendMessageW(void *window, int message, intptr_t wParam, const void *lParam)
{
    return 0;
}
