/* Stand-in for kernel32.dll on Linux (stubs/win32), with only the functions the app's code
 * calls: GetFileInformationByHandleEx (FileBasicInfo, FileStandardInfo, FileIdInfo) for
 * NtfsFileInfo, and FindFirstStreamW, FindNextStreamW, FindClose and CreateFileW for
 * ExtendedAttributesDigest. A .NET SafeFileHandle holds a file descriptor on Linux, so a
 * handle here is an fd; file information comes from fstat of it. A Linux file has one data
 * stream, the unnamed "::$DATA". Errors are Win32 codes set in errno, which .NET reads as the
 * last error. Built by the test project into its output folder as kernel32.dll.so, which .NET
 * probes for DllImport("kernel32.dll"). */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_LENGTH 24
#define ERROR_HANDLE_EOF 38
#define ERROR_INVALID_PARAMETER 87

/* UTF-16 (with surrogate pairs) to a malloc'd UTF-8 string; a leading \\?\ long-path prefix is dropped. */
static char *utf16_to_utf8_path(const uint16_t *s)
{
    if (s[0] == '\\' && s[1] == '\\' && s[2] == '?' && s[3] == '\\')
        s += 4;
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

static int win32_error_from_errno(int e)
{
    switch (e) {
    case 2: return ERROR_FILE_NOT_FOUND;        /* ENOENT */
    case 20: return ERROR_PATH_NOT_FOUND;       /* ENOTDIR */
    case 1: case 13: return ERROR_ACCESS_DENIED; /* EPERM, EACCES */
    case 9: return ERROR_INVALID_HANDLE;        /* EBADF */
    case 12: return ERROR_NOT_ENOUGH_MEMORY;    /* ENOMEM */
    default: return ERROR_INVALID_PARAMETER;
    }
}

#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define OPEN_EXISTING 3
#define INVALID_HANDLE ((intptr_t)-1)

typedef struct { int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime; uint32_t FileAttributes; } FILE_BASIC_INFO;
typedef struct { int64_t AllocationSize, EndOfFile; uint32_t NumberOfLinks; uint8_t DeletePending, Directory; } FILE_STANDARD_INFO;
typedef struct { uint64_t VolumeSerialNumber; uint8_t FileId[16]; } FILE_ID_INFO;
typedef struct { int64_t StreamSize; uint16_t cStreamName[296]; } WIN32_FIND_STREAM_DATA;

/* FILETIME: 100 ns ticks since 1601-01-01 UTC. */
static int64_t filetime(struct timespec t)
{
    return ((int64_t)t.tv_sec + 11644473600LL) * 10000000LL + t.tv_nsec / 100;
}

static int fail(int win32_error)
{
    errno = win32_error;
    return 0;
}

int GetFileInformationByHandleEx(intptr_t handle, int info_class, void *info, uint32_t size)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0)
        return fail(win32_error_from_errno(errno));
    switch (info_class) {
    case 0: { /* FileBasicInfo; fstat keeps no birth time, so creation is the change time. */
        FILE_BASIC_INFO basic = { filetime(st.st_ctim), filetime(st.st_atim), filetime(st.st_mtim), filetime(st.st_ctim), 0 };
        basic.FileAttributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY
            : (st.st_mode & S_IWUSR) ? FILE_ATTRIBUTE_NORMAL : FILE_ATTRIBUTE_READONLY;
        if (size < sizeof basic)
            return fail(ERROR_BAD_LENGTH);
        memcpy(info, &basic, sizeof basic);
        return 1;
    }
    case 1: { /* FileStandardInfo; an open file with no links left is the delete-pending one. */
        FILE_STANDARD_INFO std = { (int64_t)st.st_blocks * 512, st.st_size, (uint32_t)st.st_nlink,
            st.st_nlink == 0, S_ISDIR(st.st_mode) ? 1 : 0 };
        if (size < sizeof std)
            return fail(ERROR_BAD_LENGTH);
        memcpy(info, &std, sizeof std);
        return 1;
    }
    case 18: { /* FileIdInfo: the device as the volume, the inode as the low half of the id. */
        FILE_ID_INFO id = { (uint64_t)st.st_dev, { 0 } };
        uint64_t ino = (uint64_t)st.st_ino;
        memcpy(id.FileId, &ino, sizeof ino);
        if (size < sizeof id)
            return fail(ERROR_BAD_LENGTH);
        memcpy(info, &id, sizeof id);
        return 1;
    }
    default:
        return fail(ERROR_INVALID_PARAMETER);
    }
}

/* The find handle remembers nothing: the unnamed stream is the first and last one. */
intptr_t FindFirstStreamW(const uint16_t *file_name, int info_level, WIN32_FIND_STREAM_DATA *data, uint32_t flags)
{
    static const char unnamed[] = "::$DATA";
    if (info_level != 0 || flags != 0)
        return fail(ERROR_INVALID_PARAMETER), INVALID_HANDLE;
    char *path = utf16_to_utf8_path(file_name);
    if (!path)
        return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE;
    struct stat st;
    int r = stat(path, &st), e = errno;
    free(path);
    if (r != 0)
        return fail(win32_error_from_errno(e)), INVALID_HANDLE;
    /* A directory has no data stream. */
    if (S_ISDIR(st.st_mode))
        return fail(ERROR_HANDLE_EOF), INVALID_HANDLE;
    memset(data, 0, sizeof *data);
    data->StreamSize = st.st_size;
    for (size_t i = 0; i < sizeof unnamed - 1; i++)
        data->cStreamName[i] = (uint16_t)unnamed[i];
    void *find = malloc(1);
    if (!find)
        return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE;
    return (intptr_t)find;
}

int FindNextStreamW(intptr_t find, WIN32_FIND_STREAM_DATA *data)
{
    (void)find;
    (void)data;
    return fail(ERROR_HANDLE_EOF);
}

int FindClose(intptr_t find)
{
    if (find == 0 || find == INVALID_HANDLE)
        return fail(ERROR_INVALID_HANDLE);
    free((void *)find);
    return 1;
}

/* Opens an existing file, or its unnamed stream "name::$DATA", as an fd; named streams do not exist. */
intptr_t CreateFileW(const uint16_t *file_name, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, intptr_t template_file)
{
    (void)share;
    (void)security;
    (void)flags;
    (void)template_file;
    if (disposition != OPEN_EXISTING)
        return fail(ERROR_INVALID_PARAMETER), INVALID_HANDLE;
    char *path = utf16_to_utf8_path(file_name);
    if (!path)
        return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE;
    size_t n = strlen(path);
    if (n > 7 && strcmp(path + n - 7, "::$DATA") == 0)
        path[n - 7] = 0;
    else if (n > 6 && strcmp(path + n - 6, ":$DATA") == 0) {
        free(path);
        return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE;
    }
    int mode = (access & GENERIC_READ) && (access & GENERIC_WRITE) ? O_RDWR : (access & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
    int fd = open(path, mode | O_CLOEXEC), e = errno;
    free(path);
    if (fd < 0)
        return fail(win32_error_from_errno(e)), INVALID_HANDLE;
    return fd;
}
