/* Stand-in for user32.dll, which Mono on Linux lacks: built into libuser32.so beside
 * UpdateLauncher.exe, where Mono's probe finds it. It holds only the two calls that
 * UpdateProgressForm makes. There are no windows here, so a posted message is reported on
 * stderr instead of being delivered. */
#include <stdio.h>
#include <stdint.h>

/* Gives the same id in 0xC000-0xFFFF for the same string, in every process (FNV-1a hash). */
unsigned int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 2166136261u;
    for (; *name; name++)
        hash = (hash ^ (unsigned char)*name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

int PostMessage(intptr_t window, unsigned int message, int wParam, int lParam)
{
    fprintf(stderr, "user32 stand-in: PostMessage(0x%lx, 0x%x, %d, %d)\n", (long)window, message, wParam, lParam);
    fflush(stderr);
    return 1;
}
