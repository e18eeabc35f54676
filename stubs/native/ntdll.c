/* Stands in for ntdll.dll's RtlGetVersion (the Windows version check of CPPSCardCryptoAPIContract): reports
 * Windows 10 22H2 (10.0.19045), the platform the signing extension supports. Built as ntdll.dll.so. */
#include <string.h>

typedef struct {
    unsigned int size, major, minor, build, platformId;
    unsigned short csdVersion[128]; /* WCHAR */
    unsigned short servicePackMajor, servicePackMinor, suiteMask;
    unsigned char productType, reserved;
} os_version_info_ex;

int RtlGetVersion(os_version_info_ex *info)
{
    if (!info) return (int)0xC000000Du; /* STATUS_INVALID_PARAMETER */
    unsigned int size = info->size;
    memset(info, 0, sizeof *info);
    info->size = size;
    info->major = 10;
    info->minor = 0;
    info->build = 19045;
    info->platformId = 2;
    info->productType = 1;
    return 0;
}
