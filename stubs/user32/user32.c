/*
 * Stand-in for Windows' user32.dll, for PrintDude under Mono on X11. Mono loads it as
 * libuser32.so from beside PrintDude.exe. It holds only the functions that src/ imports from
 * user32 and calls outside a try, answered from the X display:
 *  - RegisterHotKey grabs the key on the root window (XGrabKey; refused with BadAccess when
 *    another client holds it) and, on each press, posts WM_HOTKEY to the window through the
 *    ClientMessage that Mono's Windows Forms turns into a posted message (_SWF_PostMessageAtom);
 *    UnregisterHotKey releases it.
 *  - GetWindowLong / SetWindowLong / SetWindowLongPtr keep each window's values (extended style,
 *    owner) in a table, as Windows would hand them back.
 *  - GetForegroundWindow, SetForegroundWindow, IsWindow, GetWindowThreadProcessId,
 *    GetAsyncKeyState (mouse buttons) and GetSystemMetrics answer from X where they can.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;

static Display *d;                    /* our own connection: the grabs and the key listener */
static pthread_mutex_t trava = PTHREAD_MUTEX_INITIALIZER;
static int ouvindo;

typedef struct { intptr_t janela; int id; KeyCode tecla; unsigned mods, vk, modWin; int apertado; } Atalho;
static Atalho atalhos[64];
static int nAtalhos;

typedef struct { intptr_t janela; int indice; intptr_t valor; } Valor;
static Valor valores[512];
static int nValores;

static int erroX;
static int anotaErro(Display *x, XErrorEvent *e) { (void)x; erroX = e->error_code; return 0; }

/* Opens the connection on first use; call with the lock held. */
static int abrir(void)
{
    if (!d && (d = XOpenDisplay(NULL)) != NULL) XkbSetDetectableAutoRepeat(d, True, NULL);
    return d != NULL;
}

/* Runs the requests made since comecar() and says whether X refused any of them. */
static int (*antes)(Display *, XErrorEvent *);
static void comecar(void) { erroX = 0; antes = XSetErrorHandler(anotaErro); }
static int terminar(void) { XSync(d, False); XSetErrorHandler(antes); return erroX; }

static KeySym simbolo(unsigned vk)
{
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    switch (vk) {
    case 0x08: return XK_BackSpace;  case 0x09: return XK_Tab;     case 0x0D: return XK_Return;
    case 0x13: return XK_Pause;      case 0x1B: return XK_Escape;  case 0x20: return XK_space;
    case 0x21: return XK_Prior;      case 0x22: return XK_Next;    case 0x23: return XK_End;
    case 0x24: return XK_Home;       case 0x25: return XK_Left;    case 0x26: return XK_Up;
    case 0x27: return XK_Right;      case 0x28: return XK_Down;    case 0x2C: return XK_Print;
    case 0x2D: return XK_Insert;     case 0x2E: return XK_Delete;  case 0x91: return XK_Scroll_Lock;
    case 0xBA: return XK_semicolon;  case 0xBB: return XK_equal;   case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;      case 0xBE: return XK_period;  case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;      case 0xDB: return XK_bracketleft; case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright; case 0xDE: return XK_apostrophe;
    }
    return NoSymbol;
}

/* The same hotkey must fire with Caps Lock or Num Lock on, so each is grabbed four times. */
static const unsigned travas[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void soltar(Atalho *a)
{
    for (int i = 0; i < 4; i++) XUngrabKey(d, a->tecla, a->mods | travas[i], DefaultRootWindow(d));
}

static void postar(Atalho *a)
{
    XEvent ev = { 0 };
    ev.xclient.type = ClientMessage;
    ev.xclient.display = d;
    ev.xclient.window = (Window)a->janela;
    ev.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = a->janela;
    ev.xclient.data.l[1] = 0x0312;                       /* WM_HOTKEY */
    ev.xclient.data.l[2] = a->id;
    ev.xclient.data.l[3] = (long)(a->modWin | (a->vk << 16));
    XSendEvent(d, (Window)a->janela, False, NoEventMask, &ev);
    XFlush(d);
}

static void *ouvir(void *nada)
{
    (void)nada;
    for (;;) {
        struct pollfd p = { ConnectionNumber(d), POLLIN, 0 };
        poll(&p, 1, 100);
        pthread_mutex_lock(&trava);
        while (XPending(d)) {
            XEvent ev;
            XNextEvent(d, &ev);
            if (ev.type != KeyPress && ev.type != KeyRelease) continue;
            unsigned estado = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < nAtalhos; i++) {
                Atalho *a = &atalhos[i];
                if (a->tecla != ev.xkey.keycode) continue;
                if (ev.type == KeyRelease) { a->apertado = 0; continue; }
                if (a->mods != estado || a->apertado) continue;   /* MOD_NOREPEAT: one per press */
                a->apertado = 1;
                postar(a);
            }
        }
        pthread_mutex_unlock(&trava);
    }
    return NULL;
}

BOOL RegisterHotKey(intptr_t janela, int id, unsigned mod, unsigned vk)
{
    BOOL ok = 0;
    pthread_mutex_lock(&trava);
    KeySym s = simbolo(vk);
    if (abrir() && s != NoSymbol && nAtalhos < 64) {
        unsigned mods = (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0) | (mod & 8 ? Mod4Mask : 0);
        KeyCode tecla = XKeysymToKeycode(d, s);
        ok = tecla != 0;
        for (int i = 0; ok && i < nAtalhos; i++)          /* as on Windows: one owner per key and per id */
            if ((atalhos[i].tecla == tecla && atalhos[i].mods == mods) || (atalhos[i].janela == janela && atalhos[i].id == id))
                ok = 0;
        if (ok) {
            Atalho a = { janela, id, tecla, mods, vk, mod & 0xF, 0 };
            comecar();
            for (int i = 0; i < 4; i++)
                XGrabKey(d, tecla, mods | travas[i], DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
            if (terminar()) {                              /* BadAccess: another client has it */
                comecar(); soltar(&a); terminar();
                ok = 0;
            } else {
                atalhos[nAtalhos++] = a;
                if (!ouvindo) {
                    pthread_t t;
                    ouvindo = pthread_create(&t, NULL, ouvir, NULL) == 0;
                }
            }
        }
    }
    pthread_mutex_unlock(&trava);
    return ok;
}

BOOL UnregisterHotKey(intptr_t janela, int id)
{
    BOOL ok = 0;
    pthread_mutex_lock(&trava);
    for (int i = 0; i < nAtalhos; i++)
        if (atalhos[i].janela == janela && atalhos[i].id == id) {
            comecar(); soltar(&atalhos[i]); terminar();
            atalhos[i] = atalhos[--nAtalhos];
            ok = 1;
            break;
        }
    pthread_mutex_unlock(&trava);
    return ok;
}

static Valor *valor(intptr_t janela, int indice, int criar)
{
    for (int i = 0; i < nValores; i++)
        if (valores[i].janela == janela && valores[i].indice == indice) return &valores[i];
    if (!criar || nValores == 512) return NULL;
    Valor v = { janela, indice, 0 };
    valores[nValores] = v;
    return &valores[nValores++];
}

static intptr_t trocar(intptr_t janela, int indice, intptr_t novo)
{
    pthread_mutex_lock(&trava);
    Valor *v = valor(janela, indice, 1);
    intptr_t velho = v ? v->valor : 0;
    if (v) v->valor = novo;
    pthread_mutex_unlock(&trava);
    return velho;
}

int GetWindowLong(intptr_t janela, int indice)
{
    pthread_mutex_lock(&trava);
    Valor *v = valor(janela, indice, 0);
    int r = v ? (int)v->valor : 0;
    pthread_mutex_unlock(&trava);
    return r;
}

int SetWindowLong(intptr_t janela, int indice, int novo) { return (int)trocar(janela, indice, novo); }
intptr_t SetWindowLongPtr(intptr_t janela, int indice, intptr_t novo) { return trocar(janela, indice, novo); }

BOOL SetWindowPos(intptr_t janela, intptr_t depois, int x, int y, int w, int h, unsigned flags)
{
    (void)janela; (void)depois; (void)x; (void)y; (void)w; (void)h; (void)flags;
    return 1;   /* no window manager here: the order and the frame have nothing to follow */
}

intptr_t GetForegroundWindow(void)
{
    Window w = None;
    int volta;
    pthread_mutex_lock(&trava);
    if (abrir()) XGetInputFocus(d, &w, &volta);
    pthread_mutex_unlock(&trava);
    return w == None || w == PointerRoot ? 0 : (intptr_t)w;
}

BOOL SetForegroundWindow(intptr_t janela)
{
    int erro = 1;
    pthread_mutex_lock(&trava);
    if (abrir()) {
        comecar();
        XRaiseWindow(d, (Window)janela);
        XSetInputFocus(d, (Window)janela, RevertToParent, CurrentTime);
        erro = terminar();
    }
    pthread_mutex_unlock(&trava);
    return !erro;
}

BOOL IsWindow(intptr_t janela)
{
    int erro = 1;
    XWindowAttributes at;
    pthread_mutex_lock(&trava);
    if (janela && abrir()) { comecar(); XGetWindowAttributes(d, (Window)janela, &at); erro = terminar(); }
    pthread_mutex_unlock(&trava);
    return !erro;
}

/* The process comes from _NET_WM_PID on the window or the nearest ancestor that has it. */
unsigned GetWindowThreadProcessId(intptr_t janela, unsigned *pid)
{
    unsigned achado = 0;
    pthread_mutex_lock(&trava);
    if (janela && abrir()) {
        Atom prop = XInternAtom(d, "_NET_WM_PID", False);
        Window w = (Window)janela;
        comecar();
        while (w && !achado) {
            Atom tipo; int formato; unsigned long n, resto; unsigned char *dados = NULL;
            if (XGetWindowProperty(d, w, prop, 0, 1, False, XA_CARDINAL, &tipo, &formato, &n, &resto, &dados) == Success && dados) {
                if (n == 1) achado = (unsigned)*(unsigned long *)dados;
                XFree(dados);
            }
            Window raiz, pai, *filhos = NULL; unsigned nf;
            if (achado || !XQueryTree(d, w, &raiz, &pai, &filhos, &nf)) break;
            if (filhos) XFree(filhos);
            w = pai == raiz ? 0 : pai;
        }
        terminar();
    }
    pthread_mutex_unlock(&trava);
    if (pid) *pid = achado;
    return achado;
}

short GetAsyncKeyState(int vk)
{
    Window raiz, filho; int rx, ry, x, y; unsigned mascara = 0;
    pthread_mutex_lock(&trava);
    if (abrir()) XQueryPointer(d, DefaultRootWindow(d), &raiz, &filho, &rx, &ry, &x, &y, &mascara);
    pthread_mutex_unlock(&trava);
    unsigned botao = vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : vk == 4 ? Button2Mask : 0;
    return (mascara & botao) ? (short)0x8000 : 0;
}

int GetSystemMetrics(int indice)
{
    (void)indice;
    return 0;   /* SM_SWAPBUTTON (23), the only one asked: X keeps the buttons as they are */
}
