/*
 * Stand-in for the Windows shell (shell32, user32, kernel32), used only when Cyvebex runs under
 * Mono on Linux, where those libraries do not exist. It is built into libshell32.so, libuser32.so
 * and libkernel32.so beside the test assemblies and holds only the calls the program reaches
 * here: a folder's custom icon is the IconResource line of its desktop.ini, the stock folder icon
 * is the blank folder.ico shipped beside this library, and an HICON is a libgdiplus image, the
 * form Mono's System.Drawing takes one in. Strings from .NET arrive as UTF-16. link.c, built into
 * the same library, holds the shell's link object.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar;
#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define PATH_NOT_FOUND ((int)0x80070003)

typedef struct {
	uint32_t Size, Mask; void *ViewId, *WebTemplate; uint32_t WebLength; void *WebVersion, *InfoTip;
	uint32_t TipLength; void *Clsid; uint32_t Flags; wchar *IconFile; uint32_t IconLength; int32_t IconIndex;
	void *Logo; uint32_t LogoLength;
} FolderSettings;
typedef struct { void *Handle; int32_t Index; uint32_t Attributes; wchar DisplayName[260]; wchar TypeName[80]; } ShellInfo;
typedef struct { uint32_t Size; void *Handle; int32_t SystemIndex, Index; wchar Path[260]; } StockInfo;

/* Converts between UTF-16LE and UTF-8; the result is malloc'd and NUL-terminated. */
char *convert(const char *to, const char *from, const char *in, size_t length, size_t *out_length) {
	iconv_t cd = iconv_open(to, from);
	size_t room = length * 2 + 4, left = room;
	char *out = calloc(room, 1), *cursor = out, *source = (char *)in;
	iconv(cd, &source, &length, &cursor, &left);
	iconv_close(cd);
	if (out_length) *out_length = room - left;
	return out;
}
char *narrow(const wchar *text) {
	size_t n = 0; while (text[n]) n++;
	return convert("UTF-8", "UTF-16LE", (const char *)text, n * 2, NULL);
}
void widen(const char *text, wchar *target, size_t capacity) {
	size_t n; char *wide = convert("UTF-16LE", "UTF-8", text, strlen(text), &n);
	if (n / 2 >= capacity) n = (capacity - 1) * 2;
	memcpy(target, wide, n); target[n / 2] = 0; free(wide);
}
static int is_folder(const char *path) { struct stat s; return stat(path, &s) == 0 && S_ISDIR(s.st_mode); }

/* desktop.ini as UTF-8 text (empty when missing); a UTF-16 file is recognised by its BOM. */
static char *read_ini(const char *file) {
	FILE *f = fopen(file, "rb"); if (!f) return calloc(1, 1);
	fseek(f, 0, SEEK_END); long n = ftell(f); rewind(f);
	char *bytes = calloc(n + 2, 1); n = (long)fread(bytes, 1, n, f); fclose(f);
	if (n >= 2 && (unsigned char)bytes[0] == 0xFF && (unsigned char)bytes[1] == 0xFE) {
		char *text = convert("UTF-8", "UTF-16LE", bytes + 2, n - 2, NULL); free(bytes); return text;
	}
	return bytes;
}
static int is_key(const char *line, const char *key) {
	while (*line == ' ' || *line == '\t') line++;
	size_t n = strlen(key);
	if (strncasecmp(line, key, n)) return 0;
	line += n; while (*line == ' ' || *line == '\t') line++;
	return *line == '=';
}
/* The IconResource value of the [.ShellClassInfo] section, or NULL. */
static char *icon_resource(const char *text) {
	char *copy = strdup(text), *found = NULL, *save = NULL; int shell = 0;
	for (char *line = strtok_r(copy, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
		char *trim = line; while (*trim == ' ' || *trim == '\t') trim++;
		if (*trim == '[') shell = strncasecmp(trim, "[.ShellClassInfo]", 17) == 0;
		else if (shell && is_key(line, "IconResource")) { found = strdup(strchr(line, '=') + 1); break; }
	}
	free(copy); return found;
}

/* FCSM_ICONFILE with FCS_FORCEWRITE: sets or, for an empty file, removes IconResource. */
int SHGetSetFolderCustomSettings(FolderSettings *settings, const wchar *path, uint32_t action) {
	if (!(settings->Mask & 0x10) || !(action & 2)) return E_INVALIDARG;
	char *folder = narrow(path), file[4096];
	if (!is_folder(folder)) { free(folder); return PATH_NOT_FOUND; }
	snprintf(file, sizeof file, "%s/desktop.ini", folder); free(folder);
	char *icon = settings->IconFile ? narrow(settings->IconFile) : strdup("");
	if (!*icon && access(file, F_OK) != 0) { free(icon); return S_OK; }
	char *text = read_ini(file), *copy = strdup(text), *save = NULL, entry[4400] = "";
	if (*icon) snprintf(entry, sizeof entry, "IconResource=%s,%d\r\n", icon, settings->IconIndex);
	/* Every line may gain a CR, and the section header may be added. */
	size_t room = 2 * strlen(text) + strlen(entry) + 32; char *out = calloc(room, 1);
	int shell = 0, done = 0;
	for (char *line = strtok_r(copy, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
		char *trim = line; while (*trim == ' ' || *trim == '\t') trim++;
		if (*trim == '[') shell = strncasecmp(trim, "[.ShellClassInfo]", 17) == 0;
		else if (shell && is_key(line, "IconResource")) continue;
		strcat(out, line); strcat(out, "\r\n");
		if (shell && !done) { strcat(out, entry); done = 1; }
	}
	if (!done && *icon) { strcat(out, "[.ShellClassInfo]\r\n"); strcat(out, entry); }
	size_t n; char *wide = convert("UTF-16LE", "UTF-8", out, strlen(out), &n);
	FILE *f = fopen(file, "wb"); int result = f ? S_OK : E_FAIL;
	if (f) { fwrite("\xFF\xFE", 1, 2, f); fwrite(wide, 1, n, f); fclose(f); }
	free(wide); free(out); free(copy); free(text); free(icon);
	return result;
}

static const char *stock_folder_icon(void) {
	static char path[4096];
	if (!*path) {
		Dl_info self; dladdr((void *)stock_folder_icon, &self);
		snprintf(path, sizeof path, "%s", self.dli_fname);
		char *slash = strrchr(path, '/'); strcpy(slash ? slash + 1 : path, "folder.ico");
	}
	return path;
}

/* SHGFI_ICONLOCATION: the folder's IconResource path and index, else the stock folder icon. */
void *SHGetFileInfo(const wchar *path, uint32_t attributes, ShellInfo *info, uint32_t size, uint32_t flags) {
	if (!(flags & 0x1000)) return NULL;
	char *folder = narrow(path), file[4096];
	snprintf(file, sizeof file, "%s/desktop.ini", folder); free(folder);
	char *text = read_ini(file), *value = icon_resource(text);
	info->Index = 0;
	if (value) {
		char *comma = strrchr(value, ',');
		if (comma) { info->Index = atoi(comma + 1); *comma = 0; }
		widen(value, info->DisplayName, 260); free(value);
	} else widen(stock_folder_icon(), info->DisplayName, 260);
	free(text);
	return (void *)1;
}

void SHChangeNotify(uint32_t event, uint32_t flags, const wchar *item, void *other) {}
int WritePrivateProfileString(const wchar *section, const wchar *key, const wchar *value, const wchar *file) { return 1; }

/* An HICON here is a libgdiplus image. An .ico whose largest frame is PNG data, the form the
 * program itself writes, is read through that frame, which libgdiplus cannot find alone. */
typedef struct { uint32_t Version; void *Callback; int SuppressThread, SuppressCodecs; } GdiplusInput;
int GdiplusStartup(uintptr_t *token, const GdiplusInput *input, void *output);
int GdipCreateBitmapFromFile(const wchar *file, void **image);
int GdipDisposeImage(void *image);
static void *load_icon(const char *path) {
	static uintptr_t token;
	if (!token) { GdiplusInput input = { 1, NULL, 0, 0 }; if (GdiplusStartup(&token, &input, NULL) != 0) return NULL; }
	FILE *f = fopen(path, "rb"); if (!f) return NULL;
	char frame[64] = ""; unsigned char head[6], entry[16], best[16] = { 0 }; int best_size = -1;
	if (fread(head, 1, 6, f) == 6 && head[0] == 0 && head[1] == 0 && head[2] == 1 && head[3] == 0) {
		for (int i = 0; i < (head[4] | head[5] << 8) && fread(entry, 1, 16, f) == 16; i++) {
			int size = entry[0] ? entry[0] : 256;
			if (size > best_size) { best_size = size; memcpy(best, entry, 16); }
		}
		uint32_t length = best[8] | best[9] << 8 | best[10] << 16 | (uint32_t)best[11] << 24;
		uint32_t offset = best[12] | best[13] << 8 | best[14] << 16 | (uint32_t)best[15] << 24;
		unsigned char *data = malloc(length ? length : 1);
		if (data && best_size > 0 && fseek(f, offset, SEEK_SET) == 0 && fread(data, 1, length, f) == length && length > 8 && !memcmp(data, "\x89PNG", 4)) {
			strcpy(frame, "/tmp/windows-shell-XXXXXX");
			int fd = mkstemp(frame);
			if (fd < 0 || write(fd, data, length) != (ssize_t)length) *frame = 0;
			if (fd >= 0) close(fd);
		}
		free(data);
	}
	fclose(f);
	wchar wide[4096]; void *image = NULL;
	widen(*frame ? frame : path, wide, 4096);
	if (GdipCreateBitmapFromFile(wide, &image) != 0) image = NULL;
	if (*frame) unlink(frame);
	return image;
}

/* SIID_FOLDER only; SHGSI_ICON adds an HICON of it. */
int SHGetStockIconInfo(uint32_t id, uint32_t flags, StockInfo *info) {
	if (id != 3) return E_INVALIDARG;
	widen(stock_folder_icon(), info->Path, 260);
	info->Index = 0; info->SystemIndex = 0; info->Handle = NULL;
	if (flags & 0x100) { info->Handle = load_icon(stock_folder_icon()); if (!info->Handle) return E_FAIL; }
	return S_OK;
}
int DestroyIcon(void *icon) { return icon && GdipDisposeImage(icon) == 0; }

/* An .ico or picture file holds one icon here, at index 0. */
int SHDefExtractIconW(const wchar *path, int index, uint32_t flags, void **large, void **small, uint32_t size) {
	*large = NULL;
	if (index != 0) return E_FAIL;
	char *file = narrow(path); *large = load_icon(file); free(file);
	return *large ? S_OK : E_FAIL;
}
