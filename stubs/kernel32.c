/* Stand-in for the kernel32.dll calls of MftReader, over POSIX, for a machine without Windows.
 * A handle is a file descriptor. CreateFileW opens, for a device name such as \\.\C:, the NTFS
 * volume image that the environment variable NTFS_VOLUME names, and fails when it is unset or
 * unreadable. GetFileInformationByHandle gives the inode number as the file index (on an ntfs-3g
 * mount, the file's MFT record number) and the device as the volume serial number.
 * Mono maps kernel32.dll to its own process, so this library is loaded with LD_PRELOAD. Failures
 * leave the Windows error code in errno, where Mono's Marshal.GetLastWin32Error reads it. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

#pragma pack(push, 4)
typedef struct {
    uint32_t attributes;
    uint64_t creation_time, last_access_time, last_write_time;
    uint32_t volume_serial_number, size_high, size_low, number_of_links, index_high, index_low;
} FileInformation;
#pragma pack(pop)

static int windows_error(int error)
{
    return error == EACCES || error == EPERM ? ERROR_ACCESS_DENIED : error == ENOENT ? ERROR_FILE_NOT_FOUND : error;
}

static int fd_of(void *handle) { return (int)(intptr_t)handle; }

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation,
                  uint32_t flags, void *template_file)
{
    const char *image = getenv("NTFS_VOLUME");
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template_file;
    if (!(name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\') || image == NULL || *image == 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    int fd = open(image, O_RDONLY);
    if (fd < 0) {
        errno = windows_error(errno);
        return INVALID_HANDLE_VALUE;
    }
    return (void *)(intptr_t)fd;
}

int32_t SetFilePointerEx(void *file, int64_t distance, int64_t *new_position, uint32_t move_method)
{
    static const int whence[] = {SEEK_SET, SEEK_CUR, SEEK_END};
    off_t position = move_method < 3 ? lseek(fd_of(file), distance, whence[move_method]) : (errno = EINVAL, -1);
    if (position < 0) {
        errno = windows_error(errno);
        return 0;
    }
    if (new_position)
        *new_position = position;
    return 1;
}

int32_t ReadFile(void *file, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    uint32_t done = 0;
    (void)overlapped;
    while (done < count) {
        ssize_t n = read(fd_of(file), (char *)buffer + done, count - done);
        if (n < 0 && errno == EINTR)
            continue;
        if (n < 0) {
            errno = windows_error(errno);
            return 0;
        }
        if (n == 0)
            break;
        done += (uint32_t)n;
    }
    if (read_count)
        *read_count = done;
    return 1;
}

int32_t GetFileInformationByHandle(void *file, FileInformation *information)
{
    struct stat status;
    if (fstat(fd_of(file), &status) != 0) {
        errno = windows_error(errno);
        return 0;
    }
    memset(information, 0, sizeof *information);
    information->volume_serial_number = (uint32_t)status.st_dev;
    information->index_high = (uint32_t)((uint64_t)status.st_ino >> 32);
    information->index_low = (uint32_t)status.st_ino;
    return 1;
}

int32_t CloseHandle(void *handle)
{
    if (close(fd_of(handle)) != 0) {
        errno = windows_error(errno);
        return 0;
    }
    return 1;
}
