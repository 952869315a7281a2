/*
 * Stand-in for the Win32 calls that Mono on Linux lacks, reached through the Mono dllmap in
 * dllmap.config (kernel32, user32, uxtheme, wintrust -> libwin32stub.so). Each does on this OS what
 * its caller needs:
 *   AttachConsole (UI/Cli.cs)              - a process here already has its parent's terminal on its
 *                                            standard handles: true when stdout or stderr is one.
 *   GetCurrentPackageFullName (Updates.cs) - no app-package identity exists here: APPMODEL_ERROR_NO_PACKAGE.
 *   WinVerifyTrust (Updates.cs)            - there is no Authenticode trust provider here, so no file
 *                                            verifies: TRUST_E_PROVIDER_UNKNOWN (the close call succeeds).
 *   PrintWindow (BugReportForm.cs)         - copies the window's pixels from the X server (Mono's window
 *                                            handle is its X window) into the Graphics whose "HDC"
 *                                            libgdiplus hands out.
 *   SetWindowTheme (FormDialog.cs)         - no visual styles here: E_NOTIMPL, nothing changes.
 * Build: gcc -shared -fPIC -o libwin32stub.so win32stub.c -ldl
 */
#include <dlfcn.h>
#include <stdint.h>
#include <unistd.h>

typedef int BOOL;

BOOL AttachConsole(int32_t processId)
{
    (void)processId;
    return isatty(1) || isatty(2);
}

int32_t GetCurrentPackageFullName(int32_t *length, uint16_t *name)
{
    (void)name;
    if (length) *length = 0;
    return 15700; /* APPMODEL_ERROR_NO_PACKAGE */
}

/* WINTRUST_DATA as Updates.cs lays it out; only the state action is read. */
struct WinTrustData { uint32_t cbStruct; void *policy, *sip; uint32_t ui, revocation, unionChoice; void *file; uint32_t stateAction; };

int32_t WinVerifyTrust(void *hwnd, const void *action, struct WinTrustData *data)
{
    (void)hwnd; (void)action;
    if (data && data->stateAction == 2) return 0; /* WTD_STATEACTION_CLOSE: nothing was opened */
    return (int32_t)0x800B0001;                   /* TRUST_E_PROVIDER_UNKNOWN */
}

int32_t SetWindowTheme(void *hwnd, const uint16_t *app, const uint16_t *idList)
{
    (void)hwnd; (void)app; (void)idList;
    return (int32_t)0x80004001; /* E_NOTIMPL */
}

/* The leading fields of Xlib's XImage, and the X and GDI+ calls used, bound at run time. */
static int Quiet(void *display, void *event) { (void)display; (void)event; return 0; }

typedef struct { int width, height, xoffset, format; char *data; int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel; } XImagePart;

BOOL PrintWindow(void *hwnd, void *hdc, uint32_t flags)
{
    (void)flags;
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY), *gdip = dlopen("libgdiplus.so.0", RTLD_LAZY);
    if (!gdip) gdip = dlopen("libgdiplus.so", RTLD_LAZY);
    if (!x11 || !gdip || !hwnd || !hdc) return 0;
    void *(*openDisplay)(const char *) = dlsym(x11, "XOpenDisplay");
    int (*closeDisplay)(void *) = dlsym(x11, "XCloseDisplay");
    int (*getGeometry)(void *, unsigned long, unsigned long *, int *, int *, unsigned *, unsigned *, unsigned *, unsigned *) = dlsym(x11, "XGetGeometry");
    XImagePart *(*getImage)(void *, unsigned long, int, int, unsigned, unsigned, unsigned long, int) = dlsym(x11, "XGetImage");
    int (*destroyImage)(XImagePart *) = dlsym(x11, "XDestroyImage");
    int (*fromScan0)(int, int, int, int, void *, void **) = dlsym(gdip, "GdipCreateBitmapFromScan0");
    int (*drawImage)(void *, void *, int, int) = dlsym(gdip, "GdipDrawImageI");
    int (*disposeImage)(void *) = dlsym(gdip, "GdipDisposeImage");
    int (*getDC)(void *, void **) = dlsym(gdip, "GdipGetDC");
    int (*releaseDC)(void *, void *) = dlsym(gdip, "GdipReleaseDC");
    void *(*setErrorHandler)(void *) = dlsym(x11, "XSetErrorHandler");
    int (*sync)(void *, int) = dlsym(x11, "XSync");
    if (!getDC || !releaseDC || !setErrorHandler || !sync || !openDisplay || !closeDisplay || !getGeometry || !getImage || !destroyImage || !fromScan0 || !drawImage || !disposeImage) return 0;

    BOOL painted = 0;
    void *display = openDisplay(NULL);
    if (!display) return 0;
    unsigned long root, window = (unsigned long)(uintptr_t)hwnd;
    int x, y;
    unsigned w, h, border, depth;
    XImagePart *image;
    /* A window partly off the screen gives BadMatch, which Xlib's default handler would end the
       process for; the error only makes this call fail. Mono's own handler is put back after. */
    void *previous = setErrorHandler((void *)Quiet);
    if (getGeometry(display, window, &root, &x, &y, &w, &h, &border, &depth)
        && (image = getImage(display, window, 0, 0, w, h, ~0UL, 2 /* ZPixmap */)) != NULL)
    {
        void *bitmap = NULL;
        /* 32 bits a pixel in BGRX order: made opaque, it is GDI+'s PixelFormat32bppARGB. The HDC
           is the GpGraphics. */
        int ok = image->bits_per_pixel == 32 && image->byte_order == 0;
        for (int row = 0; ok && row < image->height; row++)
            for (int col = 0; col < image->width; col++)
                image->data[row * image->bytes_per_line + col * 4 + 3] = (char)0xFF;
        if (ok && fromScan0(image->width, image->height, image->bytes_per_line, 0x0026200A, image->data, &bitmap) == 0)
        {
            /* The Graphics refuses drawing while its DC is out: released for the draw, then taken
               again, so the caller's ReleaseHdc still finds it out. */
            void *again = NULL;
            if (releaseDC(hdc, hdc) == 0)
            {
                painted = drawImage(hdc, bitmap, 0, 0) == 0;
                getDC(hdc, &again);
            }
            disposeImage(bitmap);
        }
        destroyImage(image);
    }
    sync(display, 0);
    setErrorHandler(previous);
    closeDisplay(display);
    return painted;
}
