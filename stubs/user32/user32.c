/*
 * Stand-in for the Windows user32.dll, loaded by mono through the dllmap in
 * TORREBEX.Update.dll.config. It holds only the entry points the library calls and answers
 * plainly: no system menu, no flashing, no beep and no Win32 clipboard.
 */
#include <stddef.h>

void *GetSystemMenu(void *hWnd, int bRevert) { return NULL; }
int RemoveMenu(void *hMenu, int nPosition, int wFlags) { return 0; }
int FlashWindow(void *hWnd, int bInvert) { return 0; }
int MessageBeep(int uType) { return 1; }
int OpenClipboard(void *hWndNewOwner) { return 0; }
int EmptyClipboard(void) { return 0; }
void *SetClipboardData(unsigned int uFormat, void *hMem) { return NULL; }
int CloseClipboard(void) { return 0; }
