/*
 * Stand-in for the Windows API functions that the installer imports from
 * advapi32.dll, kernel32.dll and user32.dll (mapped here by a Mono dllmap).
 *
 * The registry is kept in the folder named by WIN32STUB_REGISTRY: one
 * subfolder a view ("32" and "64", apart as Windows keeps them), one a hive,
 * then one a key; each value is a file "=<name>" holding its type (4 bytes)
 * and its data. SendMessageTimeout has no windows to tell and only succeeds.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS        0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED  5
#define ERROR_MORE_DATA      234
#define ERROR_NO_MORE_ITEMS  259
#define KEY_WOW64_32KEY      0x0200
#define REG_SZ               1
#define REG_EXPAND_SZ        2
#define MAX_HANDLES          256

static char *handles[MAX_HANDLES];

/* The folder of a predefined hive or of an open key, NULL if unknown. */
static const char *key_path(uintptr_t hkey, int sam, char *buf, size_t size)
{
    const char *root = getenv("WIN32STUB_REGISTRY");
    const char *hive;
    if (hkey > 0 && hkey <= MAX_HANDLES)
        return handles[hkey - 1];
    switch (hkey)
    {
        case 0x80000000: hive = "HKEY_CLASSES_ROOT"; break;
        case 0x80000001: hive = "HKEY_CURRENT_USER"; break;
        case 0x80000002: hive = "HKEY_LOCAL_MACHINE"; break;
        case 0x80000003: hive = "HKEY_USERS"; break;
        default: return NULL;
    }
    if (root == NULL || *root == 0)
        return NULL;
    snprintf(buf, size, "%s/%s/%s", root, (sam & KEY_WOW64_32KEY) ? "32" : "64", hive);
    return buf;
}

/* The folder of a subkey, its backslashes made slashes. */
static int sub_path(uintptr_t hkey, const char *sub, int sam, char *buf, size_t size)
{
    char base[4096];
    const char *p = key_path(hkey, sam, base, sizeof base);
    char *s;
    if (p == NULL)
        return 0;
    snprintf(buf, size, "%s/%s", p, sub ? sub : "");
    for (s = buf; *s; s++)
        if (*s == '\\')
            *s = '/';
    return 1;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static uint32_t new_handle(const char *path, uint32_t *phk)
{
    int i;
    for (i = 0; i < MAX_HANDLES; i++)
        if (handles[i] == NULL)
        {
            handles[i] = strdup(path);
            *phk = i + 1;
            return ERROR_SUCCESS;
        }
    return ERROR_ACCESS_DENIED;
}

static void value_path(uint32_t hkey, const char *name, char *buf, size_t size)
{
    snprintf(buf, size, "%s/=%s", handles[hkey - 1], name ? name : "");
}

int RegOpenKeyEx(uintptr_t hkey, const char *sub, uint32_t options, int sam, uint32_t *phk)
{
    char path[4096];
    if (!sub_path(hkey, sub, sam, path, sizeof path) || !is_dir(path))
        return ERROR_FILE_NOT_FOUND;
    return new_handle(path, phk);
}

int RegCreateKeyEx(uintptr_t hkey, const char *sub, int reserved, const char *cls, uint32_t options,
                   int sam, uintptr_t security, uint32_t *phk, uint32_t *disposition)
{
    char path[4096];
    char *s;
    if (!sub_path(hkey, sub, sam, path, sizeof path))
        return ERROR_ACCESS_DENIED;
    *disposition = is_dir(path) ? 2 : 1;
    for (s = strchr(path + 1, '/'); ; s = strchr(s + 1, '/'))
    {
        if (s != NULL)
            *s = 0;
        if (mkdir(path, 0755) != 0 && errno != EEXIST)
            return ERROR_ACCESS_DENIED;
        if (s == NULL)
            break;
        *s = '/';
    }
    return new_handle(path, phk);
}

uint32_t RegCloseKey(uint32_t hkey)
{
    if (hkey < 1 || hkey > MAX_HANDLES || handles[hkey - 1] == NULL)
        return 6; /* ERROR_INVALID_HANDLE */
    free(handles[hkey - 1]);
    handles[hkey - 1] = NULL;
    return ERROR_SUCCESS;
}

int RegQueryValueEx(uint32_t hkey, const char *name, int reserved, uint32_t *type, uint8_t *data, uint32_t *cb)
{
    char path[4096];
    uint32_t t, size, need;
    uint8_t content[65536];
    FILE *f;
    if (hkey < 1 || hkey > MAX_HANDLES || handles[hkey - 1] == NULL)
        return 6;
    value_path(hkey, name, path, sizeof path);
    if ((f = fopen(path, "rb")) == NULL)
        return ERROR_FILE_NOT_FOUND;
    if (fread(&t, 4, 1, f) != 1)
        t = 0;
    size = (uint32_t)fread(content, 1, sizeof content, f);
    fclose(f);
    if (type != NULL)
        *type = t;
    need = (t == REG_SZ || t == REG_EXPAND_SZ) ? size + 1 : size;
    if (cb == NULL)
        return ERROR_SUCCESS;
    if (data != NULL && *cb < need)
    {
        *cb = need;
        return ERROR_MORE_DATA;
    }
    if (data != NULL)
    {
        memcpy(data, content, size);
        if (need > size)
            data[size] = 0;
    }
    *cb = need;
    return ERROR_SUCCESS;
}

int RegSetValueEx(uint32_t hkey, const char *name, uint32_t reserved, uint32_t type, const uint8_t *data, uint32_t cb)
{
    char path[4096];
    FILE *f;
    if (hkey < 1 || hkey > MAX_HANDLES || handles[hkey - 1] == NULL)
        return 6;
    value_path(hkey, name, path, sizeof path);
    if ((f = fopen(path, "wb")) == NULL)
        return ERROR_ACCESS_DENIED;
    fwrite(&type, 4, 1, f);
    fwrite(data, 1, cb, f);
    fclose(f);
    return ERROR_SUCCESS;
}

int RegDeleteValue(uint32_t hkey, const char *name)
{
    char path[4096];
    if (hkey < 1 || hkey > MAX_HANDLES || handles[hkey - 1] == NULL)
        return 6;
    value_path(hkey, name, path, sizeof path);
    return unlink(path) == 0 ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
}

static int only_dirs(const struct dirent *e)
{
    return e->d_type == DT_DIR && strcmp(e->d_name, ".") != 0 && strcmp(e->d_name, "..") != 0;
}

static int only_values(const struct dirent *e)
{
    return e->d_name[0] == '=';
}

int RegDeleteKeyEx(uint32_t hkey, const char *sub, int sam, uint32_t reserved)
{
    char path[4096], value[8192];
    struct dirent **list;
    int n, i;
    if (!sub_path(hkey, sub, sam, path, sizeof path) || !is_dir(path))
        return ERROR_FILE_NOT_FOUND;
    n = scandir(path, &list, only_dirs, alphasort);
    for (i = 0; i < n; i++)
        free(list[i]);
    free(list);
    if (n != 0)
        return ERROR_ACCESS_DENIED; /* a key with subkeys is not deleted */
    n = scandir(path, &list, only_values, alphasort);
    for (i = 0; i < n; i++)
    {
        snprintf(value, sizeof value, "%s/%s", path, list[i]->d_name);
        unlink(value);
        free(list[i]);
    }
    free(list);
    return rmdir(path) == 0 ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

int RegEnumKeyEx(uint32_t hkey, uint32_t index, char *name, uint32_t *cbname, void *reserved,
                 void *cls, void *cbcls, int64_t *lastwrite)
{
    struct dirent **list;
    int n, i, rc = ERROR_NO_MORE_ITEMS;
    if (hkey < 1 || hkey > MAX_HANDLES || handles[hkey - 1] == NULL)
        return 6;
    n = scandir(handles[hkey - 1], &list, only_dirs, alphasort);
    if (n > 0 && index < (uint32_t)n)
    {
        if (strlen(list[index]->d_name) >= *cbname)
            rc = ERROR_MORE_DATA;
        else
        {
            strcpy(name, list[index]->d_name);
            rc = ERROR_SUCCESS;
        }
        *cbname = (uint32_t)strlen(list[index]->d_name);
    }
    for (i = 0; i < n; i++)
        free(list[i]);
    if (n >= 0)
        free(list);
    if (lastwrite != NULL)
        *lastwrite = 0;
    return rc;
}

uint32_t FormatMessage(uint32_t flags, void *source, uint32_t id, uint32_t language, char **buffer,
                       uint32_t size, void *arguments)
{
    const char *msg;
    switch (id)
    {
        case 0: msg = "The operation completed successfully."; break;
        case 2: msg = "The system cannot find the file specified."; break;
        case 3: msg = "The system cannot find the path specified."; break;
        case 5: msg = "Access is denied."; break;
        case 6: msg = "The handle is invalid."; break;
        case 234: msg = "More data is available."; break;
        case 259: msg = "No more data is available."; break;
        default: return 0;
    }
    *buffer = strdup(msg);
    return (uint32_t)strlen(msg);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

uint32_t SendMessageTimeout(uint32_t hwnd, int32_t msg, int32_t wparam, const char *text, uint32_t flags,
                            uint32_t timeout, intptr_t *result)
{
    *result = 0;
    return 1;
}
