/*
 * STAND-IN for the one Windows API call that Mono lacks on the tray's path: user32.dll DestroyIcon,
 * which Simgeler.Durum calls after Bitmap.GetHicon. Under Mono, GetHicon comes from libgdiplus, whose
 * "HICON" is a cloned GDI+ image; destroying it means disposing that image. Built to libuser32.so
 * (see user32.targets), which Mono loads for "user32.dll" from beside the exe or from LD_LIBRARY_PATH.
 */
#include <dlfcn.h>
#include <stddef.h>

typedef int (*GdipDisposeImage_t)(void *image);

/* BOOL DestroyIcon(HICON hIcon): nonzero on success. */
int DestroyIcon(void *hIcon)
{
    static GdipDisposeImage_t dispose;
    if (hIcon == NULL) return 0;
    if (dispose == NULL)
    {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_NOW);
        if (gdiplus == NULL) return 0;
        dispose = (GdipDisposeImage_t)dlsym(gdiplus, "GdipDisposeImage");
        if (dispose == NULL) return 0;
    }
    return dispose(hIcon) == 0; /* GDI+ Ok */
}
