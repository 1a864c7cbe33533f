/*
 * Stand-in for the Windows DLL advapi32, for running under Mono on Linux
 * (Mono maps DllImport("advapi32") to libadvapi32.so beside the exe).
 * It keeps its state in files under $DS_WINAPI_STATE (default ./winapi-state):
 *   lsa/<key>       LSA private data (LsaStorePrivateData/LsaRetrievePrivateData),
 *                   the secret as UTF-8 text; <key> is the key name with bytes
 *                   outside [A-Za-z0-9_.-] (and a leading '.') written as %XX.
 *   services/<Name> a file per known service (OpenService finds it);
 *                   ChangeServiceConfigW replaces its line "password=<UTF-8>".
 * Strings from the callers are UTF-16LE, except OpenService: Mono marshals
 * CharSet.Auto as UTF-8 on Linux and binds the plain name first.
 * Failures set errno to the Windows error code (Marshal.GetLastWin32Error).
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef struct { uint16_t Length, MaximumLength; wchar16 *Buffer; } LSA_UNICODE_STRING;

#define STATUS_SUCCESS                0x00000000u
#define STATUS_UNSUCCESSFUL           0xC0000001u
#define STATUS_INVALID_HANDLE         0xC0000008u
#define STATUS_INVALID_PARAMETER      0xC000000Du
#define STATUS_NO_MEMORY              0xC0000017u
#define STATUS_OBJECT_NAME_NOT_FOUND  0xC0000034u
#define ERROR_INVALID_HANDLE          6
#define ERROR_NOT_ENOUGH_MEMORY       8
#define ERROR_INVALID_PARAMETER       87
#define ERROR_INVALID_NAME            123
#define ERROR_SERVICE_DOES_NOT_EXIST  1060

static int policy_token, scm_token;   /* their addresses serve as handles */

/* <state>/<sub>, creating both folders; caller frees. */
static char *state_path(const char *sub)
{
    const char *base = getenv("DS_WINAPI_STATE");
    if (!base || !*base) base = "winapi-state";
    char *p = malloc(strlen(base) + strlen(sub) + 2);
    if (!p) return NULL;
    mkdir(base, 0700);
    sprintf(p, "%s/%s", base, sub);
    mkdir(p, 0700);
    return p;
}

/* UTF-16LE (n units, or up to a NUL when n < 0) to a new UTF-8 string. */
static char *utf16_to_utf8(const wchar16 *s, long n)
{
    if (n < 0) for (n = 0; s[n]; n++) ;
    char *out = malloc(4 * n + 1), *o = out;
    if (!out) return NULL;
    for (long i = 0; i < n && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* UTF-8 (len bytes) into UTF-16LE at out (room for len units); returns units. */
static size_t utf8_to_utf16(const unsigned char *s, size_t len, wchar16 *out)
{
    size_t n = 0;
    for (size_t i = 0; i < len; ) {
        uint32_t c = s[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && i < len) c = c << 6 | (s[i++] & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
        else out[n++] = c;
    }
    return n;
}

static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 256, n = 0, r;
    char *buf = malloc(cap + 1);
    while (buf && (r = fread(buf + n, 1, cap - n, f)) > 0)
        if ((n += r) == cap) { char *b = realloc(buf, (cap *= 2) + 1); if (!b) free(buf); buf = b; }
    fclose(f);
    if (buf) { buf[n] = 0; *len = n; }
    return buf;
}

/* Writes through a temporary file and rename, so readers never see half a file. */
static int write_file(const char *path, const char *data, size_t len)
{
    char *tmp = malloc(strlen(path) + 5);
    if (!tmp) return -1;
    sprintf(tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "wb");
    int ok = f && fwrite(data, 1, len, f) == len;
    if (f && fclose(f)) ok = 0;
    ok = ok && rename(tmp, path) == 0;
    if (!ok) unlink(tmp);
    free(tmp);
    return ok ? 0 : -1;
}

/* Path of the file holding the secret named by key. */
static char *secret_path(const LSA_UNICODE_STRING *key)
{
    if (!key || !key->Buffer || !key->Length) return NULL;
    char *name = utf16_to_utf8(key->Buffer, key->Length / 2), *dir = state_path("lsa");
    char *p = name && dir ? malloc(strlen(dir) + 3 * strlen(name) + 2) : NULL;
    if (p && *name) {
        char *o = p + sprintf(p, "%s/", dir);
        for (unsigned char *s = (unsigned char *)name; *s; s++)
            if (*s >= 'A' && *s <= 'Z')
                *o++ = *s - 'A' + 'a'; /* secret names ignore case, as on Windows */
            else if ((*s >= 'a' && *s <= 'z') || (*s >= '0' && *s <= '9')
                || *s == '_' || *s == '-' || (*s == '.' && s != (unsigned char *)name))
                *o++ = *s;
            else o += sprintf(o, "%%%02X", *s);
        *o = 0;
    } else { free(p); p = NULL; }
    free(name); free(dir);
    return p;
}

uint32_t LsaOpenPolicy(LSA_UNICODE_STRING *system, void *attrs, int32_t access, void **handle)
{
    (void)system; (void)attrs; (void)access;
    if (!handle) return STATUS_INVALID_PARAMETER;
    *handle = &policy_token;
    return STATUS_SUCCESS;
}

uint32_t LsaClose(void *handle)
{
    return handle == &policy_token ? STATUS_SUCCESS : STATUS_INVALID_HANDLE;
}

uint32_t LsaFreeMemory(void *buffer)
{
    free(buffer);
    return STATUS_SUCCESS;
}

uint32_t LsaRetrievePrivateData(void *handle, LSA_UNICODE_STRING *key, LSA_UNICODE_STRING **data)
{
    if (!data) return STATUS_INVALID_PARAMETER;
    *data = NULL;
    if (handle != &policy_token) return STATUS_INVALID_HANDLE;
    char *path = secret_path(key);
    if (!path) return STATUS_INVALID_PARAMETER;
    size_t len;
    char *text = read_file(path, &len);
    int err = errno;
    free(path);
    if (!text) return err == ENOENT ? STATUS_OBJECT_NAME_NOT_FOUND : STATUS_UNSUCCESSFUL;
    /* One block: the header, then the UTF-16 characters and a terminating NUL. */
    LSA_UNICODE_STRING *u = malloc(sizeof *u + 2 * (len + 1));
    if (!u) { free(text); return STATUS_NO_MEMORY; }
    u->Buffer = (wchar16 *)(u + 1);
    size_t n = utf8_to_utf16((unsigned char *)text, len, u->Buffer);
    free(text);
    if (n > 32766) { free(u); return STATUS_INVALID_PARAMETER; }  /* Length is 16 bits */
    u->Buffer[n] = 0;
    u->Length = 2 * n;
    u->MaximumLength = 2 * n + 2;
    *data = u;
    return STATUS_SUCCESS;
}

/* A NULL or empty value deletes the secret (deleting a missing one succeeds). */
uint32_t LsaStorePrivateData(void *handle, LSA_UNICODE_STRING *key, LSA_UNICODE_STRING *data)
{
    if (handle != &policy_token) return STATUS_INVALID_HANDLE;
    char *path = secret_path(key);
    if (!path) return STATUS_INVALID_PARAMETER;
    uint32_t st = STATUS_SUCCESS;
    if (!data || !data->Length || !data->Buffer) {
        if (unlink(path) && errno != ENOENT) st = STATUS_UNSUCCESSFUL;
    } else {
        char *text = utf16_to_utf8(data->Buffer, data->Length / 2);
        if (!text || write_file(path, text, strlen(text))) st = STATUS_UNSUCCESSFUL;
        free(text);
    }
    free(path);
    return st;
}

void *OpenSCManagerW(const wchar16 *machine, const wchar16 *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return &scm_token;
}

/* The handle is the path of the service's file; CloseServiceHandle frees it. */
void *OpenService(void *scm, const char *name, uint32_t access)
{
    (void)access;
    if (scm != &scm_token) { errno = ERROR_INVALID_HANDLE; return NULL; }
    if (!name || !*name || strchr(name, '/') || !strcmp(name, ".") || !strcmp(name, "..")) {
        errno = ERROR_INVALID_NAME; return NULL;
    }
    char *dir = state_path("services"), *p = dir ? malloc(strlen(dir) + strlen(name) + 2) : NULL;
    struct stat st;
    if (p) sprintf(p, "%s/%s", dir, name);
    free(dir);
    if (!p) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    if (stat(p, &st) || !S_ISREG(st.st_mode)) { free(p); errno = ERROR_SERVICE_DOES_NOT_EXIST; return NULL; }
    return p;
}

/* Frees a service handle; the manager's handle needs nothing. Returns nonzero on success. */
int32_t CloseServiceHandle(void *handle)
{
    if (handle != &scm_token) free(handle);
    return 1;
}

/* Only the password is kept; NULL leaves it as it is. Returns nonzero on success. */
int32_t ChangeServiceConfigW(void *service, uint32_t type, uint32_t start, uint32_t error_control,
                             const wchar16 *binary, const wchar16 *group, uint32_t *tag,
                             const wchar16 *deps, const wchar16 *account, const wchar16 *password,
                             const wchar16 *display)
{
    (void)type; (void)start; (void)error_control; (void)binary; (void)group; (void)tag;
    (void)deps; (void)account; (void)display;
    const char *path = service;
    struct stat st;
    if (!path) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (stat(path, &st)) { errno = ERROR_SERVICE_DOES_NOT_EXIST; return 0; }
    if (!password) return 1;
    char *pw = utf16_to_utf8(password, -1);
    if (!pw) { errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
    if (strpbrk(pw, "\r\n")) { free(pw); errno = ERROR_INVALID_PARAMETER; return 0; }
    /* Keep every other line of the file, drop the old password line, append the new one. */
    size_t len;
    char *old = read_file(path, &len), *body = malloc((old ? len : 0) + strlen(pw) + 12), *o = body;
    int ok = old && body;
    for (char *line = old; ok && line && *line; ) {
        char *nl = strchr(line, '\n'), *next = nl ? nl + 1 : line + strlen(line);
        if (strncmp(line, "password=", 9)) {
            memcpy(o, line, next - line); o += next - line;
            if (!nl) *o++ = '\n';
        }
        line = next;
    }
    if (ok) {
        o += sprintf(o, "password=%s\n", pw);
        ok = write_file(path, body, o - body) == 0;
    }
    free(old); free(body); free(pw);
    return ok;
}
