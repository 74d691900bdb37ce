/* Stand-in for the Windows host (user32, shell32, ole32), not Windows itself: the functions that
   the two programs call, working on the desktop that the file named by STUB_DESKTOP describes (see
   the README). Built as libuser32.so, with libshell32.so and libole32.so linked to it. A click on a
   file dialog's breadcrumb shows the address edit, and the address band's go command navigates.
   Icons are blank, since the shell's art is not here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef uint16_t wchar;
typedef intptr_t H;
typedef struct { H handle, parent; unsigned pid, dpi; char cls[64]; int id, visible, enabled, rect[4], client[2]; wchar *text; } Window;
typedef struct { char guid[40]; wchar *path, *name; } Known;
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } Guid;
static Window windows[256];
static Known known[16];
static int windowCount, knownCount, loaded;

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }
static wchar *wdup(const wchar *s) { size_t n = (wlen(s) + 1) * 2; return memcpy(malloc(n), s, n); }
static int wsame(const wchar *a, const wchar *b) { while (*a && *a == *b) a++, b++; return *a == *b; }

static wchar *widen(const char *s) {
	wchar *out = malloc((strlen(s) + 1) * 2), *o = out;
	const unsigned char *p = (const unsigned char *)s;
	while (*p) {
		unsigned c = *p++, extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= extra ? 0x3F >> extra : 0x7F;
		while (extra-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
		if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF); }
		*o++ = c;
	}
	*o = 0;
	return out;
}

static char *narrow(const wchar *s) {
	char *out = malloc(wlen(s) * 3 + 1), *o = out;
	for (; *s; s++) {
		unsigned c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
		if (c < 0x80) *o++ = c;
		else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
		else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
	}
	*o = 0;
	return out;
}

/* Lines of 12 tab-separated fields are windows when their flags hold 'w' (other lines of that
   shape are UI Automation elements only); lines of 3 fields are known folders. */
static void load(void) {
	const char *name = getenv("STUB_DESKTOP");
	FILE *file = name ? fopen(name, "r") : NULL;
	char line[4096];
	loaded = 1;
	while (file && fgets(line, sizeof line, file)) {
		char *field[12], *p = line;
		int n = 0;
		line[strcspn(line, "\r\n")] = 0;
		if (line[0] == '#') continue;
		for (;;) { field[n++] = p; if (n == 12 || !(p = strchr(p, '\t'))) break; *p++ = 0; }
		if (n == 3 && knownCount < 16) {
			Known *k = &known[knownCount++];
			snprintf(k->guid, sizeof k->guid, "%s", field[0]);
			k->path = widen(field[1]); k->name = widen(field[2]);
		} else if (n == 12 && strchr(field[5], 'w') && windowCount < 256) {
			Window *w = &windows[windowCount++];
			w->handle = strtol(field[0], NULL, 0); w->parent = strtol(field[1], NULL, 0);
			w->pid = strtoul(field[2], NULL, 0); w->dpi = strtoul(field[8], NULL, 0);
			snprintf(w->cls, sizeof w->cls, "%s", field[3]);
			w->id = atoi(field[4]);
			w->visible = strchr(field[5], 'v') != NULL; w->enabled = strchr(field[5], 'e') != NULL;
			sscanf(field[6], "%d,%d,%d,%d", &w->rect[0], &w->rect[1], &w->rect[2], &w->rect[3]);
			sscanf(field[7], "%d,%d", &w->client[0], &w->client[1]);
			w->text = widen(field[11]);
		}
	}
	if (file) fclose(file);
}

static Window *find(H handle) {
	if (!loaded) load();
	for (int i = 0; handle && i < windowCount; i++) if (windows[i].handle == handle) return &windows[i];
	return NULL;
}

static Window *child(Window *parent, const char *cls, int id) {
	for (int i = 0; i < windowCount; i++)
		if (windows[i].parent == parent->handle && !strcmp(windows[i].cls, cls) && windows[i].id == id) return &windows[i];
	return NULL;
}

unsigned GetWindowThreadProcessId(H handle, unsigned *pid) {
	Window *w = find(handle);
	if (pid) *pid = w ? w->pid : 0;
	return w ? 1 : 0;
}

/* Flag 1 asks for the parent, 2 and 3 for the top-level window above the handle. */
H GetAncestor(H handle, unsigned flags) {
	Window *w = find(handle), *up;
	if (!w) return 0;
	if (flags == 1) return w->parent;
	while ((up = find(w->parent))) w = up;
	return w->handle;
}

H GetParent(H handle) { Window *w = find(handle); return w ? w->parent : 0; }

int IsWindowVisible(H handle) {
	Window *w = find(handle);
	if (!w) return 0;
	for (; w; w = find(w->parent)) if (!w->visible) return 0;
	return 1;
}

int IsWindowEnabled(H handle) { Window *w = find(handle); return w && w->enabled; }
int GetDlgCtrlID(H handle) { Window *w = find(handle); return w ? w->id : 0; }
unsigned GetDpiForWindow(H handle) { Window *w = find(handle); return w ? w->dpi : 0; }

H SetThreadDpiAwarenessContext(H context) {
	static H current = -1;
	H previous = current;
	current = context;
	return previous;
}

int ClientToScreen(H handle, int *point) {
	Window *w = find(handle);
	if (!w) return 0;
	point[0] += w->client[0]; point[1] += w->client[1];
	return 1;
}

int GetClientRect(H handle, Rect *rect) {
	Window *w = find(handle);
	if (!w) return 0;
	rect->left = rect->top = 0;
	rect->right = w->rect[2] - w->client[0]; rect->bottom = w->rect[3] - w->client[1];
	return 1;
}

int GetClassNameW(H handle, wchar *text, int count) {
	Window *w = find(handle);
	int n = 0;
	if (!w || count < 1) return 0;
	for (; w->cls[n] && n < count - 1; n++) text[n] = (unsigned char)w->cls[n];
	text[n] = 0;
	return n;
}

int GetWindowTextW(H handle, wchar *text, int count) {
	Window *w = find(handle);
	int n = 0;
	if (!w || count < 1) return 0;
	for (; w->text[n] && n < count - 1; n++) text[n] = w->text[n];
	text[n] = 0;
	return n;
}

int SetWindowTextW(H handle, const wchar *text) {
	Window *w = find(handle);
	if (!w) return 0;
	free(w->text);
	w->text = wdup(text);
	return 1;
}

/* Every descendant window of the handle, in file order, until the callback returns false. */
int EnumChildWindows(H handle, int (*callback)(H, H), H data) {
	for (int i = 0; find(handle) && i < windowCount; i++) {
		Window *up = find(windows[i].parent);
		while (up && up->handle != handle) up = find(up->parent);
		if (up && !callback(windows[i].handle, data)) break;
	}
	return 1;
}

/* The host's reactions that the file dialog relies on: a left click on the breadcrumb shows the
   band's address edit; the go command (id 100) navigates to the edit's text and hides it, and the
   breadcrumb shows the path, or the display name of a known folder that has no path on disk. */
H SendMessageTimeoutW(H handle, unsigned message, H wparam, H lparam, unsigned flags, unsigned timeout, H *result) {
	Window *w = find(handle), *band = w ? find(w->parent) : NULL;
	if (!w) return 0;
	if (result) *result = 0;
	if (band && !strcmp(band->cls, "Address Band Root")) {
		Window *edit = child(band, "Edit", 41477), *crumb = child(band, "ToolbarWindow32", 1001);
		if (message == 0x202 && w == crumb && edit) edit->visible = 1;
		if (message == 0x111 && (wparam & 0xFFFF) == 100 && !strcmp(w->cls, "msctls_progress32") && edit && crumb) {
			static const wchar label[] = { 'A', 'd', 'd', 'r', 'e', 's', 's', ':', ' ' };
			const wchar *shown = edit->text;
			for (int i = 0; i < knownCount; i++) if (known[i].path[0] == ':' && wsame(known[i].path, shown)) shown = known[i].name;
			size_t n = wlen(shown);
			wchar *text = malloc(sizeof label + (n + 1) * 2);
			memcpy(text, label, sizeof label); memcpy(text + 9, shown, (n + 1) * 2);
			free(crumb->text); crumb->text = text;
			edit->visible = 0;
		}
	}
	return 1;
}

static Known *knownFolder(const Guid *id) {
	char text[40];
	if (!loaded) load();
	snprintf(text, sizeof text, "%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X", id->a, id->b, id->c,
		id->d[0], id->d[1], id->d[2], id->d[3], id->d[4], id->d[5], id->d[6], id->d[7]);
	for (int i = 0; i < knownCount; i++) if (!strcasecmp(known[i].guid, text)) return &known[i];
	return NULL;
}

/* An ID list here is one item holding the folder's path, then the 2-byte terminator. */
static void *idList(const wchar *path) {
	size_t n = (wlen(path) + 1) * 2;
	uint8_t *list = calloc(1, n + 4);
	uint16_t size = n + 2;
	memcpy(list, &size, 2); memcpy(list + 2, path, n);
	return list;
}

unsigned ILGetSize(const uint8_t *list) {
	unsigned size = 2;
	uint16_t item;
	if (!list) return 0;
	while (memcpy(&item, list, 2), item) { size += item; list += item; }
	return size;
}

int SHGetKnownFolderPath(const Guid *id, unsigned flags, H token, wchar **path) {
	Known *k = knownFolder(id);
	*path = k ? wdup(k->path) : NULL;
	return k ? 0 : (int)0x80070002;
}

int SHGetKnownFolderIDList(const Guid *id, unsigned flags, H token, void **list) {
	Known *k = knownFolder(id);
	*list = k ? idList(k->path) : NULL;
	return k ? 0 : (int)0x80070002;
}

int SHParseDisplayName(const wchar *name, H context, void **list, unsigned ask, unsigned *attributes) {
	struct stat info;
	char *path = narrow(name);
	int folder = stat(path, &info) == 0 && S_ISDIR(info.st_mode);
	free(path);
	*list = folder ? idList(name) : NULL;
	if (attributes) *attributes = 0;
	return folder ? 0 : (int)0x80070002;
}

/* A known folder gives its display name, any other folder its last path component. */
int SHGetNameFromIDList(const uint8_t *list, unsigned form, wchar **text) {
	const wchar *path = (const wchar *)(list + 2), *name = path;
	if (!loaded) load();
	for (int i = 0; i < knownCount; i++) if (wsame(known[i].path, path)) { *text = wdup(known[i].name); return 0; }
	for (const wchar *p = path; *p; p++) if ((*p == '\\' || *p == '/') && p[1]) name = p + 1;
	*text = wdup(name);
	return 0;
}

typedef struct { uint32_t version; void *callback; int noThread, noCodecs; } GdiplusInput;
int GdiplusStartup(uintptr_t *token, const GdiplusInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan, void **bitmap);
int GdipCreateHICONFromBitmap(void *bitmap, void **icon);
int GdipDisposeImage(void *image);

/* Flag 0x100 asks for an icon: a blank 32x32 one. */
H SHGetFileInfoW(const void *list, unsigned attributes, void **info, unsigned size, unsigned flags) {
	static uintptr_t token;
	void *bitmap = NULL, *icon = NULL;
	if (!list || !(flags & 0x100)) return 0;
	if (!token) { GdiplusInput input = { 1, NULL, 0, 0 }; GdiplusStartup(&token, &input, NULL); }
	if (GdipCreateBitmapFromScan0(32, 32, 0, 0x26200A, NULL, &bitmap) == 0) {
		GdipCreateHICONFromBitmap(bitmap, &icon);
		GdipDisposeImage(bitmap);
	}
	info[0] = icon;
	return icon != NULL;
}

int DestroyIcon(void *icon) { return icon && GdipDisposeImage(icon) == 0; }
int CoInitializeEx(void *reserved, unsigned mode) { return 0; }
void CoUninitialize(void) { }
