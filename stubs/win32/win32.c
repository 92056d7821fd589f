/* win32.c: a plain stand-in for the Windows API (user32, gdi32, kernel32, dwmapi, uxtheme, shell32
 * and ole32's Core Audio). Windows is the host these machines lack; built as libpvbwin32.so and mapped
 * by the Mono dllmap in PvBorderless.exe.config, it lets the program run unchanged under Mono and keeps
 * every effect in the desktop file named by PVB_DESKTOP (format: the head of desktop.txt). Failing calls
 * put the Windows error code in errno, where Mono reads the last error. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD, UINT;
typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef void *HANDLE;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM, LRESULT;
typedef struct { int32_t l, t, r, b; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { DWORD cbSize; RECT rcMonitor, rcWork; DWORD dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { UINT length, flags, showCmd; POINT ptMin, ptMax; RECT rcNormal; } WINDOWPLACEMENT;
typedef struct { HANDLE hwnd; UINT message; WPARAM wParam; LPARAM lParam; DWORD time; POINT pt; } MSG;
typedef struct { DWORD vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef LRESULT (*HOOKPROC)(int, WPARAM, LPARAM);

#define GROW(a, n) ((a) = realloc((a), ((n) + 1) * sizeof *(a)))

/* ---- the desktop file: one record a line, fields split at tabs (split and joined back unchanged) ---- */

enum { MAXF = 12 };
typedef struct { int n; char *f[MAXF]; } Rec;   /* f[0] is the kind (or the start of a # line) */
static Rec *rec;
static int nrec;
static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;   /* guards all state */
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;                 /* a thread message was posted */
static struct stat last;                                             /* the file as last read or written */
static uintptr_t *seen;                                              /* every HWND ever read: closed once gone */
static int nseen;

static int is(const Rec *r, const char *kind, int n) { return r->n >= n && !strcmp(r->f[0], kind); }
static uint32_t hexf(const Rec *r, int i) { return strtoul(r->f[i], NULL, 16); }

static void setf(Rec *r, int i, const char *fmt, ...)
{
    va_list ap;
    for (; r->n <= i; r->n++) r->f[r->n] = strdup("");
    free(r->f[i]);
    va_start(ap, fmt);
    if (vasprintf(&r->f[i], fmt, ap) < 0) r->f[i] = strdup("");
    va_end(ap);
}

static Rec *add(const char *kind)
{
    GROW(rec, nrec);
    rec[nrec] = (Rec){ 0 };
    setf(&rec[nrec], 0, "%s", kind);
    return &rec[nrec++];
}

static void drop(Rec *r)
{
    for (int i = 0; i < r->n; i++) free(r->f[i]);
    memmove(r, r + 1, (char *)(rec + --nrec) - (char *)r);
}

static const char *path(void) { return getenv("PVB_DESKTOP"); }
static char *content;   /* the file as last read or written */

static void load(void)
{
    struct stat st;
    FILE *fp;
    char *p;
    if (!path() || stat(path(), &st)) return;
    if (content && st.st_ino == last.st_ino && st.st_size == last.st_size && st.st_mtim.tv_sec == last.st_mtim.tv_sec
        && st.st_mtim.tv_nsec == last.st_mtim.tv_nsec) return;
    if (!(fp = fopen(path(), "r"))) return;
    fstat(fileno(fp), &last);
    free(content);
    content = calloc(1, last.st_size + 1);
    last.st_size = fread(content, 1, last.st_size, fp);
    fclose(fp);
    while (nrec) drop(&rec[nrec - 1]);
    for (char *line = p = strdup(content), *next; *line; line = next)
    {
        char *e = strchr(line, '\n'), *f = line;
        Rec *r;
        next = e ? e + 1 : line + strlen(line);
        if (e) *e = 0;
        GROW(rec, nrec);
        r = &rec[nrec++];
        *r = (Rec){ 0 };
        for (; r->n < MAXF - 1 && (e = strchr(f, '\t')); f = e + 1) { *e = 0; r->f[r->n++] = strdup(f); }
        r->f[r->n++] = strdup(f);
        if (is(r, "window", 10))
        {
            uintptr_t h = hexf(r, 1);
            int i = 0;
            while (i < nseen && seen[i] != h) i++;
            if (i == nseen) { GROW(seen, nseen); seen[nseen++] = h; }
        }
    }
    free(p);
}

/* Writes the whole file, when it differs, to a temporary beside it and renames it over the old one. */
static void save(void)
{
    char tmp[4096], *buf;
    size_t len;
    FILE *fp;
    if (!path()) return;
    fp = open_memstream(&buf, &len);
    for (int i = 0; i < nrec; i++)
        for (int j = 0; j < rec[i].n; j++) fprintf(fp, "%s%c", rec[i].f[j], j + 1 < rec[i].n ? '\t' : '\n');
    fclose(fp);
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path(), (int)getpid());
    if ((content && !strcmp(buf, content)) || !(fp = fopen(tmp, "w"))) { free(buf); return; }
    fwrite(buf, 1, len, fp);
    fflush(fp);
    fstat(fileno(fp), &last);
    fclose(fp);
    rename(tmp, path());
    free(content);
    content = buf;
}

static void enter(void) { pthread_mutex_lock(&mu); load(); }
static void leave(void) { pthread_mutex_unlock(&mu); }
static int fail(int code) { errno = code; return 0; }

static Rec *find(const char *kind, const char *key)   /* first record of a kind (with f[1] == key) */
{
    for (int i = 0; i < nrec; i++)
        if (is(&rec[i], kind, key ? 3 : 2) && (!key || !strcmp(rec[i].f[1], key))) return &rec[i];
    return NULL;
}

static void put(const char *kind, const char *key, const char *fmt, ...)   /* sets a record's value */
{
    char v[256];
    va_list ap;
    Rec *r = find(kind, key);
    va_start(ap, fmt);
    vsnprintf(v, sizeof v, fmt, ap);
    va_end(ap);
    if (!r && key) setf(r = add(kind), 1, "%s", key);
    else if (!r) r = add(kind);
    setf(r, key ? 2 : 1, "%s", v);
}

static RECT rectof(const char *s)
{
    RECT r = { 0 };
    sscanf(s, "%d,%d,%d,%d", &r.l, &r.t, &r.r, &r.b);
    return r;
}

/* ---- windows: window HWND PID PATH CLASS TITLE STYLE EXSTYLE L,T,R,B FLAGS ---- */

static Rec *win(uintptr_t h)
{
    for (int i = 0; i < nrec; i++)
        if (is(&rec[i], "window", 10) && hexf(&rec[i], 1) == h) return &rec[i];
    return NULL;
}

/* 1: a window record; 0: a handle never seen in the file (the program's own windows); -1: NULL or closed */
static int look(HANDLE h, Rec **w)
{
    if ((*w = win((uintptr_t)h))) return 1;
    for (int i = 0; i < nseen; i++)
        if (seen[i] == (uintptr_t)h) return -1;
    return h ? 0 : -1;
}

/* FLAGS is a comma list (or -) of names, some with =values that may hold commas themselves. */
static char *flagin(char *s, const char *name)
{
    size_t n = strlen(name);
    for (char *p = s;; p++)
    {
        if (!strncmp(p, name, n) && (!p[n] || p[n] == ',' || p[n] == '=')) return p;
        if (!(p = strchr(p, ','))) return NULL;
    }
}

static int has(Rec *w, const char *name) { return flagin(w->f[9], name) != NULL; }

static const char *flagval(Rec *w, const char *name)   /* the text after name=, or NULL */
{
    char *p = flagin(w->f[9], name);
    return p && p[strlen(name)] == '=' ? p + strlen(name) + 1 : NULL;
}

static long flagnum(Rec *w, const char *name, long def)
{
    const char *v = flagval(w, name);
    return v ? strtol(v, NULL, 0) : def;
}

static int flagrect(Rec *w, const char *name, RECT *r)
{
    const char *v = flagval(w, name);
    if (v) *r = rectof(v);
    return v != NULL;
}

/* Sets a flag (fmt "" for a bare name, else its value) or removes it (fmt NULL). */
static void setflag(Rec *w, const char *name, const char *fmt, ...)
{
    char out[1024], v[256] = "", *p, *e;
    va_list ap;
    snprintf(out, sizeof out, "%s", strcmp(w->f[9], "-") ? w->f[9] : "");
    if ((p = flagin(out, name)))
    {
        for (e = p + strlen(name); *e && !(*e == ',' && isalpha((unsigned char)e[1])); e++) {}
        if (*e) e++;              /* the comma after it goes too */
        else if (p > out) p--;    /* or, for the last one, the comma before */
        memmove(p, e, strlen(e) + 1);
    }
    if (fmt)
    {
        va_start(ap, fmt);
        vsnprintf(v, sizeof v, fmt, ap);
        va_end(ap);
        snprintf(out + strlen(out), sizeof out - strlen(out), "%s%s%s%s", *out ? "," : "", name, *v ? "=" : "", v);
    }
    setf(w, 9, "%s", *out ? out : "-");
}

static RECT rect(Rec *w) { return rectof(w->f[8]); }
static void setrect(Rec *w, RECT r) { setf(w, 8, "%d,%d,%d,%d", r.l, r.t, r.r, r.b); }

/* STYLE with the live bits from FLAGS: WS_VISIBLE, WS_MINIMIZE, WS_MAXIMIZE */
static uint32_t style(Rec *w)
{
    return (hexf(w, 6) & ~0x31000000u) | (has(w, "visible") ? 0x10000000 : 0)
           | (has(w, "iconic") ? 0x20000000 : 0) | (has(w, "zoomed") ? 0x01000000 : 0);
}

static RECT client(Rec *w)
{
    RECT r = rect(w);
    if (style(w) & 0x00C40000) { r.l += 8; r.r -= 8; r.b -= 8; r.t += 8 + 31; }   /* WS_CAPTION, WS_THICKFRAME */
    if (flagnum(w, "menu", 0)) r.t += 20;
    if (r.r < r.l) r.r = r.l;
    if (r.b < r.t) r.b = r.t;
    return r;
}

/* Moves a window in z-order (top first) among the window slots; topmost windows stay above the rest.
 * after: 0 HWND_TOP, 1 HWND_BOTTOM, -1 HWND_TOPMOST, -2 HWND_NOTOPMOST, or the window to go below. */
static void zmove(Rec *w, intptr_t after)
{
    int *slot = malloc(nrec * sizeof *slot), n = 0, me = 0, top, ntop = 0, p;
    Rec *z = malloc(nrec * sizeof *z), self;
    for (int i = 0; i < nrec; i++)
        if (is(&rec[i], "window", 10))
        {
            if (&rec[i] == w) me = n;
            slot[n] = i;
            z[n++] = rec[i];
        }
    self = z[me];
    memmove(z + me, z + me + 1, (--n - me) * sizeof *z);
    if (after == -1 || after == -2 || after == 1)
        setf(&self, 7, "0x%08X", after == -1 ? hexf(&self, 7) | 8 : hexf(&self, 7) & ~8u);
    top = hexf(&self, 7) & 8;
    for (int i = 0; i < n; i++) ntop += (hexf(&z[i], 7) & 8) != 0;
    p = after == 1 ? n : after == 0 || after == -1 || after == -2 ? 0 : me;
    for (int i = 0; i < n && p == me && after != 1; i++)
        if (hexf(&z[i], 1) == (uintptr_t)after) p = i + 1;
    if (top && p > ntop) p = ntop;
    if (!top && p < ntop) p = ntop;
    memmove(z + p + 1, z + p, (n - p) * sizeof *z);
    z[p] = self;
    for (int i = 0; i <= n; i++) rec[slot[i]] = z[i];
    free(slot);
    free(z);
}

static BOOL show(Rec *w, int cmd)
{
    BOOL was = has(w, "visible");
    RECT r;
    if (cmd == 0) setflag(w, "visible", NULL);                                    /* SW_HIDE */
    if (cmd == 1 || cmd == 9)                                                     /* SW_SHOWNORMAL, SW_RESTORE */
    {
        setflag(w, "iconic", NULL);
        setflag(w, "zoomed", NULL);
        if (flagrect(w, "normal", &r)) setrect(w, r);
    }
    if (cmd == 2 || cmd == 6 || cmd == 7) setflag(w, "iconic", "");               /* minimized */
    if (cmd == 3) { setflag(w, "iconic", NULL); setflag(w, "zoomed", ""); }       /* SW_MAXIMIZE */
    if ((cmd == 1 || cmd == 9 || cmd == 3 || cmd == 4 || cmd == 5 || cmd == 8) && !was) setflag(w, "visible", "");
    setf(w, 6, "0x%08X", style(w));                                               /* its live bits follow */
    return was;
}

/* ---- monitors: monitor NAME L,T,R,B WL,WT,WR,WB; HMONITOR 0x00650001 + index ---- */

enum { HMON = 0x00650001 };

static Rec *mon(intptr_t i)
{
    for (int k = 0; k < nrec; k++)
        if (is(&rec[k], "monitor", 4) && i-- == 0) return &rec[k];
    return NULL;
}

/* the monitor with the largest intersection, else by flags: 2 nearest, 1 primary (the first), 0 none */
static int monfor(RECT r, DWORD flags)
{
    int best = -1, near = -1;
    long long area = 0, dist = -1;
    Rec *m;
    for (int i = 0; (m = mon(i)); i++)
    {
        RECT a = rectof(m->f[2]);
        long long w = (r.r < a.r ? r.r : a.r) - (r.l > a.l ? r.l : a.l);
        long long h = (r.b < a.b ? r.b : a.b) - (r.t > a.t ? r.t : a.t);
        long long dx = a.l - r.r > r.l - a.r ? a.l - r.r : r.l - a.r, dy = a.t - r.b > r.t - a.b ? a.t - r.b : r.t - a.b;
        if (w > 0 && h > 0 && w * h > area) { area = w * h; best = i; }
        if (dx < 0) dx = 0;
        if (dy < 0) dy = 0;
        if (dist < 0 || dx * dx + dy * dy < dist) { dist = dx * dx + dy * dy; near = i; }
    }
    return best >= 0 ? best : flags == 2 ? near : flags == 1 && mon(0) ? 0 : -1;
}

/* how far the work area of the monitor of r lies from the monitor's top-left */
static POINT workoff(RECT r)
{
    Rec *m = mon(monfor(r, 2));
    RECT a, b;
    if (!m) return (POINT){ 0, 0 };
    a = rectof(m->f[2]);
    b = rectof(m->f[3]);
    return (POINT){ b.l - a.l, b.t - a.t };
}

/* ---- handles the stand-in keeps: regions, cursors, processes, DCs, mutexes, hooks ---- */

enum { H_RGN = 1, H_CURSOR, H_PROC, H_DC, H_MUTEX, H_HOOK, HBASE = 0x01000000 };
typedef struct { int kind, id; RECT rc; char *s; HOOKPROC fn; } Kept;
static Kept *kept;
static int nkept;

static HANDLE hnew(int kind)
{
    int i = 0;
    while (i < nkept && kept[i].kind) i++;
    if (i == nkept) GROW(kept, nkept++);
    kept[i] = (Kept){ .kind = kind };
    return (HANDLE)(uintptr_t)(HBASE + 4 * (i + 1));
}

static Kept *hget(HANDLE h, int kind)
{
    intptr_t i = ((intptr_t)h - HBASE) / 4 - 1;
    return (intptr_t)h > HBASE && i < nkept && kept[i].kind == kind ? &kept[i] : NULL;
}

static BOOL hfree(Kept *k)
{
    if (!k) return 0;
    free(k->s);
    *k = (Kept){ 0 };
    return 1;
}

/* ---- UTF-16 <-> UTF-8 ---- */

static char *to8(const WCHAR *s)
{
    size_t n = 0;
    char *o, *p;
    while (s[n]) n++;
    p = o = malloc(3 * n + 1);
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return o;
}

/* Copies s as UTF-16 into out, as much as fits in max-1 units, and a NUL; returns the units copied,
 * or with out NULL the full length. */
static int to16(const char *s, WCHAR *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0, units;
        c &= 0x7F >> k;
        while (k-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        units = c >= 0x10000 ? 2 : 1;
        if (out && n + units >= max) break;
        if (out && units == 2) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + (c & 0x3FF); }
        else if (out) out[n] = c;
        n += units;
    }
    if (out && max > 0) out[n] = 0;
    return n;
}

/* ---- user32: windows ---- */

BOOL EnumWindows(BOOL (*proc)(HANDLE, LPARAM), LPARAM lp)
{
    uintptr_t *hs;
    int n = 0;
    BOOL r = 1;
    enter();
    hs = malloc((nrec + 1) * sizeof *hs);
    for (int i = 0; i < nrec; i++)
        if (is(&rec[i], "window", 10)) hs[n++] = hexf(&rec[i], 1);
    leave();
    for (int i = 0; i < n && r; i++) r = proc((HANDLE)hs[i], lp);
    free(hs);
    return r;
}

BOOL IsWindow(HANDLE h)
{
    Rec *w;
    enter();
    BOOL r = look(h, &w) >= 0;
    leave();
    return r;
}

static BOOL test(HANDLE h, const char *name, BOOL unknown)   /* a FLAGS bit; unknown windows give `unknown` */
{
    Rec *w;
    enter();
    int k = look(h, &w);
    BOOL r = k > 0 ? has(w, name) : k == 0 && unknown;
    leave();
    return r;
}

BOOL IsWindowVisible(HANDLE h) { return test(h, "visible", 1); }
BOOL IsIconic(HANDLE h) { return test(h, "iconic", 0); }
BOOL IsZoomed(HANDLE h) { return test(h, "zoomed", 0); }
BOOL IsHungAppWindow(HANDLE h) { return test(h, "hung", 0); }

HANDLE GetWindow(HANDLE h, UINT cmd)
{
    Rec *w;
    uintptr_t r = 0;
    enter();
    if (cmd == 4 && look(h, &w) > 0 && has(w, "owned"))   /* GW_OWNER */
    {
        r = (uintptr_t)h;
        for (int i = 0; i < nrec; i++)
            if (is(&rec[i], "window", 10) && !strcmp(rec[i].f[2], w->f[2]) && !has(&rec[i], "owned"))
            {
                r = hexf(&rec[i], 1);
                break;
            }
    }
    leave();
    return (HANDLE)r;
}

HANDLE GetForegroundWindow(void)
{
    enter();
    Rec *r = find("foreground", NULL);
    uintptr_t h = r ? hexf(r, 1) : 0;
    leave();
    return (HANDLE)h;
}

BOOL SetForegroundWindow(HANDLE h)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    if (k > 0)
    {
        put("foreground", NULL, "%s", w->f[1]);
        zmove(win((uintptr_t)h), 0);
        save();
    }
    leave();
    return k >= 0 || fail(1400);
}

DWORD GetWindowThreadProcessId(HANDLE h, DWORD *pid)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    DWORD p = k > 0 ? strtoul(w->f[2], NULL, 10) : k == 0 ? (DWORD)getpid() : 0;
    leave();
    if (pid) *pid = p;
    return p ? p : fail(1400);   /* the thread: the process's first one */
}

static int text(HANDLE h, WCHAR *buf, int max, int field)
{
    Rec *w;
    int n = 0;
    if (max <= 0) return 0;
    enter();
    int k = look(h, &w);
    buf[0] = 0;
    if (k > 0) n = to16(w->f[field], buf, max);
    leave();
    return k < 0 ? fail(1400) : n;
}

int GetClassNameW(HANDLE h, WCHAR *buf, int max) { return text(h, buf, max, 4); }
int InternalGetWindowText(HANDLE h, WCHAR *buf, int max) { return text(h, buf, max, 5); }

DWORD GetWindowLongW(HANDLE h, int index)
{
    Rec *w;
    DWORD r = 0;
    enter();
    int k = look(h, &w);
    if (k > 0) r = index == -16 ? style(w) : index == -20 ? hexf(w, 7) : 0;
    leave();
    if (k < 0) return fail(1400);
    return r || k == 0 || index == -16 || index == -20 ? r : fail(1413);
}

DWORD SetWindowLongW(HANDLE h, int index, DWORD v)
{
    Rec *w;
    DWORD prev = 0;
    int err = 0;
    enter();
    int k = look(h, &w);
    if (k < 0) err = 1400;
    else if (k > 0 && has(w, "denied")) err = 5;                                  /* ERROR_ACCESS_DENIED */
    else if (k > 0 && index != -16 && index != -20) err = 1413;                   /* ERROR_INVALID_INDEX */
    else if (k > 0)
    {
        prev = index == -16 ? style(w) : hexf(w, 7);
        if (index == -16) setf(w, 6, "0x%08X", v);
        else setf(w, 7, "0x%08X", (v & ~8u) | (prev & 8));                        /* WS_EX_TOPMOST stays */
        save();
    }
    leave();
    errno = err;
    return err ? 0 : prev;
}

static BOOL rectq(HANDLE h, RECT *out, int kind)   /* 0 window rect, 1 client rect */
{
    Rec *w;
    enter();
    int k = look(h, &w);
    if (k > 0 && kind == 0) *out = rect(w);
    if (k > 0 && kind == 1) { RECT c = client(w); *out = (RECT){ 0, 0, c.r - c.l, c.b - c.t }; }
    leave();
    return k > 0 || fail(1400);
}

BOOL GetWindowRect(HANDLE h, RECT *r) { return rectq(h, r, 0); }
BOOL GetClientRect(HANDLE h, RECT *r) { return rectq(h, r, 1); }

BOOL ClientToScreen(HANDLE h, POINT *pt)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    if (k > 0) { RECT c = client(w); pt->x += c.l; pt->y += c.t; }
    leave();
    return k > 0 || fail(1400);
}

BOOL SetWindowPos(HANDLE h, HANDLE after, int x, int y, int cx, int cy, UINT flags)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    if (k > 0)
    {
        RECT r = rect(w);
        if (!(flags & 2)) { r.r += x - r.l; r.b += y - r.t; r.l = x; r.t = y; }   /* SWP_NOMOVE */
        if (!(flags & 1)) { r.r = r.l + cx; r.b = r.t + cy; }                    /* SWP_NOSIZE */
        setrect(w, r);
        if (has(w, "normal") && !has(w, "iconic") && !has(w, "zoomed")) setflag(w, "normal", "%s", w->f[8]);
        if (!(flags & 4)) zmove(w, (intptr_t)after);                             /* SWP_NOZORDER */
        save();
    }
    leave();
    return k >= 0 || fail(1400);
}

BOOL ShowWindow(HANDLE h, int cmd)
{
    Rec *w;
    BOOL was = 1;
    enter();
    int k = look(h, &w);
    if (k > 0) { was = show(w, cmd); save(); }
    leave();
    return k < 0 ? fail(1400) : was;
}

BOOL GetWindowPlacement(HANDLE h, WINDOWPLACEMENT *wp)
{
    Rec *w;
    RECT r;
    enter();
    int k = look(h, &w);
    if (k > 0)
    {
        if (!flagrect(w, "normal", &r)) r = rect(w);
        POINT o = workoff(r);
        wp->flags = 0;
        wp->showCmd = has(w, "iconic") ? 2 : has(w, "zoomed") ? 3 : 1;
        wp->rcNormal = (RECT){ r.l - o.x, r.t - o.y, r.r - o.x, r.b - o.y };
    }
    leave();
    return k > 0 || fail(1400);
}

BOOL SetWindowPlacement(HANDLE h, const WINDOWPLACEMENT *wp)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    if (k > 0)
    {
        RECT r = wp->rcNormal;
        POINT o = workoff(r);
        setflag(w, "normal", "%d,%d,%d,%d", r.l + o.x, r.t + o.y, r.r + o.x, r.b + o.y);
        show(w, wp->showCmd);
        save();
    }
    leave();
    return k >= 0 || fail(1400);
}

HANDLE GetMenu(HANDLE h)
{
    Rec *w;
    enter();
    uintptr_t m = look(h, &w) > 0 ? (uintptr_t)flagnum(w, "menu", 0) : 0;
    leave();
    return (HANDLE)m;
}

BOOL SetMenu(HANDLE h, HANDLE menu)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    if (k > 0)
    {
        if (menu) setflag(w, "menu", "0x%08lX", (unsigned long)(uintptr_t)menu);
        else setflag(w, "menu", NULL);
        save();
    }
    leave();
    return k >= 0 || fail(1400);
}

BOOL GetLayeredWindowAttributes(HANDLE h, DWORD *key, uint8_t *alpha, DWORD *flags)
{
    Rec *w;
    enter();
    BOOL r = look(h, &w) > 0 && (hexf(w, 7) & 0x80000) && has(w, "alpha");        /* WS_EX_LAYERED */
    if (r) { *key = 0; *alpha = flagnum(w, "alpha", 255); *flags = 2; }          /* LWA_ALPHA */
    leave();
    return r || fail(87);
}

BOOL SetLayeredWindowAttributes(HANDLE h, DWORD key, uint8_t alpha, DWORD flags)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    if (k > 0) { setflag(w, "alpha", "%u", alpha); save(); }
    leave();
    return k >= 0 || fail(1400);
}

int SetWindowRgn(HANDLE h, HANDLE rgn, BOOL redraw)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    Kept *g = hget(rgn, H_RGN);
    BOOL ok = k >= 0 && (!rgn || g);
    if (ok && k > 0)
    {
        if (g) setflag(w, "region", "%d,%d,%d,%d", g->rc.l, g->rc.t, g->rc.r, g->rc.b);
        else setflag(w, "region", NULL);
        save();
    }
    if (ok) hfree(g);   /* the system owns the region now */
    leave();
    return ok || fail(1400);
}

UINT GetDpiForWindow(HANDLE h)
{
    Rec *w;
    enter();
    int k = look(h, &w);
    UINT dpi = k > 0 ? flagnum(w, "dpi", 96) : k == 0 ? 96 : 0;
    leave();
    return dpi;
}

static BOOL alive(HANDLE h)   /* a call that changes nothing here: succeeds on any window not closed */
{
    Rec *w;
    enter();
    int k = look(h, &w);
    leave();
    return k >= 0 || fail(1400);
}

BOOL SetWindowDisplayAffinity(HANDLE h, DWORD affinity) { return alive(h); }
BOOL ChangeWindowMessageFilterEx(HANDLE h, UINT msg, DWORD action, void *info) { return alive(h); }
HRESULT DwmSetWindowAttribute(HANDLE h, DWORD attr, const void *v, DWORD size) { return alive(h) ? 0 : (HRESULT)0x80070578; }
HRESULT SetWindowTheme(HANDLE h, const WCHAR *app, const WCHAR *ids) { return alive(h) ? 0 : (HRESULT)0x80070578; }
BOOL SetProcessDPIAware(void) { return 1; }

HRESULT DwmGetWindowAttribute(HANDLE h, DWORD attr, void *v, DWORD size)
{
    Rec *w;
    if (attr != 14) return (HRESULT)0x80070057;                                  /* DWMWA_CLOAKED only */
    enter();
    int k = look(h, &w);
    if (k >= 0) *(int *)v = k > 0 && has(w, "cloaked") ? 2 : 0;
    leave();
    return k >= 0 ? 0 : (HRESULT)0x80070578;
}

LRESULT SendMessageTimeoutW(HANDLE h, UINT msg, WPARAM wp, LPARAM lp, UINT flags, UINT timeout, LRESULT *result)
{
    Rec *w;
    enter();
    int k = look(h, &w), hung = k > 0 && has(w, "hung");
    leave();
    if (k < 0 || hung) return fail(k < 0 ? 1400 : 1460);                         /* ERROR_TIMEOUT */
    if (result) *result = 0;
    return 1;
}

/* ---- registered messages and broadcasts ---- */

static struct { UINT id; char *name; } *regs;
static int nregs;

UINT RegisterWindowMessageW(const WCHAR *name)
{
    char *s = to8(name);
    uint32_t hash = 2166136261u;
    int i;
    if (!*s) { free(s); return fail(87); }
    for (const char *p = s; *p; p++) hash = (hash ^ (unsigned char)*p) * 16777619u;   /* FNV-1a */
    enter();
    for (i = 0; i < nregs && strcmp(regs[i].name, s); i++) {}
    if (i == nregs) { GROW(regs, nregs++); regs[i].id = 0xC000 + hash % 0x3FFF; regs[i].name = s; }
    else free(s);
    UINT id = regs[i].id;
    leave();
    return id;
}

BOOL PostMessageW(HANDLE h, UINT msg, WPARAM wp, LPARAM lp)
{
    if ((uintptr_t)h == 0xFFFF)                                                   /* HWND_BROADCAST */
    {
        enter();
        for (int i = 0; i < nregs; i++)
            if (regs[i].id == msg) { setf(add("broadcast"), 1, "%s", regs[i].name); save(); break; }
        leave();
        return 1;
    }
    return alive(h);
}

/* ---- monitors ---- */

HANDLE MonitorFromRect(const RECT *r, DWORD flags)
{
    enter();
    int i = monfor(*r, flags);
    leave();
    return i < 0 ? NULL : (HANDLE)(uintptr_t)(HMON + i);
}

HANDLE MonitorFromWindow(HANDLE h, DWORD flags)
{
    Rec *w;
    enter();
    int k = look(h, &w), i = k > 0 ? monfor(rect(w), flags) : k == 0 && mon(0) ? 0 : -1;
    leave();
    return i < 0 ? NULL : (HANDLE)(uintptr_t)(HMON + i);
}

BOOL GetMonitorInfoW(HANDLE hm, MONITORINFOEXW *mi)
{
    enter();
    Rec *m = (uintptr_t)hm >= HMON ? mon((uintptr_t)hm - HMON) : NULL;
    if (m)
    {
        mi->rcMonitor = rectof(m->f[2]);
        mi->rcWork = rectof(m->f[3]);
        mi->dwFlags = (uintptr_t)hm == HMON;                                      /* MONITORINFOF_PRIMARY */
        if (mi->cbSize == sizeof *mi) to16(m->f[1], mi->szDevice, 32);           /* MONITORINFOEXW, not MONITORINFO */
    }
    leave();
    return m || fail(87);
}

/* ---- mouse, keys, hot keys, system parameters ---- */

BOOL ClipCursor(const RECT *r)
{
    enter();
    if (r) put("clip", NULL, "%d,%d,%d,%d", r->l, r->t, r->r, r->b);
    else put("clip", NULL, "none");
    save();
    leave();
    return 1;
}

short GetAsyncKeyState(int vk)
{
    enter();
    Rec *b = find("button", NULL);
    short r = vk == 1 && b && !strcmp(b->f[1], "down") ? (short)0x8000 : 0;      /* VK_LBUTTON */
    leave();
    return r;
}

BOOL RegisterHotKey(HANDLE h, int id, UINT mods, UINT vk)
{
    BOOL ok = 1, same = 0;
    enter();
    for (int i = 0; i < nrec; i++)
        if (is(&rec[i], "hotkey", 4) && (hexf(&rec[i], 2) & ~0x4000u) == (mods & ~0x4000u) && hexf(&rec[i], 3) == vk)
        {
            /* the record of this very registration (left by an earlier run) is no other's */
            if (atoi(rec[i].f[1]) == id && !is(&rec[i], "hotkey", 5)) same = 1;
            else ok = 0;
        }
    if (ok && !same)
    {
        Rec *r = add("hotkey");
        setf(r, 1, "%d", id);
        setf(r, 2, "0x%X", mods);
        setf(r, 3, "0x%X", vk);
        save();
    }
    leave();
    return ok || fail(1409);                                                      /* ERROR_HOTKEY_ALREADY_REGISTERED */
}

BOOL UnregisterHotKey(HANDLE h, int id)
{
    Rec *r = NULL;
    enter();
    for (int i = 0; i < nrec && !r; i++)
        if (is(&rec[i], "hotkey", 4) && atoi(rec[i].f[1]) == id && !(rec[i].n > 4 && !strcmp(rec[i].f[4], "other")))
            r = &rec[i];
    if (r) { drop(r); save(); }
    leave();
    return r || fail(1419);                                                       /* ERROR_HOTKEY_NOT_REGISTERED */
}

HANDLE CreateCursor(HANDLE inst, int x, int y, int w, int h, const void *andMask, const void *xorMask)
{
    enter();
    HANDLE c = hnew(H_CURSOR);
    leave();
    return c;
}

BOOL SetSystemCursor(HANDLE cur, DWORD id)
{
    enter();
    BOOL ok = hfree(hget(cur, H_CURSOR));                                         /* the system owns it now */
    if (ok) { put("cursors", NULL, "hidden"); save(); }
    leave();
    return ok || fail(6);
}

BOOL DestroyCursor(HANDLE cur)
{
    enter();
    BOOL ok = hfree(hget(cur, H_CURSOR));
    leave();
    return ok || fail(6);
}

BOOL SystemParametersInfoA(UINT action, UINT param, void *pv, UINT flags)
{
    BOOL ok = 1;
    enter();
    Rec *r = find("mousespeed", NULL);
    if (action == 0x57) put("cursors", NULL, "shown");                            /* SPI_SETCURSORS */
    else if (action == 0x70) *(int *)pv = r ? atoi(r->f[1]) : 10;                 /* SPI_GETMOUSESPEED */
    else if (action == 0x71 && (intptr_t)pv >= 1 && (intptr_t)pv <= 20)         /* SPI_SETMOUSESPEED */
        put("mousespeed", NULL, "%d", (int)(intptr_t)pv);
    else ok = 0;
    if (ok && action != 0x70) save();
    leave();
    return ok || fail(87);
}

/* ---- the low-level keyboard hook and each thread's message queue ---- */

typedef struct Queue { pid_t tid; int n; MSG *m; struct Queue *next; } Queue;
static Queue *queues;

static Queue *queue(pid_t tid, int make)
{
    Queue *q = queues;
    while (q && q->tid != tid) q = q->next;
    if (!q && make)
    {
        q = calloc(1, sizeof *q);
        q->tid = tid;
        q->next = queues;
        queues = q;
    }
    return q;
}

static DWORD ticks(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static HOOKPROC hookof(pid_t tid)
{
    for (int i = 0; i < nkept; i++)
        if (kept[i].kind == H_HOOK && kept[i].id == tid) return kept[i].fn;
    return NULL;
}

HANDLE SetWindowsHookExW(int id, HOOKPROC proc, HANDLE module, DWORD tid)
{
    if (id != 13) return (HANDLE)(uintptr_t)fail(87);                            /* WH_KEYBOARD_LL only */
    enter();
    HANDLE h = hnew(H_HOOK);
    Kept *k = hget(h, H_HOOK);
    k->id = gettid();
    k->fn = proc;
    leave();
    return h;
}

BOOL UnhookWindowsHookEx(HANDLE hook)
{
    enter();
    BOOL ok = hfree(hget(hook, H_HOOK));
    leave();
    return ok || fail(1404);
}

LRESULT CallNextHookEx(HANDLE hook, int code, WPARAM wp, LPARAM lp) { return 0; }   /* no other hook */

/* Hands each `key VK down|up` line, in file order, to the hook and marks it `keyed … blocked|passed`.
 * Called with the lock held once; it is let go while the hook runs. */
static void keys(HOOKPROC proc)
{
    Rec *r;
    while ((r = find("key", NULL)) && r->n >= 3)
    {
        char vk[32], dir[8];
        int up = !strcmp(r->f[2], "up");
        KBDLLHOOKSTRUCT kb = { strtoul(r->f[1], NULL, 16), 0, up ? 0x80 : 0, ticks(), 0 };   /* LLKHF_UP */
        snprintf(vk, sizeof vk, "%s", r->f[1]);
        snprintf(dir, sizeof dir, "%s", r->f[2]);
        leave();
        LRESULT blocked = proc(0, up ? 0x101 : 0x100, (LPARAM)&kb);                 /* WM_KEYUP, WM_KEYDOWN */
        enter();
        if ((r = find("key", NULL)) && r->n >= 3 && !strcmp(r->f[1], vk) && !strcmp(r->f[2], dir))
        {
            setf(r, 0, "keyed");
            setf(r, 3, blocked ? "blocked" : "passed");
            save();
        }
    }
}

BOOL PeekMessageW(MSG *m, HANDLE h, UINT min, UINT max, UINT remove)
{
    enter();
    Queue *q = queue(gettid(), 1);
    BOOL r = q->n > 0;
    if (r) *m = q->m[0];
    if (r && (remove & 1)) memmove(q->m, q->m + 1, --q->n * sizeof *q->m);       /* PM_REMOVE */
    leave();
    return r;
}

int GetMessageW(MSG *m, HANDLE h, UINT min, UINT max)
{
    pid_t me = gettid();
    DWORD start = ticks();
    enter();
    for (;;)
    {
        Queue *q = queue(me, 1);
        HOOKPROC proc = hookof(me);
        struct timespec t;
        if (q->n)
        {
            *m = q->m[0];
            memmove(q->m, q->m + 1, --q->n * sizeof *q->m);
            break;
        }
        /* A WM_NULL after half a second with nothing queued gives the caller control back now and
         * then, so Mono can end the thread when the process exits (ExitProcess does that on Windows). */
        if (ticks() - start >= 500) { *m = (MSG){ 0 }; break; }
        if (proc) keys(proc);
        if (q->n) continue;
        clock_gettime(CLOCK_REALTIME, &t);
        t.tv_nsec += proc ? 20000000 : 500000000;
        if (t.tv_nsec >= 1000000000) { t.tv_sec++; t.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&cv, &mu, &t);
        if (proc) load();
    }
    leave();
    return m->message != 0x12;                                                    /* WM_QUIT */
}

BOOL PostThreadMessageW(DWORD tid, UINT msg, WPARAM wp, LPARAM lp)
{
    enter();
    Queue *q = queue(tid, 0);
    if (q)
    {
        GROW(q->m, q->n);
        q->m[q->n++] = (MSG){ NULL, msg, wp, lp, ticks(), { 0, 0 } };
        pthread_cond_broadcast(&cv);
    }
    leave();
    return q || fail(1444);                                                       /* ERROR_INVALID_THREAD_ID */
}

/* ---- gdi32: regions and gamma ---- */

HANDLE CreateRectRgn(int l, int t, int r, int b)
{
    enter();
    HANDLE h = hnew(H_RGN);
    hget(h, H_RGN)->rc = (RECT){ l, t, r, b };
    leave();
    return h;
}

BOOL DeleteObject(HANDLE h)
{
    enter();
    BOOL ok = hfree(hget(h, H_RGN));
    leave();
    return ok;
}

static struct { char *dev; uint16_t ramp[768]; } *ramps;   /* the ramp this process set last on each device */
static int nramps;

HANDLE CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *out, const void *init)
{
    char *d = device ? to8(device) : NULL;
    HANDLE h = NULL;
    enter();
    for (int i = 0; d && mon(i) && !h; i++)
        if (!strcmp(mon(i)->f[1], d)) { h = hnew(H_DC); hget(h, H_DC)->s = d; }
    leave();
    if (!h) free(d);
    return h;
}

BOOL DeleteDC(HANDLE dc)
{
    enter();
    BOOL ok = hfree(hget(dc, H_DC));
    leave();
    return ok;
}

static int rampof(const char *dev)
{
    int i = 0;
    while (i < nramps && strcmp(ramps[i].dev, dev)) i++;
    return i < nramps ? i : -1;
}

BOOL GetDeviceGammaRamp(HANDLE dc, uint16_t *ramp)
{
    enter();
    Kept *k = hget(dc, H_DC);
    int i = k ? rampof(k->s) : -1;
    if (i >= 0) memcpy(ramp, ramps[i].ramp, sizeof ramps[i].ramp);
    else if (k) for (int j = 0; j < 768; j++) ramp[j] = j % 256 * 257;            /* identity */
    leave();
    return k != NULL;
}

BOOL SetDeviceGammaRamp(HANDLE dc, const uint16_t *ramp)
{
    enter();
    Kept *k = hget(dc, H_DC);
    if (k)
    {
        int i = rampof(k->s);
        if (i < 0) { GROW(ramps, nramps); i = nramps++; ramps[i].dev = strdup(k->s); }
        memcpy(ramps[i].ramp, ramp, sizeof ramps[i].ramp);
        put("gamma", k->s, "%u,%u,%u,%u,%u", ramp[0], ramp[64], ramp[128], ramp[192], ramp[255]);
        save();
    }
    leave();
    return k != NULL;
}

/* ---- kernel32 ---- */

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    HANDLE h = NULL;
    int err = 87;                                                                 /* ERROR_INVALID_PARAMETER */
    enter();
    for (int i = 0; i < nrec && !h; i++)
        if (is(&rec[i], "window", 10) && strtoul(rec[i].f[2], NULL, 10) == pid)
        {
            if (!strcmp(rec[i].f[3], "-")) { err = 5; continue; }               /* refused */
            h = hnew(H_PROC);
            hget(h, H_PROC)->s = strdup(rec[i].f[3]);
        }
    leave();
    if (!h) errno = err;
    return h;
}

BOOL QueryFullProcessImageNameW(HANDLE hp, DWORD flags, WCHAR *buf, int *size)
{
    enter();
    Kept *k = hget(hp, H_PROC);
    int n = k ? to16(k->s, NULL, 0) : 0, ok = k && n < *size;
    if (ok) { to16(k->s, buf, *size); *size = n; }
    leave();
    return ok || fail(k ? 122 : 6);                                               /* ERROR_INSUFFICIENT_BUFFER */
}

BOOL CloseHandle(HANDLE h)
{
    enter();
    Kept *k = hget(h, H_PROC);
    if (!k && (k = hget(h, H_MUTEX)) && k->id >= 0) close(k->id);
    BOOL ok = hfree(k);
    leave();
    return ok || fail(6);                                                         /* ERROR_INVALID_HANDLE */
}

HANDLE GetModuleHandleW(const WCHAR *name)
{
    return name ? (HANDLE)(uintptr_t)fail(126) : dlopen(NULL, RTLD_LAZY);        /* the process's own image */
}

DWORD GetCurrentThreadId(void) { return gettid(); }

DWORD SetThreadExecutionState(DWORD flags)
{
    enter();
    Rec *r = find("execution", NULL);
    DWORD prev = r ? hexf(r, 1) : 0x80000000;                                     /* ES_CONTINUOUS */
    put("execution", NULL, "0x%X", flags);
    save();
    leave();
    return prev;
}

/* A named mutex is an flock() on a file beside the desktop file, held while the handle is open. */
HANDLE CreateMutexW(void *attrs, BOOL owner, const WCHAR *name)
{
    int fd = -1, exists = 0;
    HANDLE h;
    if (name)
    {
        char *n = to8(name), file[4096];
        for (char *p = n; *p; p++)
            if (!isalnum((unsigned char)*p) && *p != '.' && *p != '-') *p = '_';
        snprintf(file, sizeof file, "%s.mutex.%s", path() ? path() : "/tmp/pvb-desktop.txt", n);
        free(n);
        if ((fd = open(file, O_RDWR | O_CREAT | O_CLOEXEC, 0644)) < 0) return (HANDLE)(uintptr_t)fail(5);
        exists = flock(fd, LOCK_EX | LOCK_NB) != 0;
    }
    enter();
    h = hnew(H_MUTEX);
    hget(h, H_MUTEX)->id = fd;
    leave();
    errno = exists ? 183 : 0;                                                     /* ERROR_ALREADY_EXISTS */
    return h;
}

/* ---- shell32 ---- */

HRESULT SHQueryUserNotificationState(int *state)
{
    enter();
    Rec *r = find("notification", NULL);
    *state = r ? atoi(r->f[1]) : 5;                                               /* QUNS_ACCEPTS_NOTIFICATIONS */
    leave();
    return 0;
}

/* ---- ole32: Core Audio, one active render device whose sessions are the PIDs that have windows ---- */

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
enum { I_UNKNOWN, C_ENUMERATOR, I_ENUMERATOR, I_COLLECTION, I_DEVICE, I_MANAGER2, I_SESSIONS, I_CONTROL,
       I_CONTROL2, I_VOLUME };
static const GUID guids[] = {
    { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } },
    { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } },
    { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } },
    { 0x0BD7A1BE, 0x7A1A, 0x44DB, { 0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E } },
    { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } },
    { 0x77AA99A0, 0x1BD6, 0x484F, { 0x8B, 0xC7, 0x2C, 0x65, 0x4C, 0x9A, 0x9B, 0x6F } },
    { 0xE2F5BB11, 0x0570, 0x40CA, { 0xAC, 0xDD, 0x3A, 0xA0, 0x12, 0x77, 0xDE, 0xE8 } },
    { 0xF4B1A599, 0x7266, 0x4319, { 0xA8, 0xCA, 0xE7, 0x0A, 0xCB, 0x11, 0xE8, 0xCD } },
    { 0xBFB7FF88, 0x7239, 0x4FC9, { 0x8F, 0xA2, 0x07, 0xC9, 0x50, 0xBE, 0x9C, 0x6D } },
    { 0x87CE5498, 0x68D6, 0x44E5, { 0x92, 0x15, 0x6D, 0xA4, 0x7E, 0xF8, 0x83, 0xD8 } },
};
enum { S_OK = 0, S_FALSE = 1 };
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)

typedef void (*Fn)(void);
#define F(f) ((Fn)(f))
/* An object: its vtable (a session's ISimpleAudioVolume second), references, its interfaces, and data. */
typedef struct { const Fn *vt, *vt2; int refs, iid[2], n; DWORD pid, *pids; } Com;
#define OUTER(p) ((Com *)((char *)(p) - offsetof(Com, vt2)))

static Com *com(const Fn *vt, int iid, int iid2)
{
    Com *c = calloc(1, sizeof *c);
    *c = (Com){ vt, NULL, 1, { iid, iid2 } };
    return c;
}

static uint32_t AddRef(Com *c) { return __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Com *c)
{
    uint32_t n = __atomic_sub_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    if (!n) { free(c->pids); free(c); }
    return n;
}

static HRESULT QueryInterface(Com *c, const GUID *iid, void **pp)
{
    *pp = NULL;
    if (!memcmp(iid, &guids[I_UNKNOWN], sizeof *iid) || !memcmp(iid, &guids[c->iid[0]], sizeof *iid)
        || !memcmp(iid, &guids[c->iid[1]], sizeof *iid)) *pp = c;
    else if (c->vt2 && !memcmp(iid, &guids[I_VOLUME], sizeof *iid)) *pp = &c->vt2;
    else return E_NOINTERFACE;
    AddRef(c);
    return S_OK;
}

static HRESULT give(Com *c, const GUID *iid, void **pp)   /* hands c out as iid, dropping our own reference */
{
    HRESULT hr = QueryInterface(c, iid, pp);
    Release(c);
    return hr;
}

#define IUNKNOWN F(QueryInterface), F(AddRef), F(Release)
static HRESULT NotImpl(void) { return E_NOTIMPL; }
static HRESULT StateActive(Com *c, DWORD *state) { *state = 1; return S_OK; }   /* DEVICE_STATE_ACTIVE, AudioSessionStateActive */

/* ISimpleAudioVolume of a session: its mute is the `mute PID 0|1` record */
static HRESULT QueryInterface2(void *p, const GUID *iid, void **pp) { return QueryInterface(OUTER(p), iid, pp); }
static uint32_t AddRef2(void *p) { return AddRef(OUTER(p)); }
static uint32_t Release2(void *p) { return Release(OUTER(p)); }

static HRESULT SetMute(void *p, BOOL mute, const GUID *context)
{
    char pid[16];
    snprintf(pid, sizeof pid, "%u", OUTER(p)->pid);
    enter();
    put("mute", pid, "%d", mute != 0);
    save();
    leave();
    return S_OK;
}

static HRESULT GetMute(void *p, BOOL *mute)
{
    char pid[16];
    snprintf(pid, sizeof pid, "%u", OUTER(p)->pid);
    enter();
    Rec *r = find("mute", pid);
    *mute = r && atoi(r->f[2]);
    leave();
    return S_OK;
}

static const Fn volume_vt[] = { F(QueryInterface2), F(AddRef2), F(Release2), F(NotImpl), F(NotImpl), F(SetMute), F(GetMute) };

/* IAudioSessionControl, IAudioSessionControl2 */
static HRESULT GetProcessId(Com *c, DWORD *pid) { *pid = c->pid; return S_OK; }
static HRESULT IsSystemSoundsSession(Com *c) { return S_FALSE; }
static const Fn session_vt[] = { IUNKNOWN, F(StateActive), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl),
                                 F(NotImpl), F(NotImpl), F(NotImpl),
                                 F(NotImpl), F(NotImpl), F(GetProcessId), F(IsSystemSoundsSession), F(NotImpl) };

/* IAudioSessionEnumerator (and IMMDeviceCollection's GetCount) */
static HRESULT GetCount(Com *c, UINT *n) { *n = c->n; return S_OK; }

static HRESULT GetSession(Com *c, int i, Com **pp)
{
    if (i < 0 || i >= c->n) { *pp = NULL; return E_INVALIDARG; }
    *pp = com(session_vt, I_CONTROL, I_CONTROL2);
    (*pp)->vt2 = volume_vt;
    (*pp)->pid = c->pids[i];
    return S_OK;
}

static const Fn sessions_vt[] = { IUNKNOWN, F(GetCount), F(GetSession) };

/* IAudioSessionManager2: one session for each PID that has a window */
static HRESULT GetSessionEnumerator(Com *c, Com **pp)
{
    Com *e = com(sessions_vt, I_SESSIONS, I_SESSIONS);
    enter();
    for (int i = 0; i < nrec; i++)
    {
        int j = 0;
        DWORD pid = is(&rec[i], "window", 10) ? strtoul(rec[i].f[2], NULL, 10) : 0;
        while (j < e->n && e->pids[j] != pid) j++;
        if (pid && j == e->n) { GROW(e->pids, e->n); e->pids[e->n++] = pid; }
    }
    leave();
    *pp = e;
    return S_OK;
}

static const Fn manager_vt[] = { IUNKNOWN, F(NotImpl), F(NotImpl), F(GetSessionEnumerator), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl) };

/* IMMDevice */
static HRESULT Activate(Com *c, const GUID *iid, DWORD ctx, void *params, void **pp)
{
    if (memcmp(iid, &guids[I_MANAGER2], sizeof *iid)) { *pp = NULL; return E_NOINTERFACE; }
    *pp = com(manager_vt, I_MANAGER2, I_MANAGER2);
    return S_OK;
}

static const Fn device_vt[] = { IUNKNOWN, F(Activate), F(NotImpl), F(NotImpl), F(StateActive) };

/* IMMDeviceCollection */
static HRESULT Item(Com *c, UINT i, Com **pp)
{
    *pp = i < (UINT)c->n ? com(device_vt, I_DEVICE, I_DEVICE) : NULL;
    return *pp ? S_OK : E_INVALIDARG;
}

static const Fn collection_vt[] = { IUNKNOWN, F(GetCount), F(Item) };

/* IMMDeviceEnumerator */
static HRESULT EnumAudioEndpoints(Com *c, int flow, DWORD mask, Com **pp)
{
    *pp = com(collection_vt, I_COLLECTION, I_COLLECTION);
    (*pp)->n = (flow == 0 || flow == 2) && (mask & 1);                            /* eRender or eAll; ACTIVE */
    return S_OK;
}

static HRESULT GetDefaultAudioEndpoint(Com *c, int flow, int role, Com **pp)
{
    *pp = flow == 0 ? com(device_vt, I_DEVICE, I_DEVICE) : NULL;
    return *pp ? S_OK : (HRESULT)0x80070490;                                      /* E_NOTFOUND */
}

static const Fn enumerator_vt[] = { IUNKNOWN, F(EnumAudioEndpoints), F(GetDefaultAudioEndpoint), F(NotImpl), F(NotImpl), F(NotImpl) };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD ctx, const GUID *iid, void **pp)
{
    *pp = NULL;
    if (memcmp(clsid, &guids[C_ENUMERATOR], sizeof *clsid)) return (HRESULT)0x80040154;   /* REGDB_E_CLASSNOTREG */
    return give(com(enumerator_vt, I_ENUMERATOR, I_ENUMERATOR), iid, pp);
}
