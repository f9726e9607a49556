/*
 * Stand-in for the maker's HECI wrapper (HeciWrapper64.dll / HeciWrapper32.dll) and the engine
 * device behind it, neither of which can be had here. It answers from environment variables in
 * place of the device:
 *   ME_FW_PLATFORM          1 ME, 2 TXE, 3 SPS
 *   ME_FW_VERSION           operational version "a.b.c.d"; unset means no device
 *   ME_FW_RECOVERY_VERSION  recovery version "a.b.c.d"
 *   ME_FW_SVN               security version number
 *   ME_REKEY_STATUS         re-key status; unset means the device cannot tell
 * Each function returns 0, or a nonzero driver error code.
 */
#include <stdlib.h>
#include <stdio.h>

#define NO_DEVICE_ERROR 1

static unsigned long read_number(const char *name)
{
    const char *text = getenv(name);
    return text ? strtoul(text, NULL, 0) : 0;
}

static void read_version(const char *name, unsigned short version[4])
{
    unsigned int parts[4] = { 0, 0, 0, 0 };
    const char *text = getenv(name);
    if (text)
        sscanf(text, "%u.%u.%u.%u", &parts[0], &parts[1], &parts[2], &parts[3]);
    for (int i = 0; i < 4; i++)
        version[i] = (unsigned short)parts[i];
}

int GetFwInfo(int *platformType, unsigned short operational[4], unsigned short recovery[4], unsigned int *svn)
{
    if (!getenv("ME_FW_VERSION"))
        return NO_DEVICE_ERROR;
    *platformType = (int)read_number("ME_FW_PLATFORM");
    read_version("ME_FW_VERSION", operational);
    read_version("ME_FW_RECOVERY_VERSION", recovery);
    *svn = (unsigned int)read_number("ME_FW_SVN");
    return 0;
}

int GetReKeyStatus(unsigned int *status)
{
    if (!getenv("ME_REKEY_STATUS"))
        return NO_DEVICE_ERROR;
    *status = (unsigned int)read_number("ME_REKEY_STATUS");
    return 0;
}
