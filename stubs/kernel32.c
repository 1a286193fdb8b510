/*
 * Stands in for the Windows kernel32.dll entry points that the program imports, as
 * libkernel32.so for Mono: MoveFileExW (AtomicFile), OpenProcess, ReadProcessMemory and
 * CloseHandle (ReadOnlyMemory, MemoryProfileDiscoverySession).
 *
 * Failures set errno to the Windows error code, which Mono hands to Marshal.GetLastWin32Error
 * for imports declared with SetLastError.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_WRITE_THROUGH 0x8
#define PROCESS_VM_READ 0x0010

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_PARTIAL_COPY 299
#define ERROR_GEN_FAILURE 31

static int windows_error(int error)
{
    switch (error) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EBUSY: return ERROR_SHARING_VIOLATION;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EINVAL: case ENAMETOOLONG: return ERROR_INVALID_PARAMETER;
    default: return ERROR_GEN_FAILURE;
    }
}

/* Converts a NUL-terminated UTF-16 string to a newly allocated UTF-8 one. */
static char *utf8_from_utf16(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c <= 0xDBFF && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* Flushes a file or directory to disk; errors are returned as errno values. */
static int sync_path(const char *path)
{
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return errno;
    int result = fsync(fd) == 0 ? 0 : errno;
    close(fd);
    return result;
}

BOOL MoveFileExW(const uint16_t *existing, const uint16_t *destination, uint32_t flags)
{
    if (!existing || !destination) { errno = ERROR_INVALID_PARAMETER; return 0; }
    char *from = utf8_from_utf16(existing), *to = utf8_from_utf16(destination);
    int error = 0;
    if (!from || !to) error = ENOMEM;
    /* Without MOVEFILE_REPLACE_EXISTING an existing destination is refused, as on Windows. */
    else if (!(flags & MOVEFILE_REPLACE_EXISTING) && access(to, F_OK) == 0) error = EEXIST;
    else if (rename(from, to) != 0) error = errno;
    else if (flags & MOVEFILE_WRITE_THROUGH) {
        /* The move returns only once the file and the directory entry that now names it are
           on disk. */
        char *slash = strrchr(to, '/');
        error = sync_path(to);
        if (!error && slash) {
            if (slash == to) error = sync_path("/");
            else { *slash = 0; error = sync_path(to); }
        }
    }
    free(from);
    free(to);
    if (error) { errno = windows_error(error); return 0; }
    return 1;
}

/* A process handle: /proc/<pid>/mem opened for reading, which the kernel allows only when the
   caller may inspect the process (the same check as ptrace). */
struct process_handle {
    uint32_t magic;
    uint32_t access;
    int mem;
};
#define HANDLE_MAGIC 0x50524F43u

void *OpenProcess(uint32_t access, BOOL inherit, int32_t pid)
{
    char path[64];
    (void)inherit;
    if (pid <= 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) {
        /* Windows answers a process id that does not exist with ERROR_INVALID_PARAMETER. */
        errno = errno == ENOENT ? ERROR_INVALID_PARAMETER : windows_error(errno);
        return NULL;
    }
    struct process_handle *handle = malloc(sizeof *handle);
    if (!handle) { close(fd); errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    handle->magic = HANDLE_MAGIC;
    handle->access = access;
    handle->mem = fd;
    return handle;
}

BOOL ReadProcessMemory(void *process, const void *address, void *buffer, size_t size, size_t *read)
{
    struct process_handle *handle = process;
    size_t done = 0;
    if (read) *read = 0;
    if (!handle || handle->magic != HANDLE_MAGIC) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (!(handle->access & PROCESS_VM_READ)) { errno = ERROR_ACCESS_DENIED; return 0; }
    int error = 0;
    while (done < size) {
        ssize_t n = pread(handle->mem, (char *)buffer + done, size - done, (off_t)((uintptr_t)address + done));
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) error = errno;
        if (n <= 0) break;
        done += (size_t)n;
    }
    if (read) *read = done;
    if (done == size) return 1;
    /* An unmapped page (EIO) or the end of a dead process's memory gives a partial copy, as
       Windows reports it; a refused read is access denied. */
    errno = error == EACCES || error == EPERM ? ERROR_ACCESS_DENIED : ERROR_PARTIAL_COPY;
    return 0;
}

BOOL CloseHandle(void *object)
{
    struct process_handle *handle = object;
    if (!handle || handle->magic != HANDLE_MAGIC) { errno = ERROR_INVALID_HANDLE; return 0; }
    handle->magic = 0;
    close(handle->mem);
    free(handle);
    return 1;
}
