/*
 * Stand-in for the Windows DLL netapi32, for running under Mono on Linux
 * (Mono maps DllImport("netapi32") to libnetapi32.so beside the exe).
 * NetServerGetInfo answers level 101 for the local machine: platform 500 (NT),
 * version 10.0, the name from gethostname, type SV_TYPE_WORKSTATION|SV_TYPE_SERVER,
 * plus SV_TYPE_DOMAIN_CTRL when the environment variable DS_NETAPI_DC is "1".
 * The answer is one malloc'd block that NetApiBufferFree releases.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef struct {               /* natural C alignment matches the Windows x64 layout */
    uint32_t sv101_platform_id;
    wchar16 *sv101_name;
    uint32_t sv101_version_major, sv101_version_minor, sv101_type;
    wchar16 *sv101_comment;
} SERVER_INFO_101;

#define NERR_Success            0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_NETPATH       53
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_LEVEL     124
#define SV_TYPE_WORKSTATION   0x1
#define SV_TYPE_SERVER        0x2
#define SV_TYPE_DOMAIN_CTRL   0x8

/* serverName: NULL or empty means this machine; "\\name" or "name" must be this host. */
uint32_t NetServerGetInfo(const wchar16 *server, uint32_t level, SERVER_INFO_101 **buf)
{
    char host[256] = "";
    size_t n, i;
    if (!buf) { errno = ERROR_INVALID_PARAMETER; return ERROR_INVALID_PARAMETER; }
    *buf = NULL;
    if (level != 101) { errno = ERROR_INVALID_LEVEL; return ERROR_INVALID_LEVEL; }
    gethostname(host, sizeof host - 1);
    n = strlen(host);
    if (server && *server) {
        while (*server == '\\') server++;
        for (i = 0; i < n && server[i] && (server[i] | 0x20) == (unsigned char)(host[i] | 0x20); i++) ;
        if (i != n || server[i]) { errno = ERROR_BAD_NETPATH; return ERROR_BAD_NETPATH; }
    }
    /* One block: the struct, then the name and an empty comment as UTF-16. */
    SERVER_INFO_101 *si = malloc(sizeof *si + 2 * (n + 2));
    if (!si) { errno = ERROR_NOT_ENOUGH_MEMORY; return ERROR_NOT_ENOUGH_MEMORY; }
    si->sv101_name = (wchar16 *)(si + 1);
    for (i = 0; i < n; i++) si->sv101_name[i] = (unsigned char)host[i];  /* host names are ASCII */
    si->sv101_name[n] = 0;
    si->sv101_comment = si->sv101_name + n + 1;
    si->sv101_comment[0] = 0;
    si->sv101_platform_id = 500;
    si->sv101_version_major = 10;
    si->sv101_version_minor = 0;
    const char *dc = getenv("DS_NETAPI_DC");
    si->sv101_type = SV_TYPE_WORKSTATION | SV_TYPE_SERVER
                   | (dc && !strcmp(dc, "1") ? SV_TYPE_DOMAIN_CTRL : 0);
    *buf = si;
    return NERR_Success;
}

uint32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
