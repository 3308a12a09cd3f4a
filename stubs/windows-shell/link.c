/*
 * Stand-in for the shell's COM link object (ole32's CoCreateInstance for CLSID_ShellLink), used
 * only when Cyvebex runs under Mono on Linux, which calls CoCreateInstance from libole32.so. The
 * object answers IUnknown, IShellLinkW (every slot in order; the path, working directory,
 * description, arguments and icon location work) and IPersistFile, whose Save writes those fields
 * into a small text file of this stand-in's own and whose Load reads one back. Any other class is
 * not registered.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOINTERFACE ((int)0x80004002)
#define E_NOTIMPL ((int)0x80004001)
#define E_POINTER ((int)0x80004003)
#define E_FAIL ((int)0x80004005)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)
#define MAGIC "[stand-in shell link]"

char *convert(const char *to, const char *from, const char *in, size_t length, size_t *out_length);
char *narrow(const wchar *text);
void widen(const char *text, wchar *target, size_t capacity);

enum { PATH, WORK, DESCRIPTION, ARGUMENTS, ICON, FIELDS };
static const char *names[FIELDS] = { "Path", "WorkingDirectory", "Description", "Arguments", "IconLocation" };
typedef struct Link { const void *const *shell_link, *const *persist; int refs, icon_index; char *field[FIELDS]; } Link;

static Link *from_shell(void *self) { return (Link *)self; }
static Link *from_persist(void *self) { return (Link *)((char *)self - offsetof(Link, persist)); }
static int same(const GUID *id, uint32_t a, uint16_t b) {
	static const uint8_t tail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
	return id->a == a && id->b == b && id->c == 0 && !memcmp(id->d, tail, 8);
}

static int query(Link *link, const GUID *id, void **out) {
	if (!out) return E_POINTER;
	*out = NULL;
	if (same(id, 0, 0) || same(id, 0x000214F9, 0)) *out = &link->shell_link;
	else if (same(id, 0x0000010B, 0) || same(id, 0x0000010C, 0)) *out = &link->persist;
	else return E_NOINTERFACE;
	link->refs++;
	return S_OK;
}
static uint32_t release(Link *link) {
	if (--link->refs > 0) return link->refs;
	for (int i = 0; i < FIELDS; i++) free(link->field[i]);
	free(link);
	return 0;
}
static int set(Link *link, int field, const wchar *value) {
	free(link->field[field]); link->field[field] = value ? narrow(value) : strdup("");
	return S_OK;
}
static int get(Link *link, int field, wchar *buffer, int count) {
	if (!buffer || count <= 0) return E_POINTER;
	widen(link->field[field] ? link->field[field] : "", buffer, count);
	return S_OK;
}

static int sl_query(void *self, const GUID *id, void **out) { return query(from_shell(self), id, out); }
static uint32_t sl_add_ref(void *self) { return ++from_shell(self)->refs; }
static uint32_t sl_release(void *self) { return release(from_shell(self)); }
static int get_path(void *self, wchar *buffer, int count, void *find, uint32_t flags) { return get(from_shell(self), PATH, buffer, count); }
static int not_implemented(void) { return E_NOTIMPL; }
static int get_description(void *self, wchar *buffer, int count) { return get(from_shell(self), DESCRIPTION, buffer, count); }
static int set_description(void *self, const wchar *text) { return set(from_shell(self), DESCRIPTION, text); }
static int get_work(void *self, wchar *buffer, int count) { return get(from_shell(self), WORK, buffer, count); }
static int set_work(void *self, const wchar *path) { return set(from_shell(self), WORK, path); }
static int get_arguments(void *self, wchar *buffer, int count) { return get(from_shell(self), ARGUMENTS, buffer, count); }
static int set_arguments(void *self, const wchar *text) { return set(from_shell(self), ARGUMENTS, text); }
static int get_icon(void *self, wchar *buffer, int count, int *index) {
	if (index) *index = from_shell(self)->icon_index;
	return get(from_shell(self), ICON, buffer, count);
}
static int set_icon(void *self, const wchar *path, int index) { from_shell(self)->icon_index = index; return set(from_shell(self), ICON, path); }
static int set_path(void *self, const wchar *path) { return set(from_shell(self), PATH, path); }
/* IShellLinkW after IUnknown: GetPath, GetIDList, SetIDList, GetDescription, SetDescription,
 * GetWorkingDirectory, SetWorkingDirectory, GetArguments, SetArguments, GetHotkey, SetHotkey,
 * GetShowCmd, SetShowCmd, GetIconLocation, SetIconLocation, SetRelativePath, Resolve, SetPath. */
static const void *const shell_link_slots[] = {
	sl_query, sl_add_ref, sl_release, get_path, not_implemented, not_implemented, get_description, set_description,
	get_work, set_work, get_arguments, set_arguments, not_implemented, not_implemented, not_implemented, not_implemented,
	get_icon, set_icon, not_implemented, not_implemented, set_path
};

static int pf_query(void *self, const GUID *id, void **out) { return query(from_persist(self), id, out); }
static uint32_t pf_add_ref(void *self) { return ++from_persist(self)->refs; }
static uint32_t pf_release(void *self) { return release(from_persist(self)); }
static int get_class(void *self, GUID *id) {
	static const GUID shell_link = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
	*id = shell_link; return S_OK;
}
static int is_dirty(void *self) { return S_OK; }
/* One "Name=value" line a field after the MAGIC line, in UTF-8. */
static int load(void *self, const wchar *file, uint32_t mode) {
	Link *link = from_persist(self); char *path = narrow(file), line[8192];
	FILE *f = fopen(path, "rb"); free(path);
	if (!f) return E_FAIL;
	if (!fgets(line, sizeof line, f) || strncmp(line, MAGIC "\n", sizeof line)) { fclose(f); return E_FAIL; }
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\n")] = 0;
		char *value = strchr(line, '='); if (!value) continue;
		*value++ = 0;
		if (!strcmp(line, "IconIndex")) link->icon_index = atoi(value);
		for (int i = 0; i < FIELDS; i++) if (!strcmp(line, names[i])) { free(link->field[i]); link->field[i] = strdup(value); }
	}
	fclose(f);
	return S_OK;
}
static int save(void *self, const wchar *file, int remember) {
	Link *link = from_persist(self);
	if (!file) return E_POINTER;
	char *path = narrow(file); FILE *f = fopen(path, "wb"); free(path);
	if (!f) return E_FAIL;
	fprintf(f, MAGIC "\n");
	for (int i = 0; i < FIELDS; i++) fprintf(f, "%s=%s\n", names[i], link->field[i] ? link->field[i] : "");
	fprintf(f, "IconIndex=%d\n", link->icon_index);
	return fclose(f) == 0 ? S_OK : E_FAIL;
}
/* IPersistFile after IUnknown: GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static const void *const persist_slots[] = { pf_query, pf_add_ref, pf_release, get_class, is_dirty, load, save, not_implemented, not_implemented };

int CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *id, void **out) {
	if (!out) return E_POINTER;
	*out = NULL;
	if (!same(clsid, 0x00021401, 0)) return REGDB_E_CLASSNOTREG;
	Link *link = calloc(1, sizeof *link);
	link->shell_link = shell_link_slots; link->persist = persist_slots; link->refs = 1;
	int result = query(link, id, out);
	release(link);
	return result;
}
