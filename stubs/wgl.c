/* Stands in for Windows' user32.dll, gdi32.dll and opengl32.dll (WGL) where there is no Windows:
   the few calls GpuStressForm makes, over X11 and GLX. Under Mono's X11 driver a Form's Handle is an
   X window, which serves as its "DC"; the gl* entry points come from libGL, linked below. */
#include <GL/glx.h>
#include <string.h>

static Display *dpy;

typedef struct { int left, top, right, bottom; } RECT;

void *GetDC(Window w) { if (!dpy) dpy = XOpenDisplay(NULL); return (void *)w; }
int ReleaseDC(Window w, void *dc) { return 1; }
int GetClientRect(Window w, RECT *r)
{
    Window root; int x, y; unsigned int width, height, border, depth;
    if (!dpy || !XGetGeometry(dpy, w, &root, &x, &y, &width, &height, &border, &depth)) return 0;
    r->left = r->top = 0; r->right = width; r->bottom = height;
    return 1;
}
int ChoosePixelFormat(void *dc, const void *pfd) { return 1; }
int SetPixelFormat(void *dc, int format, const void *pfd) { return 1; }
int SwapBuffers(Window w) { glXSwapBuffers(dpy, w); return 1; }

/* A GLX context on the visual the window was made with. */
GLXContext wglCreateContext(Window w)
{
    XWindowAttributes a; XVisualInfo tmpl, *vi; int n; GLXContext ctx;
    if (!dpy || !XGetWindowAttributes(dpy, w, &a)) return NULL;
    tmpl.visualid = XVisualIDFromVisual(a.visual);
    if (!(vi = XGetVisualInfo(dpy, VisualIDMask, &tmpl, &n))) return NULL;
    ctx = glXCreateContext(dpy, vi, NULL, True);
    XFree(vi);
    return ctx;
}
int wglMakeCurrent(Window w, GLXContext ctx) { return dpy && glXMakeCurrent(dpy, w, ctx); }
int wglDeleteContext(GLXContext ctx) { glXDestroyContext(dpy, ctx); return 1; }
void *wglGetProcAddress(const char *name)
{
    return strncmp(name, "wgl", 3) == 0 ? NULL : (void *)glXGetProcAddress((const GLubyte *)name);
}
