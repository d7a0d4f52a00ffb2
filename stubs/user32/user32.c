/*
 * Stand-in for the Windows user32.dll, loaded by mono through the dllmap in
 * TORREBEX.Update.dll.config. It holds only the entry points the library calls. The window calls
 * answer plainly: no system menu, no flashing, no beep. The clipboard calls put Unicode text on
 * the X clipboard through xclip.
 */
#include <stdio.h>
#include <stddef.h>

#define CF_UNICODETEXT 13

void *GetSystemMenu(void *hWnd, int bRevert) { return NULL; }
int RemoveMenu(void *hMenu, int nPosition, int wFlags) { return 0; }
int FlashWindow(void *hWnd, int bInvert) { return 0; }
int MessageBeep(int uType) { return 1; }

int OpenClipboard(void *hWndNewOwner) { return 1; }
int EmptyClipboard(void) { return 1; }
int CloseClipboard(void) { return 1; }

/* hMem holds NUL-terminated UTF-16 text; it is written to xclip as UTF-8. */
void *SetClipboardData(unsigned int uFormat, void *hMem)
{
    const unsigned short *text = hMem;
    FILE *xclip;
    if (uFormat != CF_UNICODETEXT || text == NULL || (xclip = popen("xclip -selection clipboard -i", "w")) == NULL)
    {
        return NULL;
    }
    for (; *text; text++)
    {
        unsigned int c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        if (c < 0x80)
        {
            fputc(c, xclip);
        }
        else if (c < 0x800)
        {
            fputc(0xC0 | c >> 6, xclip);
            fputc(0x80 | (c & 0x3F), xclip);
        }
        else if (c < 0x10000)
        {
            fputc(0xE0 | c >> 12, xclip);
            fputc(0x80 | (c >> 6 & 0x3F), xclip);
            fputc(0x80 | (c & 0x3F), xclip);
        }
        else
        {
            fputc(0xF0 | c >> 18, xclip);
            fputc(0x80 | (c >> 12 & 0x3F), xclip);
            fputc(0x80 | (c >> 6 & 0x3F), xclip);
            fputc(0x80 | (c & 0x3F), xclip);
        }
    }
    return pclose(xclip) == 0 ? hMem : NULL;
}
