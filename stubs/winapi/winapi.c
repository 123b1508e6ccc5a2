/*
 * Stand-in for two Windows calls that MainFrom makes through DllImport, so the form
 * runs under Mono on Linux (App.config maps user32.dll and Gdi32.dll to this library):
 *   user32.dll SystemParametersInfo(SPI_GETWORKAREA) -> the size of the X screen
 *       (XOpenDisplay(NULL); 1024x768 when there is no display)
 *   Gdi32.dll  CreateRoundRectRgn -> a plain rectangular libgdiplus region
 *       (GdipCreateRegionRect), since Mono's Region.FromHrgn hands the handle to
 *       libgdiplus's GdipCreateRegionHrgn, which clones a GpRegion. Corners stay square.
 * Declarations are written out here so neither libx11-dev nor a gdiplus header is needed.
 */
#include <string.h>

typedef struct _XDisplay Display;
extern Display *XOpenDisplay(const char *name);
extern int XDefaultScreen(Display *dpy);
extern int XDisplayWidth(Display *dpy, int screen);
extern int XDisplayHeight(Display *dpy, int screen);
extern int XCloseDisplay(Display *dpy);

typedef struct { float X, Y, Width, Height; } GpRectF;
extern int GdipCreateRegionRect(const GpRectF *rect, void **region);

typedef struct { int left, top, right, bottom; } RECT;

#define SPI_GETWORKAREA 0x30

int SystemParametersInfo(unsigned int uAction, unsigned int uParam, void *pvParam, unsigned int fWinIni)
{
    RECT r = { 0, 0, 1024, 768 };
    Display *dpy;
    (void)uParam; (void)fWinIni;
    if (uAction != SPI_GETWORKAREA || pvParam == NULL)
        return 0;
    dpy = XOpenDisplay(NULL);
    if (dpy != NULL) {
        int screen = XDefaultScreen(dpy);
        r.right = XDisplayWidth(dpy, screen);
        r.bottom = XDisplayHeight(dpy, screen);
        XCloseDisplay(dpy);
    }
    memcpy(pvParam, &r, sizeof r);
    return 1;
}

/* CharSet.Auto may make Mono look for the A or W name as well. */
int SystemParametersInfoA(unsigned int a, unsigned int u, void *p, unsigned int f) { return SystemParametersInfo(a, u, p, f); }
int SystemParametersInfoW(unsigned int a, unsigned int u, void *p, unsigned int f) { return SystemParametersInfo(a, u, p, f); }

void *CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse)
{
    GpRectF rect;
    void *region = NULL;
    (void)widthEllipse; (void)heightEllipse;
    rect.X = (float)left;
    rect.Y = (float)top;
    rect.Width = (float)(right - left);
    rect.Height = (float)(bottom - top);
    if (GdipCreateRegionRect(&rect, &region) != 0)
        return NULL;
    return region;
}
