/*
 * Stand-in for the Windows native functions (kernel32, advapi32) that the program calls, for
 * running it under Mono on Linux; not Windows itself. The registry store is the folder in
 * MONO_REGISTRY_PATH, where Mono keeps each key as a folder with a lower-cased name.
 * - MoveFileExW with the delay-until-reboot flag appends the path as one line to
 *   <store>/PendingFileRenameOperations, in call order.
 * - RegLoadKeyW/RegUnLoadKeyW on HKEY_USERS: a hive file is a folder in Mono's registry layout;
 *   loading links <store>/Users/<name, lower-cased> to it and unloading removes the link.
 * - The token and privilege calls succeed and change nothing.
 * Built into libadvapi32.so by run.sh beside it.
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define HKEY_USERS ((uintptr_t)0x80000003u)
#define MOVEFILE_DELAY_UNTIL_REBOOT 4
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87

/* UTF-16 to UTF-8, with backslashes turned into slashes; lower-cased when asked. */
static void to_path(const uint16_t *in, char *out, size_t size, int lower)
{
	size_t n = 0;
	for (; in && *in && n + 4 < size; in++) {
		uint32_t c = *in;
		if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
		if (c == '\\')
			c = '/';
		if (lower && c < 0x80)
			c = tolower((int)c);
		if (c < 0x80)
			out[n++] = (char)c;
		else if (c < 0x800) {
			out[n++] = (char)(0xC0 | c >> 6);
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			out[n++] = (char)(0xE0 | c >> 12);
			out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[n++] = (char)(0xF0 | c >> 18);
			out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
			out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
}

static const char *store(void)
{
	const char *path = getenv("MONO_REGISTRY_PATH");
	return path ? path : "/etc/mono/registry";
}

int MoveFileExW(const uint16_t *existing, const uint16_t *replacement, unsigned flags)
{
	char path[4096], list[4096];
	FILE *file;
	if (replacement || !(flags & MOVEFILE_DELAY_UNTIL_REBOOT))
		return 0;
	to_path(existing, path, sizeof path, 0);
	snprintf(list, sizeof list, "%s/PendingFileRenameOperations", store());
	if (!(file = fopen(list, "a")))
		return 0;
	fprintf(file, "%s\n", path);
	fclose(file);
	return 1;
}

static int users_link(const uint16_t *name, char *link, size_t size)
{
	char key[1024];
	to_path(name, key, sizeof key, 1);
	snprintf(link, size, "%s/Users", store());
	mkdir(link, 0755);
	snprintf(link, size, "%s/Users/%s", store(), key);
	return key[0] && !strchr(key, '/');
}

int RegLoadKeyW(uintptr_t key, const uint16_t *name, const uint16_t *file)
{
	char link[4096], hive[4096];
	struct stat info;
	if (key != HKEY_USERS || !users_link(name, link, sizeof link))
		return ERROR_INVALID_PARAMETER;
	to_path(file, hive, sizeof hive, 0);
	if (stat(hive, &info) != 0)
		return ERROR_FILE_NOT_FOUND;
	return symlink(hive, link) == 0 ? 0 : errno;
}

int RegUnLoadKeyW(uintptr_t key, const uint16_t *name)
{
	char link[4096];
	if (key != HKEY_USERS || !users_link(name, link, sizeof link))
		return ERROR_INVALID_PARAMETER;
	return unlink(link) == 0 ? 0 : ERROR_FILE_NOT_FOUND;
}

int LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, int64_t *luid)
{
	*luid = 0;
	return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, void *newState, unsigned length, void *previous, unsigned *returned)
{
	return 1;
}

int OpenProcessToken(void *process, unsigned access, void **token)
{
	*token = (void *)(intptr_t)1;
	return 1;
}
