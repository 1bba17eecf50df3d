/*
 * Stand-in for the Windows kernel32.dll calls that SHPIO.exe makes, so that it runs under Mono on
 * Linux. Named file mappings become POSIX shared memory, temporary files come from mkstemps, and
 * the Win32 last error is kept per thread.
 *
 * Build: gcc -shared -fPIC -O2 -o OUT/libkernel32.so stubs/kernel32/kernel32.c -lrt
 *
 * Shared-memory names: the mapping name N becomes the POSIX object "/" + N (as UTF-8), with every
 * '/' and '\' in N replaced by '_'.
 * Last error: a failing call sets it and also puts the same Windows code into errno, because
 * Mono's SetLastError=true reads errno; so Marshal.GetLastWin32Error() and GetLastError() agree.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183

#define INVALID_HANDLE_VALUE ((void *)-1)
#define FILE_MAP_READ 4
#define MAX_PATH 260
#define NAME_SIZE 256
#define MAX_SECTIONS 256
#define MAX_VIEWS 256

/* An open section handle; the object is unlinked on close when this handle created it. */
struct section
{
    int used;
    int fd;
    int created;
    char name[NAME_SIZE];
};

/* A mapped view, remembered so that it can be unmapped with its length. */
struct view
{
    char *base;
    size_t length;
};

static struct section sections[MAX_SECTIONS];
static struct view views[MAX_VIEWS];
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static _Thread_local uint32_t last_error;

static void set_last_error(uint32_t code)
{
    last_error = code;
    errno = (int)code;
}

/* Sets the last error from an errno value. */
static void fail(int err)
{
    set_last_error(err == ENOENT ? ERROR_FILE_NOT_FOUND
                   : err == EACCES ? ERROR_ACCESS_DENIED
                   : err == EEXIST ? ERROR_ALREADY_EXISTS
                   : (uint32_t)err);
}

/* Writes a NUL-terminated UTF-16 string (BMP only) into out as UTF-8; 0 if it does not fit. */
static int utf16_to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0;

    for (; *text; text++)
    {
        unsigned c = *text;
        if (n + 4 > size)
            return 0;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
    return 1;
}

/* Opens the object (with create: creates it, or opens it if it exists); a handle, or NULL. */
static void *open_section(const char *name, int create, int flags, uint64_t size)
{
    char shm_name[NAME_SIZE];
    int created = 0;
    int fd = -1;
    void *handle = NULL;

    if (strlen(name) + 2 > sizeof shm_name)
    {
        fail(ENAMETOOLONG);
        return NULL;
    }
    shm_name[0] = '/';
    strcpy(shm_name + 1, name);
    for (char *p = shm_name + 1; *p; p++)
    {
        if (*p == '/' || *p == '\\')
            *p = '_';
    }

    if (create)
    {
        fd = shm_open(shm_name, O_CREAT | O_EXCL | O_RDWR, 0600);
        created = fd >= 0;
        if (created && ftruncate(fd, (off_t)size) != 0)
        {
            int err = errno;
            close(fd);
            shm_unlink(shm_name);
            fail(err);
            return NULL;
        }
    }
    if (fd < 0 && (!create || errno == EEXIST))
        fd = shm_open(shm_name, flags, 0);
    if (fd < 0)
    {
        fail(errno);
        return NULL;
    }

    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_SECTIONS && handle == NULL; i++)
    {
        if (!sections[i].used)
        {
            sections[i] = (struct section){ 1, fd, created, "" };
            strcpy(sections[i].name, shm_name);
            handle = (void *)(intptr_t)(i + 1);
        }
    }
    pthread_mutex_unlock(&table_lock);

    if (handle == NULL)
    {
        close(fd);
        if (created)
            shm_unlink(shm_name);
        fail(EMFILE);
    }
    else if (create)
        set_last_error(created ? ERROR_SUCCESS : ERROR_ALREADY_EXISTS);
    return handle;
}

/* The table entry of a handle, or NULL. Call with table_lock held. */
static struct section *find_section(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;

    return (i >= 0 && i < MAX_SECTIONS && sections[i].used) ? &sections[i] : NULL;
}

/* The view that contains address, or with address NULL a free slot; NULL if none. Call with table_lock held. */
static struct view *find_view(const void *address)
{
    const char *a = address;

    for (int i = 0; i < MAX_VIEWS; i++)
    {
        const char *base = views[i].base;
        if (a == NULL ? base == NULL : (base != NULL && a >= base && a < base + views[i].length))
            return &views[i];
    }
    return NULL;
}

void *GetConsoleWindow(void)
{
    return isatty(2) ? (void *)1 : NULL;
}

/* lpName is UTF-16 (CharSet.Unicode). Only pagefile-backed sections (hFile INVALID_HANDLE_VALUE). */
void *CreateFileMapping(void *hFile, void *lpAttributes, uint32_t flProtect, uint32_t sizeHigh, uint32_t sizeLow,
                        const uint16_t *lpName)
{
    char name[NAME_SIZE];

    (void)lpAttributes;
    (void)flProtect;
    if (hFile != INVALID_HANDLE_VALUE || lpName == NULL || !utf16_to_utf8(lpName, name, sizeof name))
    {
        fail(EINVAL);
        return NULL;
    }
    return open_section(name, 1, O_RDWR, (uint64_t)sizeHigh << 32 | sizeLow);
}

/* lpName is narrow (UTF-8). */
void *OpenFileMapping(uint32_t dwDesiredAccess, int bInheritHandle, const char *lpName)
{
    (void)bInheritHandle;
    if (lpName == NULL)
    {
        fail(EINVAL);
        return NULL;
    }
    return open_section(lpName, 0, dwDesiredAccess == FILE_MAP_READ ? O_RDONLY : O_RDWR, 0);
}

/* bytes is a uint32_t as in the C# declaration; 0 maps up to the end of the section. */
void *MapViewOfFile(void *h, uint32_t access, uint32_t offHigh, uint32_t offLow, uint32_t bytes)
{
    off_t offset = (off_t)((uint64_t)offHigh << 32 | offLow);
    void *base = MAP_FAILED;
    struct stat st;

    pthread_mutex_lock(&table_lock);
    struct section *section = find_section(h);
    struct view *slot = find_view(NULL);
    int err = section == NULL ? EBADF : slot == NULL ? ENOMEM : 0;
    if (err == 0 && fstat(section->fd, &st) != 0)
        err = errno;
    if (err == 0)
    {
        /* As on Windows, the view must lie within the section. */
        size_t length = bytes != 0 ? bytes : (size_t)(st.st_size > offset ? st.st_size - offset : 0);
        err = EINVAL;
        if (length > 0 && offset + (off_t)length <= st.st_size)
        {
            int prot = access == FILE_MAP_READ ? PROT_READ : PROT_READ | PROT_WRITE;
            base = mmap(NULL, length, prot, MAP_SHARED, section->fd, offset);
            err = errno;
        }
        if (base != MAP_FAILED)
            *slot = (struct view){ base, length };
    }
    pthread_mutex_unlock(&table_lock);

    if (base == MAP_FAILED)
    {
        fail(err);
        return NULL;
    }
    return base;
}

/* n is a uint32_t as in the C# declaration; 0 flushes up to the end of the view. */
int FlushViewOfFile(const void *base, uint32_t n)
{
    uintptr_t start = (uintptr_t)base & ~((uintptr_t)sysconf(_SC_PAGESIZE) - 1);
    size_t length = n;

    if (n == 0)
    {
        pthread_mutex_lock(&table_lock);
        struct view *v = find_view(base);
        length = v ? (size_t)(v->base + v->length - (const char *)base) : 0;
        pthread_mutex_unlock(&table_lock);
    }
    if (msync((void *)start, length + ((uintptr_t)base - start), MS_SYNC) != 0)
    {
        fail(errno);
        return 0;
    }
    return 1;
}

int UnmapViewOfFile(const void *base)
{
    int err = EINVAL;

    pthread_mutex_lock(&table_lock);
    struct view *v = base ? find_view(base) : NULL;
    if (v != NULL && v->base == base)
    {
        err = munmap(v->base, v->length) == 0 ? 0 : errno;
        *v = (struct view){ NULL, 0 };
    }
    pthread_mutex_unlock(&table_lock);

    if (err != 0)
    {
        fail(err);
        return 0;
    }
    return 1;
}

int CloseHandle(void *h)
{
    int err = EBADF;

    pthread_mutex_lock(&table_lock);
    struct section *section = find_section(h);
    if (section != NULL)
    {
        err = close(section->fd) == 0 ? 0 : errno;
        if (section->created)
            shm_unlink(section->name);
        section->used = 0;
    }
    pthread_mutex_unlock(&table_lock);

    if (err != 0)
    {
        fail(err);
        return 0;
    }
    return 1;
}

uint32_t GetLastError(void)
{
    return last_error;
}

/* ANSI. Writes the text of messageId and "\r\n"; returns its length, or 0 when it does not fit. */
uint32_t FormatMessage(uint32_t flags, const void *src, uint32_t messageId, uint32_t langId, char *buffer,
                       uint32_t size, void *args)
{
    char scratch[256];
    const char *text = messageId == ERROR_SUCCESS ? "The operation completed successfully."
                       : messageId == ERROR_FILE_NOT_FOUND ? "The system cannot find the file specified."
                       : messageId == ERROR_ACCESS_DENIED ? "Access is denied."
                       : messageId == ERROR_ALREADY_EXISTS ? "Cannot create a file when that file already exists."
                       : strerror_r((int)messageId, scratch, sizeof scratch);

    (void)flags;
    (void)src;
    (void)langId;
    (void)args;
    int n = buffer ? snprintf(buffer, size, "%s\r\n", text) : -1;
    if (n < 0 || (uint32_t)n >= size)
    {
        if (buffer != NULL && size > 0)
            buffer[0] = '\0';
        set_last_error(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    return (uint32_t)n;
}

/* ANSI; outBuf holds MAX_PATH chars. Only unique 0 is supported: it creates the file, as Windows does. */
uint32_t GetTempFileName(const char *path, const char *prefix, uint32_t unique, char *outBuf)
{
    char name[MAX_PATH];

    if (path == NULL || outBuf == NULL || unique != 0)
    {
        fail(EINVAL);
        return 0;
    }
    size_t length = strlen(path);
    const char *separator = (length == 0 || path[length - 1] == '/') ? "" : "/";
    int n = snprintf(name, sizeof name, "%s%s%.3sXXXXXX.tmp", path, separator, prefix ? prefix : "");
    if (n < 0 || n >= (int)sizeof name)
    {
        fail(ENAMETOOLONG);
        return 0;
    }
    int fd = mkstemps(name, 4);
    if (fd < 0)
    {
        fail(errno);
        return 0;
    }
    close(fd);
    strcpy(outBuf, name);
    return 1;
}
