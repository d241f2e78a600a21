/*
 * Stand-in for Windows' DIFxAPI.dll on Linux, built into the program's output folder as
 * libDIFxAPI.dll.so. DriverPackagePreinstall stages the INF file into the driver-store folder
 * named by the setting DRIVER_STORE, under its own name, and returns the Win32 code of the outcome.
 */
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_NAME 123
#define ERROR_ALREADY_EXISTS 183

static int Win32Error(int error)
{
    if (error == EACCES || error == EPERM || error == EROFS)
        return ERROR_ACCESS_DENIED;
    return error == ENOENT || error == ENOTDIR ? ERROR_PATH_NOT_FOUND : ERROR_GEN_FAILURE;
}

/* Reads a whole file into memory; NULL with errno set when it can't be read. */
static char *ReadFile(const char *path, long *size)
{
    FILE *file = fopen(path, "rb");
    char *data = NULL;
    if (file && fseek(file, 0, SEEK_END) == 0 && (*size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0
        && (data = malloc(*size + 1)) && fread(data, 1, *size, file) != (size_t)*size)
    {
        free(data);
        data = NULL;
    }
    if (file)
        fclose(file);
    return data;
}

/* The path arrives as UTF-16, as .NET marshals LPTStr; flags need no handling here. */
int DriverPackagePreinstall(const unsigned short *driverPackageInfPath, int flags)
{
    char path[4096], destination[8192], *in = (char *)driverPackageInfPath, *out = path, *data, *staged;
    size_t inLeft = 0, outLeft = sizeof path - 1;
    const char *store = getenv("DRIVER_STORE"), *name;
    long size, stagedSize;
    int result;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    while (driverPackageInfPath[inLeft])
        inLeft++;
    inLeft *= 2;
    if (converter == (iconv_t)-1)
        return ERROR_GEN_FAILURE;
    result = iconv(converter, &in, &inLeft, &out, &outLeft) == (size_t)-1;
    iconv_close(converter);
    if (result)
        return ERROR_INVALID_NAME;
    *out = 0;
    if (!store)
        return ERROR_PATH_NOT_FOUND;
    name = strrchr(path, '/');
    snprintf(destination, sizeof destination, "%s/%s", store, name ? name + 1 : path);
    if (!(data = ReadFile(path, &size)))
        return Win32Error(errno);
    staged = ReadFile(destination, &stagedSize);
    if (staged && stagedSize == size && memcmp(staged, data, size) == 0)
        result = ERROR_ALREADY_EXISTS;
    else
    {
        FILE *file = fopen(destination, "wb");
        result = file && fwrite(data, 1, size, file) == (size_t)size ? ERROR_SUCCESS : Win32Error(errno);
        if (file && fclose(file) != 0 && result == ERROR_SUCCESS)
            result = Win32Error(errno);
    }
    free(staged);
    free(data);
    return result;
}
