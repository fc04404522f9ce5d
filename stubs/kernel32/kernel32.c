/*
 * Stand-in for Windows' kernel32.dll under Mono: only the four functions that the update helper
 * calls through DllImport, answered from /proc and statvfs. 2ByteASRUpdater.exe.config maps
 * kernel32.dll to this libkernel32.so off Windows; the Windows build never sees it.
 */
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/statvfs.h>
#include <unistd.h>

static void exe_link(int pid, char *link, size_t size)
{
    snprintf(link, size, "/proc/%d/exe", pid);
}

/* A handle is the pid that OpenProcess found, kept in memory of its own until CloseHandle. */
void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char link[64];
    char image[PATH_MAX];
    int *handle;
    exe_link(pid, link, sizeof link);
    if (readlink(link, image, sizeof image) < 0)
        return NULL;
    handle = malloc(sizeof *handle);
    if (handle != NULL)
        *handle = pid;
    return handle;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

/* Converts between UTF-8 and UTF-16LE; returns the bytes written, or -1. */
static long convert(const char *to, const char *from, char *in, size_t in_size, char *out,
    size_t out_size)
{
    iconv_t cd = iconv_open(to, from);
    size_t left = out_size;
    size_t done;
    if (cd == (iconv_t)-1)
        return -1;
    done = iconv(cd, &in, &in_size, &out, &left);
    iconv_close(cd);
    return done == (size_t)-1 ? -1 : (long)(out_size - left);
}

/* size holds the buffer's length in characters; on success, the path's length without its 0. */
int QueryFullProcessImageNameW(void *handle, int flags, uint16_t *name, int *size)
{
    char link[64];
    char image[PATH_MAX];
    ssize_t length;
    long bytes;
    if (handle == NULL)
        return 0;
    exe_link(*(int *)handle, link, sizeof link);
    length = readlink(link, image, sizeof image - 1);
    if (length < 0 || *size <= 0)
        return 0;
    bytes = convert("UTF-16LE", "UTF-8", image, (size_t)length, (char *)name,
        (size_t)(*size - 1) * sizeof(uint16_t));
    if (bytes < 0)
        return 0;
    *size = (int)(bytes / sizeof(uint16_t));
    name[*size] = 0;
    return 1;
}

int GetDiskFreeSpaceExW(const uint16_t *directory, uint64_t *available, uint64_t *total,
    uint64_t *free_bytes)
{
    char path[PATH_MAX];
    size_t units = 0;
    long bytes;
    struct statvfs fs;
    while (directory[units] != 0)
        units++;
    bytes = convert("UTF-8", "UTF-16LE", (char *)directory, units * sizeof(uint16_t), path,
        sizeof path - 1);
    if (bytes < 0)
        return 0;
    path[bytes] = 0;
    if (statvfs(path, &fs) != 0)
        return 0;
    *available = (uint64_t)fs.f_bavail * fs.f_frsize;
    *total = (uint64_t)fs.f_blocks * fs.f_frsize;
    *free_bytes = (uint64_t)fs.f_bfree * fs.f_frsize;
    return 1;
}
