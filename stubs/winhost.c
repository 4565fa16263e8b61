/*
 * Stand-in for the advapi32.dll and kernel32.dll calls the agent makes, used off Windows only: each assembly's
 * <assembly>.dll.config maps those DLLs here (see README).
 *
 * Registry: the calls read Mono's own registry store, where Microsoft.Win32.Registry writes, so what Mono writes
 * is what these read: HKLM is $MONO_REGISTRY_PATH/LocalMachine (default /etc/mono/registry/LocalMachine), HKCU is
 * ~/.mono/registry/CurrentUser; a key is a folder (lower-case name) and its values are in its values.xml.
 * The 32/64-bit view flags are ignored. Strings are UTF-16, as the callers pass them (CharSet.Unicode).
 *
 * Processes: a process handle is the process id, and its token is the uid of the process owner.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define HKEY_CURRENT_USER 0x80000001u
#define HKEY_LOCAL_MACHINE 0x80000002u

enum { REG_NONE = 0, REG_SZ = 1, REG_EXPAND_SZ = 2, REG_BINARY = 3, REG_DWORD = 4, REG_QWORD = 11 };

typedef uint16_t wchar16;

typedef struct {
    char *name;
    char *type;
    char *text;
} reg_value;

/* ---- text helpers ---- */

static char *utf16_to_utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* Writes s as UTF-16 to out (when not NULL) and returns its length in UTF-16 units, without a terminator. */
static size_t utf8_to_utf16(const char *s, wchar16 *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) {
                out[n] = (wchar16)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (wchar16)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            n += 2;
        } else {
            if (out)
                out[n] = (wchar16)c;
            n++;
        }
    }
    return n;
}

/* Copies name to a caller's buffer of *size UTF-16 units, as RegEnumKeyEx and RegEnumValue do. */
static int32_t copy_name(const char *name, wchar16 *buffer, int32_t *size)
{
    size_t n = utf8_to_utf16(name, NULL);
    if (buffer == NULL || size == NULL || (size_t)*size < n + 1)
        return ERROR_MORE_DATA;
    utf8_to_utf16(name, buffer);
    buffer[n] = 0;
    *size = (int32_t)n;
    return ERROR_SUCCESS;
}

/* XML text as Mono writes it (SecurityElement.Escape): &lt; &gt; &amp; &quot; &apos;. */
static char *xml_unescape(const char *s, size_t len)
{
    static const char *entities[][2] = { { "&lt;", "<" }, { "&gt;", ">" }, { "&amp;", "&" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    char *out = malloc(len + 1), *p = out;
    for (size_t i = 0; i < len;) {
        size_t e = 0;
        while (e < 5 && strncmp(s + i, entities[e][0], strlen(entities[e][0])) != 0)
            e++;
        if (e < 5) {
            *p++ = entities[e][1][0];
            i += strlen(entities[e][0]);
        } else {
            *p++ = s[i++];
        }
    }
    *p = 0;
    return out;
}

static char *attribute(const char *tag, const char *end, const char *name)
{
    char pattern[16];
    snprintf(pattern, sizeof pattern, "%s=\"", name);
    const char *start = strstr(tag, pattern);
    if (start == NULL || start > end)
        return NULL;
    start += strlen(pattern);
    return xml_unescape(start, strcspn(start, "\""));
}

/* ---- keys and values ---- */

static int is_hive(uintptr_t key)
{
    return key == HKEY_LOCAL_MACHINE || key == HKEY_CURRENT_USER;
}

static char *key_folder(uintptr_t key)
{
    char path[4096];
    if (key == HKEY_LOCAL_MACHINE) {
        const char *store = getenv("MONO_REGISTRY_PATH");
        snprintf(path, sizeof path, "%s/LocalMachine", store ? store : "/etc/mono/registry");
    } else if (key == HKEY_CURRENT_USER) {
        const char *home = getenv("HOME");
        snprintf(path, sizeof path, "%s/.mono/registry/CurrentUser", home ? home : "");
    } else {
        return strdup((const char *)key);
    }
    return strdup(path);
}

static int count_subkeys(const char *folder, char ***names)
{
    int n = 0;
    struct dirent **entries;
    int total = scandir(folder, &entries, NULL, alphasort);
    if (total < 0)
        return 0;
    *names = calloc(total + 1, sizeof(char *));
    for (int i = 0; i < total; i++) {
        char path[4096];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", folder, entries[i]->d_name);
        if (entries[i]->d_name[0] != '.' && stat(path, &st) == 0 && S_ISDIR(st.st_mode))
            (*names)[n++] = strdup(entries[i]->d_name);
        free(entries[i]);
    }
    free(entries);
    return n;
}

static void free_names(char **names, int n)
{
    for (int i = 0; i < n; i++)
        free(names[i]);
    free(names);
}

/* Reads the values.xml of a key folder; returns how many values it holds. */
static int read_values(const char *folder, reg_value **values)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/values.xml", folder);
    *values = NULL;
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *xml = calloc(size + 1, 1);
    size_t got = fread(xml, 1, size, f);
    fclose(f);
    xml[got] = 0;

    int n = 0;
    for (char *tag = strstr(xml, "<value"); tag; tag = strstr(tag + 1, "<value")) {
        if (isalpha((unsigned char)tag[6]))
            continue;
        char *tag_end = strchr(tag, '>');
        char *close = tag_end ? strstr(tag_end, "</value>") : NULL;
        if (close == NULL)
            break;
        *values = realloc(*values, (n + 1) * sizeof(reg_value));
        (*values)[n].name = attribute(tag, tag_end, "name");
        (*values)[n].type = attribute(tag, tag_end, "type");
        (*values)[n].text = xml_unescape(tag_end + 1, close - tag_end - 1);
        if ((*values)[n].name == NULL)
            (*values)[n].name = strdup("");
        n++;
    }
    free(xml);
    return n;
}

static void free_values(reg_value *values, int n)
{
    for (int i = 0; i < n; i++) {
        free(values[i].name);
        free(values[i].type);
        free(values[i].text);
    }
    free(values);
}

static uint32_t value_kind(const reg_value *value)
{
    const char *type = value->type ? value->type : "";
    return strcmp(type, "string") == 0 ? REG_SZ
         : strcmp(type, "expand") == 0 ? REG_EXPAND_SZ
         : strcmp(type, "bytearray") == 0 ? REG_BINARY
         : strcmp(type, "int") == 0 ? REG_DWORD
         : strcmp(type, "qword") == 0 ? REG_QWORD
         : REG_NONE;
}

static size_t base64_decode(const char *text, uint8_t *out)
{
    static const char alphabet[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    uint32_t bits = 0;
    int count = 0;
    size_t n = 0;
    for (const char *p = text; *p && *p != '='; p++) {
        const char *digit = strchr(alphabet, *p);
        if (digit == NULL)
            continue;
        bits = bits << 6 | (uint32_t)(digit - alphabet);
        if ((count += 6) >= 8) {
            count -= 8;
            out[n++] = (uint8_t)(bits >> count);
        }
    }
    return n;
}

/* The value's data as the Windows registry holds it; *size receives its length in bytes. */
static uint8_t *value_data(const reg_value *value, uint32_t *size)
{
    uint32_t kind = value_kind(value);
    uint8_t *data = calloc(strlen(value->text) * 4 + 16, 1);
    if (kind == REG_SZ || kind == REG_EXPAND_SZ) {
        *size = (uint32_t)(utf8_to_utf16(value->text, (wchar16 *)data) + 1) * sizeof(wchar16);
    } else if (kind == REG_BINARY) {
        *size = (uint32_t)base64_decode(value->text, data);
    } else if (kind == REG_DWORD || kind == REG_QWORD) {
        int64_t number = strtoll(value->text, NULL, 10);
        *size = kind == REG_DWORD ? 4 : 8;
        for (uint32_t i = 0; i < *size; i++)
            data[i] = (uint8_t)(number >> (8 * i));
    } else {
        *size = 0;
    }
    return data;
}

/* ---- advapi32 ---- */

uint32_t RegOpenKeyEx(uintptr_t key, const wchar16 *sub_key, uint32_t options, int32_t desired, uintptr_t *result)
{
    char *base = key_folder(key);
    char *sub = utf16_to_utf8(sub_key);
    for (char *p = sub; *p; p++)
        *p = *p == '\\' ? '/' : (char)tolower((unsigned char)*p);
    char *path = malloc(strlen(base) + strlen(sub) + 2);
    sprintf(path, "%s/%s", base, sub);
    free(base);
    free(sub);
    for (size_t n = strlen(path); n > 1 && path[n - 1] == '/'; n--)
        path[n - 1] = 0;

    struct stat st;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(path);
        *result = 0;
        return ERROR_FILE_NOT_FOUND;
    }
    *result = (uintptr_t)path;
    return ERROR_SUCCESS;
}

uint32_t RegCloseKey(uintptr_t key)
{
    if (!is_hive(key))
        free((void *)key);
    return ERROR_SUCCESS;
}

int32_t RegQueryValueEx(uintptr_t key, const wchar16 *value_name, int32_t reserved, uint32_t *type, uint8_t *data, uint32_t *size)
{
    char *folder = key_folder(key);
    char *name = utf16_to_utf8(value_name);
    reg_value *values;
    int n = read_values(folder, &values), i = 0;
    while (i < n && strcasecmp(values[i].name, name) != 0)
        i++;

    int32_t status = ERROR_FILE_NOT_FOUND;
    if (i == n) {
        if (size)
            *size = 0;
    } else {
        uint32_t length;
        uint8_t *bytes = value_data(&values[i], &length);
        if (type)
            *type = value_kind(&values[i]);
        status = ERROR_SUCCESS;
        if (data != NULL && size != NULL && *size < length)
            status = ERROR_MORE_DATA;
        else if (data != NULL)
            memcpy(data, bytes, length);
        if (size)
            *size = length;
        free(bytes);
    }
    free_values(values, n);
    free(name);
    free(folder);
    return status;
}

int32_t RegEnumKeyEx(uintptr_t key, uint32_t index, wchar16 *name, int32_t *name_size, int32_t *reserved,
                     wchar16 *class_name, int32_t *class_size, int64_t *last_write_time)
{
    char *folder = key_folder(key);
    char **names = NULL;
    int n = count_subkeys(folder, &names);
    int32_t status = index < (uint32_t)n ? copy_name(names[index], name, name_size) : ERROR_NO_MORE_ITEMS;
    free_names(names, n);
    free(folder);
    return status;
}

int32_t RegQueryInfoKey(uintptr_t key, const wchar16 *class_name, int32_t *class_size, uintptr_t reserved,
                        int32_t *sub_keys, int32_t *max_sub_key_size, int32_t *max_class_size, int32_t *value_count,
                        int32_t *max_value_name_size, int32_t *max_value_size, int32_t *security_descriptor_size,
                        int32_t *last_write_time)
{
    char *folder = key_folder(key);
    char **names = NULL;
    reg_value *values;
    int n = count_subkeys(folder, &names);
    int v = read_values(folder, &values);
    if (sub_keys)
        *sub_keys = n;
    if (value_count)
        *value_count = v;
    free_names(names, n);
    free_values(values, v);
    free(folder);
    return ERROR_SUCCESS;
}

int32_t RegEnumValue(uintptr_t key, int32_t index, wchar16 *name, int32_t *name_size, intptr_t reserved,
                     int32_t *type, uint8_t *data, uint32_t *data_size)
{
    char *folder = key_folder(key);
    reg_value *values;
    int n = read_values(folder, &values);
    int32_t status = ERROR_NO_MORE_ITEMS;
    if (index >= 0 && index < n) {
        status = copy_name(values[index].name, name, name_size);
        if (type)
            *type = (int32_t)value_kind(&values[index]);
    }
    free_values(values, n);
    free(folder);
    return status;
}

int32_t OpenProcessToken(uintptr_t process, uint32_t desired, uintptr_t *token)
{
    char path[32];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%lu", (unsigned long)process);
    if (stat(path, &st) != 0)
        return 0;
    *token = st.st_uid;
    return 1;
}

/* ---- kernel32 ---- */

uintptr_t OpenProcess(uint32_t desired, int32_t inherit, uint32_t process_id)
{
    char path[32];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%u", process_id);
    return stat(path, &st) == 0 ? process_id : 0;
}

int32_t CloseHandle(uintptr_t handle)
{
    return 1;
}
