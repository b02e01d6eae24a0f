/*
 * Stand-in for the Windows registry API (advapi32), which these machines lack: the functions that
 * RegistryKeyEx reaches, over a folder tree. The folder named by the REGISTRY_ROOT environment
 * variable holds one folder per hive (HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE); a key is a folder, a
 * value is a file in its key's folder named "<value name>.<type>": REG_BINARY holds the raw bytes,
 * REG_SZ and REG_EXPAND_SZ the text (UTF-8), REG_DWORD and REG_QWORD a decimal number. Names
 * compare without case, and '\' and '/' both separate key names. Strings are UTF-16.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

typedef uint16_t WCHAR;
typedef struct { char path[4096]; } Key;

static const struct { uintptr_t handle; const char *name; } hives[] = {
    { 0x80000001u, "HKEY_CURRENT_USER" }, { 0x80000002u, "HKEY_LOCAL_MACHINE" } };
static const struct { const char *name; uint32_t type; } types[] = {
    { "REG_SZ", 1 }, { "REG_EXPAND_SZ", 2 }, { "REG_BINARY", 3 }, { "REG_DWORD", 4 }, { "REG_QWORD", 11 } };

static void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        if (*in < 0x80) out[n++] = (char)*in;
        else if (*in < 0x800) { out[n++] = 0xC0 | (*in >> 6); out[n++] = 0x80 | (*in & 0x3F); }
        else { out[n++] = 0xE0 | (*in >> 12); out[n++] = 0x80 | ((*in >> 6) & 0x3F); out[n++] = 0x80 | (*in & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16; returns the number of UTF-16 units written (out may be NULL to count). */
static uint32_t to_utf16(const char *in, size_t length, WCHAR *out)
{
    uint32_t n = 0;
    for (size_t i = 0; i < length; n++) {
        unsigned char c = (unsigned char)in[i];
        WCHAR w;
        if (c < 0x80) { w = c; i += 1; }
        else if (c < 0xE0 && i + 1 < length) { w = ((c & 0x1F) << 6) | (in[i + 1] & 0x3F); i += 2; }
        else if (i + 2 < length) { w = ((c & 0x0F) << 12) | ((in[i + 1] & 0x3F) << 6) | (in[i + 2] & 0x3F); i += 3; }
        else { w = '?'; i += 1; }
        if (out) out[n] = w;
    }
    return n;
}

static const char *key_path(uintptr_t handle, char *buffer)
{
    for (size_t i = 0; i < sizeof hives / sizeof hives[0]; i++)
        if (hives[i].handle == (handle & 0xFFFFFFFFu)) {
            const char *root = getenv("REGISTRY_ROOT");
            snprintf(buffer, 4096, "%s/%s", root ? root : ".", hives[i].name);
            return buffer;
        }
    return handle ? ((Key *)handle)->path : NULL;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* The index-th subfolder (dirs != 0) or value file of a key, in name order; NULL past the end. */
static int by_name(const void *a, const void *b) { return strcasecmp(*(char *const *)a, *(char *const *)b); }

static char **list_entries(const char *path, int dirs, size_t *count)
{
    char **names = NULL, full[8192];
    *count = 0;
    DIR *dir = opendir(path);
    if (!dir) return NULL;
    for (struct dirent *e; (e = readdir(dir));) {
        if (e->d_name[0] == '.' && (!e->d_name[1] || (e->d_name[1] == '.' && !e->d_name[2]))) continue;
        snprintf(full, sizeof full, "%s/%s", path, e->d_name);
        if (is_dir(full) != dirs || (!dirs && !strrchr(e->d_name, '.'))) continue;
        names = realloc(names, (*count + 1) * sizeof *names);
        names[(*count)++] = strdup(e->d_name);
    }
    closedir(dir);
    qsort(names, *count, sizeof *names, by_name);
    return names;
}

static void free_entries(char **names, size_t count)
{
    for (size_t i = 0; i < count; i++) free(names[i]);
    free(names);
}

/* A value file's name without its type suffix, and its type (0 when unknown). */
static uint32_t value_type(const char *file, char *name)
{
    const char *dot = strrchr(file, '.');
    memcpy(name, file, dot - file);
    name[dot - file] = 0;
    for (size_t i = 0; i < sizeof types / sizeof types[0]; i++)
        if (strcasecmp(dot + 1, types[i].name) == 0) return types[i].type;
    return 0;
}

/* Reads a value as the registry returns it; the caller frees *data. */
static int read_value(const char *path, uint32_t type, unsigned char **data, uint32_t *size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *raw = malloc(length + 1);
    length = (long)fread(raw, 1, length, f);
    raw[length] = 0;
    fclose(f);
    if (type == 4 || type == 11) {
        uint64_t number = strtoull(raw, NULL, 10);
        *size = type == 4 ? 4 : 8;
        *data = malloc(8);
        memcpy(*data, &number, *size);
    } else if (type == 1 || type == 2) {
        while (length > 0 && (raw[length - 1] == '\n' || raw[length - 1] == '\r')) length--;
        uint32_t units = to_utf16(raw, length, NULL);
        *data = calloc(units + 1, sizeof(WCHAR));
        to_utf16(raw, length, (WCHAR *)*data);
        *size = (units + 1) * sizeof(WCHAR);
    } else {
        *data = (unsigned char *)raw;
        *size = (uint32_t)length;
        return 1;
    }
    free(raw);
    return 1;
}

int RegOpenKeyExW(uintptr_t hKey, const WCHAR *subKey, uint32_t options, uint32_t sam, uintptr_t *result)
{
    char base[4096], sub[4096];
    const char *path = key_path(hKey, base);
    if (!path) return ERROR_INVALID_HANDLE;
    Key *key = malloc(sizeof *key);
    snprintf(key->path, sizeof key->path, "%s", path);
    to_utf8(subKey, sub, sizeof sub);
    for (char *part = strtok(sub, "\\/"); part; part = strtok(NULL, "\\/")) {
        size_t count, i;
        char **names = list_entries(key->path, 1, &count);
        for (i = 0; i < count && strcasecmp(names[i], part) != 0; i++) {}
        if (i == count) { free_entries(names, count); free(key); return ERROR_FILE_NOT_FOUND; }
        size_t used = strlen(key->path);
        snprintf(key->path + used, sizeof key->path - used, "/%s", names[i]);
        free_entries(names, count);
    }
    *result = (uintptr_t)key;
    return ERROR_SUCCESS;
}

int RegCloseKey(uintptr_t hKey)
{
    char base[4096];
    if (key_path(hKey, base) != base) free((Key *)hKey);
    return ERROR_SUCCESS;
}

int RegQueryInfoKeyW(uintptr_t hKey, WCHAR *cls, uint32_t *clsLength, uint32_t *reserved, uint32_t *subKeys,
                     uint32_t *maxSubKeyLength, uint32_t *maxClassLength, uint32_t *values, uint32_t *maxValueNameLength,
                     uint32_t *maxValueLength, uint32_t *securityDescriptor, void *lastWriteTime)
{
    char base[4096], full[8192], name[4096];
    const char *path = key_path(hKey, base);
    if (!path) return ERROR_INVALID_HANDLE;
    size_t keyCount, valueCount;
    uint32_t maxKey = 0, maxName = 0, maxData = 0;
    char **keys = list_entries(path, 1, &keyCount), **files = list_entries(path, 0, &valueCount);
    for (size_t i = 0; i < keyCount; i++) {
        uint32_t n = to_utf16(keys[i], strlen(keys[i]), NULL);
        if (n > maxKey) maxKey = n;
    }
    for (size_t i = 0; i < valueCount; i++) {
        uint32_t type = value_type(files[i], name), size = 0, n = to_utf16(name, strlen(name), NULL);
        unsigned char *data = NULL;
        snprintf(full, sizeof full, "%s/%s", path, files[i]);
        if (read_value(full, type, &data, &size)) free(data);
        if (n > maxName) maxName = n;
        if (size > maxData) maxData = size;
    }
    free_entries(keys, keyCount);
    free_entries(files, valueCount);
    if (clsLength) *clsLength = 0;
    if (subKeys) *subKeys = (uint32_t)keyCount;
    if (maxSubKeyLength) *maxSubKeyLength = maxKey;
    if (maxClassLength) *maxClassLength = 0;
    if (values) *values = (uint32_t)valueCount;
    if (maxValueNameLength) *maxValueNameLength = maxName;
    if (maxValueLength) *maxValueLength = maxData;
    if (securityDescriptor) *securityDescriptor = 0;
    if (lastWriteTime) memset(lastWriteTime, 0, 8);
    return ERROR_SUCCESS;
}

/* Copies a name into a caller's buffer of *length characters, as the enumeration functions do. */
static int copy_name(const char *name, WCHAR *buffer, uint32_t *length)
{
    uint32_t n = to_utf16(name, strlen(name), NULL);
    if (!buffer || n + 1 > *length) { *length = n + 1; return ERROR_MORE_DATA; }
    to_utf16(name, strlen(name), buffer);
    buffer[n] = 0;
    *length = n;
    return ERROR_SUCCESS;
}

int RegEnumKeyExW(uintptr_t hKey, uint32_t index, WCHAR *name, uint32_t *nameLength, uint32_t *reserved,
                  WCHAR *cls, uint32_t *clsLength, void *lastWriteTime)
{
    char base[4096];
    const char *path = key_path(hKey, base);
    if (!path) return ERROR_INVALID_HANDLE;
    size_t count;
    char **keys = list_entries(path, 1, &count);
    int result = index < count ? copy_name(keys[index], name, nameLength) : ERROR_NO_MORE_ITEMS;
    free_entries(keys, count);
    return result;
}

int RegEnumValueW(uintptr_t hKey, uint32_t index, WCHAR *valueName, uint32_t *valueNameLength, uint32_t *reserved,
                  uint32_t *type, unsigned char *data, uint32_t *dataLength)
{
    char base[4096], name[4096];
    const char *path = key_path(hKey, base);
    if (!path) return ERROR_INVALID_HANDLE;
    size_t count;
    char **files = list_entries(path, 0, &count);
    int result = ERROR_NO_MORE_ITEMS;
    if (index < count) {
        uint32_t kind = value_type(files[index], name);
        if (type) *type = kind;
        result = copy_name(name, valueName, valueNameLength);
    }
    free_entries(files, count);
    return result;
}

int RegQueryValueExW(uintptr_t hKey, const WCHAR *valueName, uint32_t *reserved, uint32_t *type,
                     unsigned char *data, uint32_t *dataLength)
{
    char base[4096], wanted[4096], name[4096], full[8192];
    const char *path = key_path(hKey, base);
    if (!path) return ERROR_INVALID_HANDLE;
    to_utf8(valueName, wanted, sizeof wanted);
    size_t count;
    char **files = list_entries(path, 0, &count);
    int result = ERROR_FILE_NOT_FOUND;
    for (size_t i = 0; i < count && result == ERROR_FILE_NOT_FOUND; i++) {
        uint32_t kind = value_type(files[i], name), size;
        unsigned char *value;
        if (strcasecmp(name, wanted) != 0) continue;
        snprintf(full, sizeof full, "%s/%s", path, files[i]);
        if (!read_value(full, kind, &value, &size)) break;
        if (type) *type = kind;
        result = ERROR_SUCCESS;
        if (data && dataLength && *dataLength < size) result = ERROR_MORE_DATA;
        else if (data) memcpy(data, value, size);
        if (dataLength) *dataLength = size;
        free(value);
    }
    free_entries(files, count);
    return result;
}
