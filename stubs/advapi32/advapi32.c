/* Stand-in for Windows' advapi32.dll: LookupAccountName for this machine. Built into
 * libadvapi32.so beside MiteTo.exe, which Mono loads for "advapi32.dll". The machine's name
 * maps to the machine's domain SID, S-1-5-21-a-b-c, whose three numbers come from the first
 * 24 hex digits of /etc/machine-id (of the host name where there is none); any other account
 * is not mapped. Strings are UTF-16, as
 * Mono marshals CharSet.Unicode. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332
#define SID_TYPE_DOMAIN 3

static int equals_ignore_case(const uint16_t *wide, const char *narrow)
{
    for (; *wide && *narrow; wide++, narrow++) {
        int a = *wide < 128 ? *wide : -1, b = (unsigned char)*narrow;
        if (a >= 'a' && a <= 'z') a -= 32;
        if (b >= 'a' && b <= 'z') b -= 32;
        if (a != b) return 0;
    }
    return *wide == 0 && *narrow == 0;
}

int LookupAccountNameW(const uint16_t *system, const uint16_t *account, uint8_t *sid, uint32_t *sid_size,
                       uint16_t *domain, uint32_t *domain_size, int *use)
{
    char host[256] = { 0 };
    unsigned int parts[3];
    FILE *file;
    size_t i, host_length;
    (void)system;

    gethostname(host, sizeof host - 1);
    host_length = strlen(host);
    if (!account || !equals_ignore_case(account, host)) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (*sid_size < 24 || *domain_size <= host_length) {
        *sid_size = 24;
        *domain_size = (uint32_t)host_length + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    file = fopen("/etc/machine-id", "r");
    if (!file || fscanf(file, "%8x%8x%8x", &parts[0], &parts[1], &parts[2]) != 3) {
        for (i = 0; i < 3; i++) {
            parts[i] = 2166136261u + (unsigned int)i;
            for (const char *c = host; *c; c++) parts[i] = (parts[i] ^ (unsigned char)*c) * 16777619u;
        }
    }
    if (file) fclose(file);

    memset(sid, 0, 24);
    sid[0] = 1;          /* revision */
    sid[1] = 4;          /* sub-authorities */
    sid[7] = 5;          /* NT authority */
    sid[8] = 21;         /* S-1-5-21 */
    for (i = 0; i < 3; i++) memcpy(sid + 12 + 4 * i, &parts[i], 4);
    *sid_size = 24;
    for (i = 0; i <= host_length; i++) domain[i] = (uint16_t)(unsigned char)host[i];
    *domain_size = (uint32_t)host_length;
    *use = SID_TYPE_DOMAIN;
    return 1;
}
