/*
 * Stand-in for the parts of shell32.dll the bar calls, for Linux. SHAppBarMessage plays a plain
 * shell that grants every app bar what it asks for; SHGetFileInfo finds no icon.
 */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {
    uint32_t cbSize;
    intptr_t hWnd;
    uint32_t uCallbackMessage, uEdge;
    RECT rc;
    intptr_t lParam;
} APPBARDATA;

/* ABM_NEW, ABM_REMOVE, ABM_QUERYPOS and ABM_SETPOS all succeed and leave the rectangle as it was
 * proposed; the notifications ABM_ACTIVATE and ABM_WINDOWPOSCHANGED are acknowledged. */
uintptr_t SHAppBarMessage(uint32_t msg, APPBARDATA *data)
{
    return data != 0 && data->cbSize >= sizeof *data;
}

typedef struct {
    intptr_t hIcon;
    int32_t iIcon;
    uint32_t dwAttributes;
    uint16_t szDisplayName[260], szTypeName[80];
} SHFILEINFO;

uintptr_t SHGetFileInfoW(const uint16_t *path, uint32_t attributes, SHFILEINFO *info, uint32_t size, uint32_t flags)
{
    info->hIcon = 0;
    return 0;
}
