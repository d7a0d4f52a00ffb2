/*
 * Stand-in for the Windows user32.dll, loaded by mono through the dllmap in
 * TORREBEX.Update.dll.config. It holds only the entry points the library calls. The window calls
 * answer plainly: no system menu, no flashing, no beep. The clipboard calls put Unicode text on
 * the X clipboard through xclip.
 */
#include <stdio.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define CF_UNICODETEXT 13

void *GetSystemMenu(void *hWnd, int bRevert) { return NULL; }
int RemoveMenu(void *hMenu, int nPosition, int wFlags) { return 0; }
int FlashWindow(void *hWnd, int bInvert) { return 0; }
int MessageBeep(int uType) { return 1; }

int OpenClipboard(void *hWndNewOwner) { return 1; }
int EmptyClipboard(void) { return 1; }
int CloseClipboard(void) { return 1; }

/* hMem holds NUL-terminated UTF-16 text; it is written to xclip as UTF-8. xclip takes the
 * clipboard in a background child after it returns, so the call waits until the clipboard hands
 * back the text, as it would at once on Windows. On success the memory is the clipboard's, as on
 * Windows: the stand-in frees it (mono's AllocHGlobal is malloc) once xclip holds the text. */
void *SetClipboardData(unsigned int uFormat, void *hMem)
{
    const unsigned short *text = hMem;
    char *utf8;
    char *back;
    size_t length = 0;
    size_t count;
    int tries;
    FILE *xclip;
    if (uFormat != CF_UNICODETEXT || text == NULL)
    {
        return NULL;
    }
    for (count = 0; text[count]; count++)
    {
    }
    utf8 = malloc(count * 3 + 1);
    back = malloc(count * 3 + 2);
    for (; *text; text++)
    {
        unsigned int c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        if (c < 0x80)
        {
            utf8[length++] = c;
        }
        else if (c < 0x800)
        {
            utf8[length++] = 0xC0 | c >> 6;
            utf8[length++] = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            utf8[length++] = 0xE0 | c >> 12;
            utf8[length++] = 0x80 | (c >> 6 & 0x3F);
            utf8[length++] = 0x80 | (c & 0x3F);
        }
        else
        {
            utf8[length++] = 0xF0 | c >> 18;
            utf8[length++] = 0x80 | (c >> 12 & 0x3F);
            utf8[length++] = 0x80 | (c >> 6 & 0x3F);
            utf8[length++] = 0x80 | (c & 0x3F);
        }
    }
    if ((xclip = popen("xclip -selection clipboard -i", "w")) == NULL)
    {
        hMem = NULL;
    }
    else
    {
        fwrite(utf8, 1, length, xclip);
        if (pclose(xclip) != 0)
        {
            hMem = NULL;
        }
    }
    for (tries = 0; hMem != NULL && tries < 250; tries++)
    {
        if ((xclip = popen("xclip -selection clipboard -o 2>/dev/null", "r")) != NULL)
        {
            count = fread(back, 1, length + 1, xclip);
            pclose(xclip);
            if (count == length && memcmp(back, utf8, length) == 0)
            {
                break;
            }
        }
        usleep(20000);
    }
    if (tries == 250)
    {
        hMem = NULL;
    }
    free(utf8);
    free(back);
    if (hMem != NULL)
    {
        free(hMem);
    }
    return hMem;
}
