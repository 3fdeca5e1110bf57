/* Stand-in for the Windows calls that the launcher declares: gdi32's AddFontResource and
 * RemoveFontResource, and user32's SendMessageTimeout. Nothing is registered or broadcast; each
 * call prints one line to stderr saying what it was handed and what it returns.
 * TriangleBlueFontLauncher.exe.config maps gdi32.dll and user32.dll here under Mono. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

int AddFontResource(const char *path)
{
    unsigned char h[12];
    int fonts = 0;
    FILE *f = fopen(path, "rb");
    if (f != NULL && fread(h, 1, sizeof h, f) >= 4)
    {
        if (memcmp(h, "\0\1\0\0", 4) == 0 || memcmp(h, "OTTO", 4) == 0 || memcmp(h, "true", 4) == 0)
            fonts = 1;
        else if (memcmp(h, "ttcf", 4) == 0)
            fonts = (h[8] << 24) | (h[9] << 16) | (h[10] << 8) | h[11];
    }
    if (f != NULL)
        fclose(f);
    fprintf(stderr, "AddFontResource(%s) = %d\n", path, fonts);
    return fonts;
}

int RemoveFontResource(const char *path)
{
    fprintf(stderr, "RemoveFontResource(%s) = 1\n", path);
    return 1;
}

intptr_t SendMessageTimeout(void *hwnd, unsigned msg, intptr_t wparam, intptr_t lparam,
                            unsigned flags, unsigned timeout, intptr_t *result)
{
    *result = 0;
    fprintf(stderr, "SendMessageTimeout(0x%X) = 1\n", msg);
    return 1;
}
