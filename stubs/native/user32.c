/* Stand-in for user32.dll (Windows): no window of the stand-in is known to Windows, so none is in front. */
#include <dlfcn.h>
#include <stdint.h>

void *GetForegroundWindow(void)
{
    return 0;
}

/* Without windows there is no ancestor (NULL) and no rectangle (FALSE). */
void *GetAncestor(void *hwnd, uint32_t flags)
{
    return 0;
}

int32_t GetWindowRect(void *hwnd, int32_t *rect)
{
    rect[0] = rect[1] = rect[2] = rect[3] = 0;
    return 0;
}

/* Under Mono an icon handle from Bitmap.GetHicon is libgdiplus' own copy of the bitmap: freed as an image. */
int32_t DestroyIcon(void *icon)
{
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    int32_t (*dispose)(void *) = gdiplus ? (int32_t (*)(void *))dlsym(gdiplus, "GdipDisposeImage") : 0;
    int32_t done = dispose && dispose(icon) == 0;
    if (gdiplus) dlclose(gdiplus);
    return done;
}
