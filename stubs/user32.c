/* Stand-in for the Windows system's user32.dll (the host OS): the size of the X screen in $DISPLAY
   and the pointer's position on it, through Xlib. No windows, messages or other metrics. */
#include <X11/Xlib.h>
#include <pthread.h>

typedef struct { int x, y; } POINT;

static Display *display(void)
{
    static Display *d;
    static pthread_mutex_t m = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&m);
    if (!d) d = XOpenDisplay(NULL);
    pthread_mutex_unlock(&m);
    return d;
}

int GetSystemMetrics(int index)
{
    Display *d = display();
    if (!d) return 0;
    if (index == 0) return DisplayWidth(d, DefaultScreen(d));
    if (index == 1) return DisplayHeight(d, DefaultScreen(d));
    return 0;
}

int GetCursorPos(POINT *pt)
{
    Display *d = display();
    Window root, child;
    int wx, wy;
    unsigned mask;
    pt->x = pt->y = 0;
    if (!d) return 0;
    XLockDisplay(d);
    int ok = XQueryPointer(d, DefaultRootWindow(d), &root, &child, &pt->x, &pt->y, &wx, &wy, &mask);
    XUnlockDisplay(d);
    return ok;
}
