/* Stand-in for NVDA's controller client (nvdaControllerClient64.dll, a Windows DLL): the three
 * exports the launcher loads, built with gcc as a Linux shared object under the DLL's file name.
 * With it in place NVDA counts as running; each text NVDA would speak is written to stdout as
 * "nvda: <text>" (UTF-16 from the caller, printed as UTF-8). */
#include <stdint.h>
#include <stdio.h>

int nvdaController_testIfRunning(void) { return 0; }

int nvdaController_cancelSpeech(void) { return 0; }

int nvdaController_speakText(const uint16_t *text)
{
    fputs("nvda: ", stdout);
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 0x3F)); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
    putchar('\n');
    fflush(stdout);
    return 0;
}
