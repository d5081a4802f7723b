/* Stand-in for Windows user32.dll (TypeNegar runs under Mono here): the keyboard with its English and Persian layouts, the foreground window and the text field the user types into. Built as libuser32.so; Mono loads it for DllImport("user32.dll"). */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EN 0x04090409
#define FA 0x04290429
#define N 65536
#define LO (cur < anc ? cur : anc)
#define HI (cur < anc ? anc : cur)

typedef intptr_t (*Proc)(int, intptr_t, intptr_t);
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KBD;
typedef struct {
	uint32_t type;
	union { struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki; uintptr_t mi[4]; } u;
} INPUT;

/* Keys 0-9, A-Z and the OEM keys; per key its character on each layout, plain and with Shift. */
static const char K[] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ\xBA\xBB\xBC\xBD\xBE\xBF\xC0\xDB\xDC\xDD\xDE";
static const uint16_t *T[4] = {
	u"0123456789abcdefghijklmnopqrstuvwxyz;=,-./`[\\]'",
	u")!@#$%^&*(ABCDEFGHIJKLMNOPQRSTUVWXYZ:+<_>?~{|}\"",
	u"۰۱۲۳۴۵۶۷۸۹شذزیثبلاهتنمئدخحضقسفعرصطغظک=و-./`جپچگ",
	u")!@#$%^&*(\u064Eإژ\u0650\u064D\u0651ۀآ]ـ«»ءأ[\\\u064B﷼\u064F،,ؤ\u064Cي؛ة:+<_>؟~}|{\"",
};

static Proc hook;
static intptr_t lay = EN;
static unsigned char held[256];
static uint32_t seq;
static int full;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static uint16_t F[N];
static int len, cur, anc, dirty;
static char out[3 * N + 4], sf[3 * N + 1];

static int dn(int v)
{
	return v >= 0 && v < 256 && (held[v] || (v >= 0x10 && v <= 0x12 && (held[2 * v + 0x80] | held[2 * v + 0x81])));
}

static int chr(intptr_t hkl, unsigned v, int sh)
{
	const char *p = v && v < 256 ? memchr(K, v, sizeof K - 1) : 0;
	return v == 0x20 ? ' ' : p ? T[(hkl == FA) * 2 + !!sh][p - K] : 0;
}

static unsigned dec(const unsigned char **p)
{
	unsigned c = *(*p)++;
	int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
	if (c < 0xC0)
		return c;
	for (c &= 0x3F >> k; k-- && (**p & 0xC0) == 0x80;)
		c = c << 6 | (*(*p)++ & 63);
	return c;
}

static char *u8(char *o, int i, int e)
{
	for (; i < e; i++) {
		unsigned c = F[i];
		if (c >> 10 == 0x36 && i + 1 < e)
			c = (c << 10) + F[++i] - 0x35FDC00;
		if (c < 0x80)
			*o++ = c;
		else {
			int k = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			*o++ = (0xF0 << (3 - k) & 0xFF) | c >> 6 * k;
			while (k--)
				*o++ = 0x80 | (c >> 6 * k & 63);
		}
	}
	*o = 0;
	return o;
}

static void show(void)
{
	char *o = u8(out, 0, LO);
	if (LO < HI) {
		*o++ = '[';
		o = u8(o, LO, HI);
		*o++ = ']';
	}
	u8(o, HI, len);
	fputs("field: ", stdout);
	for (o = out; *o; o++)
		*o == '\n' ? fputs("\\n", stdout) : putchar(*o);
	putchar('\n');
	fflush(stdout);
}

static void cut(int s, int e)
{
	if (s < 0)
		s = 0;
	if (e > len)
		e = len;
	if (s >= e)
		return;
	memmove(F + s, F + e, (len - e) * 2);
	len -= e - s;
	cur = anc = s;
	dirty = 1;
}

static void ins(const uint16_t *t, int n)
{
	cut(LO, HI);
	if (n > N - len)
		n = N - len;
	memmove(F + cur + n, F + cur, (len - cur) * 2);
	memcpy(F + cur, t, n * 2);
	len += n;
	anc = cur += n;
	dirty |= n > 0;
}

/* A key (t == 0) or a text acts on the field; prints it when it changed. */
static void fop(unsigned v, const uint16_t *t, int n)
{
	pthread_mutex_lock(&mu);
	int s = LO, e = HI, sh = dn(0x10);
	uint16_t c = v == 0x0D ? '\n' : v == 0x09 ? '\t' : chr(lay, v, sh);
	dirty = 0;
	if (t)
		ins(t, n);
	else if (dn(0x11)) {
		if (v == 'A')
			anc = 0, cur = len;
	} else if (v == 0x08 || v == 0x2E) {
		if (s < e)
			cut(s, e);
		else
			v == 0x08 ? cut(cur - 1, cur) : cut(cur, cur + 1);
	} else if (v >= 0x23 && v <= 0x27 && v != 0x26) {
		if (v == 0x25 && cur)
			cur--;
		if (v == 0x27 && cur < len)
			cur++;
		while (v == 0x24 && cur && F[cur - 1] != '\n')
			cur--;
		while (v == 0x23 && cur < len && F[cur] != '\n')
			cur++;
		if (!sh)
			anc = cur;
	} else if (c)
		ins(&c, 1);
	if (dirty || s != LO || e != HI)
		show();
	pthread_mutex_unlock(&mu);
}

static void copy(void)
{
	char *b = 0;
	pthread_mutex_lock(&mu);
	if (LO < HI)
		u8(b = malloc(3 * (HI - LO) + 1), LO, HI);
	pthread_mutex_unlock(&mu);
	FILE *f = b ? popen("xsel -b -i >/dev/null 2>&1", "w") : 0;
	if (f) {
		fputs(b, f);
		pclose(f);
		__sync_fetch_and_add(&seq, 1);
	}
	free(b);
}

/* Pastes on its own thread: the clipboard owner must stay free to answer. */
static void *paste(void *x)
{
	FILE *f = popen("xsel -b -o 2>/dev/null", "r");
	char *b = 0;
	size_t n = 0;
	if (!f)
		return 0;
	for (size_t k = 1; k; n += k)
		b = realloc(b, n + 4097), k = fread(b + n, 1, 4096, f);
	pclose(f);
	b[n] = 0;
	uint16_t *u = malloc(2 * n + 2);
	int m = 0;
	for (const unsigned char *p = (void *)b; *p;) {
		unsigned c = dec(&p);
		if (c > 0xFFFF)
			u[m++] = 0xD7C0 + (c >> 10), c = 0xDC00 | (c & 0x3FF);
		u[m++] = c;
	}
	fop(0, u, m);
	free(u);
	free(b);
	return 0;
}

/* A key goes down or up: through the hook when asked, then (down, not swallowed) on the field. */
static void key(unsigned v, int up, int viahook)
{
	Proc p = viahook ? hook : 0;
	KBD k = { v };
	struct timespec ts;
	pthread_t t;
	if (v > 255)
		return;
	held[v] = !up;
	if (p) {
		clock_gettime(CLOCK_MONOTONIC, &ts);
		k.time = ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
		if (p(0, 0x100 + up + (dn(0x12) ? 4 : 0), (intptr_t)&k))
			return;
	}
	if (up)
		return;
	if (dn(0x11) && v == 'C')
		copy();
	else if (dn(0x11) && v == 'V') {
		if (!pthread_create(&t, 0, paste, 0))
			pthread_detach(t);
	} else if (!dn(0x12))
		fop(v, 0, 0);
}

static void tap(unsigned v)
{
	key(v, 0, 1);
	key(v, 1, 1);
}

/* The key (and Shift level) giving c: US keys for ASCII, Persian ones otherwise. */
static void typech(unsigned c)
{
	int t = c < 0x80 ? 0 : 2;
	if (c == ' ')
		tap(0x20);
	else
		for (int sh = 0; sh < 2; sh++)
			for (int i = 0; i < sizeof K - 1; i++)
				if (T[t + sh][i] == c) {
					if (sh)
						key(0xA0, 0, 1);
					tap((unsigned char)K[i]);
					if (sh)
						key(0xA0, 1, 1);
					return;
				}
}

static const char *NM[] = { "Space", "Enter", "Back", "Tab", "Shift", "Ctrl", "Alt", "Pause", "Home", "End", "Left", "Right", "Esc", "Delete" };
static const unsigned char NV[] = { 0x20, 0x0D, 0x08, 0x09, 0xA0, 0xA2, 0xA4, 0x13, 0x24, 0x23, 0x25, 0x27, 0x1B, 0x2E };

/* {Name} or {Key+Key...}: keys down in order, up in reverse; {fa}/{en} switch the layout, {Wait} sleeps,
   {Full} makes the window cover the whole screen (as a game's or a slide show's) or a plain window again. */
static void named(const char *s, const char *e)
{
	int v[8], k = 0, n = e - s;
	if (n == 2 && (!strncmp(s, "fa", 2) || !strncmp(s, "en", 2))) {
		lay = *s == 'f' ? FA : EN;
		return;
	}
	if (n == 4 && !strncmp(s, "Full", 4)) {
		full = !full;
		return;
	}
	if (n == 4 && !strncmp(s, "Wait", 4)) {
		sleep(1);
		return;
	}
	for (const char *q; s < e && k < 8; s = q + 1) {
		q = memchr(s, '+', e - s);
		if (!q)
			q = e;
		n = q - s;
		v[k] = n == 1 && isalnum((unsigned char)*s) ? toupper((unsigned char)*s) : 0;
		for (int i = 0; i < sizeof NV; i++)
			if (!strncmp(NM[i], s, n) && !NM[i][n])
				v[k] = NV[i];
		k += v[k] > 0;
	}
	for (int i = 0; i < k; i++)
		key(v[i], 0, 1);
	while (k--)
		key(v[k], 1, 1);
}

void StubType(const char *line)
{
	const unsigned char *p = (const void *)line;
	const char *q;
	while (*p && *p != '\n')
		if (*p == '{' && (q = strchr((const char *)p, '}'))) {
			named((const char *)p + 1, q);
			p = (const void *)(q + 1);
		} else
			typech(dec(&p));
}

const char *StubField(void)
{
	pthread_mutex_lock(&mu);
	u8(sf, 0, len);
	pthread_mutex_unlock(&mu);
	return sf;
}

static void *reader(void *x)
{
	static char l[1 << 16];
	while (fgets(l, sizeof l, stdin))
		StubType(l);
	return 0;
}

static void start(void)
{
	pthread_t t;
	if (!pthread_create(&t, 0, reader, 0))
		pthread_detach(t);
}

void *SetWindowsHookExW(int id, Proc proc, void *mod, uint32_t thread)
{
	static pthread_once_t once = PTHREAD_ONCE_INIT;
	if (id == 13)
		hook = proc;
	pthread_once(&once, start);
	return (void *)0x20020;
}

intptr_t CallNextHookEx(void *h, int code, uintptr_t w, intptr_t l)
{
	return 0;
}

int UnhookWindowsHookEx(void *h)
{
	hook = 0;
	return 1;
}

int GetKeyboardLayoutList(int n, intptr_t *list)
{
	if (n <= 0)
		return 2;
	list[0] = EN;
	if (n > 1)
		list[1] = FA;
	return n > 1 ? 2 : 1;
}

intptr_t GetKeyboardLayout(uint32_t thread)
{
	return lay;
}

int ToUnicodeEx(uint32_t vk, uint32_t scan, const uint8_t *state, uint16_t *buf, int cap, uint32_t flags, intptr_t hkl)
{
	int c = chr(hkl, vk, state && (state[0x10] | state[0xA0] | state[0xA1]) & 0x80);
	if (!c || cap < 1)
		return 0;
	buf[0] = c;
	if (cap > 1)
		buf[1] = 0;
	return 1;
}

int PostMessageW(void *w, uint32_t msg, uintptr_t wp, intptr_t lp)
{
	if (msg == 0x50 && (lp == EN || lp == FA))
		lay = lp;
	return 1;
}

uint32_t SendInput(uint32_t n, const INPUT *in, int size)
{
	if (size != sizeof(INPUT))
		return 0;
	for (uint32_t i = 0; i < n; i++)
		if (in[i].type == 1 && in[i].u.ki.flags & 4) {
			if (!(in[i].u.ki.flags & 2))
				fop(0, &in[i].u.ki.scan, 1);
		} else if (in[i].type == 1)
			key(in[i].u.ki.vk, !!(in[i].u.ki.flags & 2), 0);
	return n;
}

void *GetForegroundWindow(void)
{
	return (void *)0x10010;
}

uint32_t GetWindowThreadProcessId(void *w, uint32_t *pid)
{
	if (pid)
		*pid = getpid();
	return 1;
}

short GetKeyState(int vk)
{
	return dn(vk) ? (short)0x8000 : 0;
}

short GetAsyncKeyState(int vk)
{
	return GetKeyState(vk);
}

int SetForegroundWindow(void *w)
{
	return 1;
}

int GetWindowRect(void *w, int *r)
{
	r[0] = r[1] = full ? -30000 : 100;
	r[2] = full ? 30000 : 900;
	r[3] = full ? 30000 : 700;
	return 1;
}

uint32_t GetClipboardSequenceNumber(void)
{
	return seq;
}
