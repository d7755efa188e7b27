/*
 * Stand-in for the user32.dll calls that Mono cannot resolve on Linux. It is not the Windows
 * host: it only lets the program's own code run. RegisterWindowMessage gives a stable id in
 * 0xC000-0xFFFF worked out from the name; PostMessage, ReleaseCapture and SendMessage return
 * plainly and do nothing else, so starting the program and dragging a window's header run.
 * The build compiles it into libuser32.dll.so, where Mono looks first for user32.dll.
 */
#include <stdint.h>

unsigned int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 2166136261u;
    for (; name != 0 && *name != 0; name++)
        hash = (hash ^ (unsigned char)*name) * 16777619u;
    return 0xC000u + hash % 0x4000u;
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    return 1;
}

int ReleaseCapture(void)
{
    return 1;
}

void *SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    return 0;
}
