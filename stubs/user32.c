/* Stand-in for Windows' user32.dll clipboard-listener calls and DestroyIcon, which Linux doesn't have.
 * Mono resolves [DllImport("user32.dll")] to libuser32.so beside GarriRo.exe. A clipboard change
 * (CLIPBOARD owner change, seen through XFixes) is posted to the window as a _SWF_PostMessageAtom
 * ClientMessage, which Mono's X11 driver hands to the form's WndProc as WM_CLIPBOARDUPDATE. */
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>
#include <stdint.h>

/* Under Mono an icon handle (Bitmap.GetHicon) is a libgdiplus image. */
extern int GdipDisposeImage(void *image);

#define WM_CLIPBOARDUPDATE 0x031D

/* One watcher thread serves the window last added; removing it stops the posts, so no event goes
 * to a destroyed window (its BadWindow error would reach Mono's handler from this thread). */
static volatile Window target;
static int started;

static void *watch(void *arg)
{
    (void)arg;
    Display *d = XOpenDisplay(NULL);
    int event_base, error_base;
    if (!d || !XFixesQueryExtension(d, &event_base, &error_base)) return NULL;
    Atom post = XInternAtom(d, "_SWF_PostMessageAtom", False);
    XFixesSelectSelectionInput(d, DefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
    for (;;) {
        XEvent ev;
        XNextEvent(d, &ev);
        Window w = target;
        if (ev.type != event_base + XFixesSelectionNotify || !w) continue;
        XEvent msg = {0};
        msg.xclient.type = ClientMessage;
        msg.xclient.window = w;
        msg.xclient.message_type = post;
        msg.xclient.format = 32;
        msg.xclient.data.l[0] = (long)w;
        msg.xclient.data.l[1] = WM_CLIPBOARDUPDATE;
        XSendEvent(d, w, False, 0, &msg);
        XFlush(d);
    }
    return NULL;
}

int AddClipboardFormatListener(void *hwnd)
{
    pthread_t t;
    target = (Window)(uintptr_t)hwnd;
    if (!started) {
        if (pthread_create(&t, NULL, watch, NULL) != 0) return 0;
        pthread_detach(t);
        started = 1;
    }
    return 1;
}

int RemoveClipboardFormatListener(void *hwnd)
{
    if (target == (Window)(uintptr_t)hwnd) target = 0;
    return 1;
}

int DestroyIcon(void *icon)
{
    return GdipDisposeImage(icon) == 0;
}
