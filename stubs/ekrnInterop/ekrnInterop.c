/*
 * Stand-in for the product's scanning engine (its kernel service), which SHPIO.exe reaches through
 * ekrnInterop.dll's Init, Request and Shutdown. It does the engine's side of each control code
 * with plain files in the folder $EKRN_DIR (the current directory when unset):
 *   reports.log    appended: progress, error, paused and command result lines
 *   scan.log       appended: one verdict line per scanned or skipped file
 *   avsettings.txt, structure.txt, usercount.txt   rewritten by their reports
 *   ondemand       read: first word pause, stop or resume (resume when absent)
 *   commands       read: the SHPIO command queue, one command a line, consumed line by line
 * It finds the EICAR test string in scanned content; $EKRN_ACTION (clean or delete) chooses the
 * verdict, or with fail makes every scan request fail as a broken engine does, and $EKRN_SKIP
 * (comma-separated file name suffixes) makes the rule precheck skip files.
 *
 * Build: gcc -shared -fPIC -O2 -o OUT/libekrnInterop.so stubs/ekrnInterop/ekrnInterop.c
 *            -LOUT -lkernel32 -Wl,-rpath,'$ORIGIN'
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

/* From the kernel32 stand-in, which owns the rule that turns mapping names into POSIX names. */
void *OpenFileMapping(uint32_t dwDesiredAccess, int bInheritHandle, const char *lpName);
void *MapViewOfFile(void *h, uint32_t access, uint32_t offHigh, uint32_t offLow, uint32_t bytes);
int UnmapViewOfFile(const void *base);
int CloseHandle(void *h);

/* Control codes (CCI.cs) */
#define SHAREPOINT_GET_SCAN_BUFFER 196660
#define SHAREPOINT_AVE_SETTINGS_CALLBACK 196663
#define SHAREPOINT_ONDEMAND_SCAN_FILE 196664
#define SHAREPOINT_ONDEMAND_REPORT 196665
#define SHAREPOINT_SHPIO_COMMAND_REQUEST 196669
#define SHAREPOINT_STRUCTURE_REPORT 196670
#define SHAREPOINT_ONDEMAND_RULE_PRECHECK 196675
#define SHAREPOINT_USER_COUNT_REPORT 196676

/* Request results that CommUtil.HandleNODPROTResult knows */
#define RESULT_OK 0
#define RESULT_INSUFFICIENT_BUFFER 5
#define RESULT_FAILED 14

/* Attribute codes (SBCode.cs): type << 24 | id, with the types STRING 2, DWORD 5 and BINARY 8 */
#define STRING_CODE(id) (2u << 24 | (id))
#define DWORD_CODE(id) (5u << 24 | (id))
#define BINARY_CODE(id) (8u << 24 | (id))
#define FILE_DISPLAYNAME STRING_CODE(3)
#define FILE_VERSION STRING_CODE(7)
#define FILE_NAME_ONLY STRING_CODE(11)
#define RESULT_BUFFER_ID DWORD_CODE(100)
#define RESULT_BUFFER_SIZE DWORD_CODE(101)
#define RESULT_ACTION DWORD_CODE(102)
#define RESULT_VIRUSNAME STRING_CODE(105)
#define RESULT_VIRUSLOG STRING_CODE(106)
#define ONDEMAND_REPORT_TYPE DWORD_CODE(300)
#define ONDEMAND_REPORT_PROGRESS DWORD_CODE(301)
#define ONDEMAND_REPORT_PROGRESS_TARGET STRING_CODE(302)
#define ONDEMAND_REPORT_ERROR_CODE DWORD_CODE(303)
#define ONDEMAND_REPORT_ERROR_OBJECT STRING_CODE(304)
#define ONDEMAND_COMMAND DWORD_CODE(305)
#define SHPIO_COMMAND DWORD_CODE(400)
#define SHP_AVE_CONFIG_STRUCT BINARY_CODE(500)
#define VENDOR_ID DWORD_CODE(501)
#define WAIT_SECONDS DWORD_CODE(502)
#define SBC_COMMAND_ADDITIONAL_DATA DWORD_CODE(503)
#define STREAM_SHMEM_SIZE DWORD_CODE(600)
#define STREAM_SHMEM_DATA_SIZE DWORD_CODE(601)
#define STREAM_FILE_NAME STRING_CODE(602)
#define STREAM_SHMEM_NAME STRING_CODE(603)
#define PROCESSED_SITES DWORD_CODE(700)
#define PROCESSED_WEBS DWORD_CODE(701)
#define UNATHORIZED_SITES DWORD_CODE(702)
#define UNATHORIZED_WEBS DWORD_CODE(703)
#define STRUCTURE_DATA BINARY_CODE(704)
#define UNAUTHORIZED_SITES_DATA BINARY_CODE(705)

/* REPORT_TYPE, SHAREPOINT_SCAN_ACTION, ONDEMAND_COMMAND_CODE and SHPIO_CMD values */
#define REPORT_PROGRESS 1
#define REPORT_ERROR 2
#define REPORT_PAUSED 3
#define ACTION_LEAVE 0x01
#define ACTION_CLEAN 0x02
#define ACTION_DELETE 0x08
#define ACTION_SKIP_SCAN 0x80
#define COMMAND_PAUSE 1
#define COMMAND_RESUME 2
#define COMMAND_STOP 3
#define CMD_TERMINATE 1
#define CMD_IMPORT_AV_SETTINGS 3
#define CMD_SET_VENDOR_ID 6
#define CMD_REPORT_STRUCTURE 7
#define CMD_WAIT_FOR_SP 8

#define FILE_MAP_ALL_ACCESS 0xF001F
#define STORED_REPLIES 64
#define COUNT(a) (sizeof(a) / sizeof((a)[0]))

static const char EICAR[] = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
#define EICAR_LENGTH (sizeof EICAR - 1)

static const char *const ERROR_NAMES[] = {
    "OK", "NOT_AUTHORIZED", "OBJECT_SCAN_FAILED", "UNKNOWN_TARGET", "DELETE_FAILED", "CLEAN_FAILED",
    "INTERNAL_ERROR", "EXPORT_TO_TEMP_FAILED", "KERNEL_COMM_ERROR", "ADMIN_OBJECTS_INACCESSIBLE", "SITE_LOCKED",
    "CONCURRENT_UPDATE_FAILED", "WAIT_TIMEOUT", "SHARED_MEM_ERROR", "USER_COUNTING_ERR", "DIRECT_SQL_ACCESS",
    "ACCESS_DENIED",
};
static const char *const COMMAND_NAMES[] = {
    "NONE", "TERMINATE", "EXPORT_AV_SETTINGS", "IMPORT_AV_SETTINGS", "INCREMENT_UPDATE_COUNT",
    "INCREMENT_VENDOR_ID", "SET_VENDOR_ID", "REPORT_STRUCTURE", "WAIT_FOR_SP",
};
static const char *const SETTING_NAMES[] = {
    "AllowDownload", "CleaningEnabled", "DownloadScanEnabled", "NumberOfThreads", "Timeout",
    "UploadScanEnabled", "SearchCrawlScanEnabled",
};

/* A received packet (or raw struct), and a reply being built. */
struct packet
{
    const uint8_t *data;
    uint32_t size;
};

struct writer
{
    uint8_t *data;
    uint32_t size;
    uint32_t capacity;
};

/* Scanning replies too large for the caller's buffer, kept until SHAREPOINT_GET_SCAN_BUFFER. */
static struct
{
    uint32_t id;
    struct writer reply;
} stored[STORED_REPLIES];
static uint32_t next_id = 1;
static pthread_mutex_t request_lock = PTHREAD_MUTEX_INITIALIZER;

static void *xrealloc(void *p, size_t size)
{
    p = realloc(p, size ? size : 1);
    if (p == NULL)
        abort();
    return p;
}

static uint32_t get_u32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static void put_u32(uint8_t *p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        p[i] = (uint8_t)(v >> 8 * i);
}

/* ---- packets: attributes back to back, each a uint32 code, a uint32 byte count and the value ---- */

static int packet_ok(const struct packet *in)
{
    for (uint32_t pos = 0; pos < in->size; pos += 8 + get_u32(in->data + pos + 4))
    {
        if (in->size - pos < 8 || get_u32(in->data + pos + 4) > in->size - pos - 8)
            return 0;
    }
    return 1;
}

/* The value of the first attribute with this code, or NULL; only for packets that passed packet_ok. */
static const uint8_t *find_attr(const struct packet *in, uint32_t code, uint32_t *length)
{
    for (uint32_t pos = 0; pos < in->size; pos += 8 + get_u32(in->data + pos + 4))
    {
        *length = get_u32(in->data + pos + 4);
        if (get_u32(in->data + pos) == code)
            return in->data + pos + 8;
    }
    *length = 0;
    return NULL;
}

static uint32_t get_dword(const struct packet *in, uint32_t code)
{
    uint32_t length;
    const uint8_t *value = find_attr(in, code, &length);

    return (value != NULL && length >= 4) ? get_u32(value) : 0;
}

/*
 * UTF-16LE text (up to units chars or a NUL char) as UTF-8, BMP only (malloc'd). Tabs and line
 * breaks become spaces, so that each text stays within its line and column of the output files.
 */
static char *utf16_to_utf8(const uint8_t *p, uint32_t units)
{
    char *text = xrealloc(NULL, 3 * (size_t)units + 1);
    char *out = text;

    for (uint32_t i = 0; i < units && (p[2 * i] || p[2 * i + 1]); i++)
    {
        unsigned c = p[2 * i] | p[2 * i + 1] << 8;
        if (c == '\t' || c == '\r' || c == '\n')
            c = ' ';
        if (c < 0x80)
        {
            *out++ = (char)c;
        }
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = '\0';
    return text;
}

/* A string attribute as UTF-8 (malloc'd); "" when absent. */
static char *get_string(const struct packet *in, uint32_t code)
{
    uint32_t length;
    const uint8_t *value = find_attr(in, code, &length);

    return utf16_to_utf8(value, length / 2);
}

/* The NUL-terminated UTF-16 string at data + *pos as UTF-8 (malloc'd), moving *pos past it; NULL if unterminated. */
static char *take_string(const uint8_t *data, uint32_t size, uint32_t *pos)
{
    for (uint32_t end = *pos; end <= size && size - end >= 2; end += 2)
    {
        if (data[end] == 0 && data[end + 1] == 0)
        {
            char *text = utf16_to_utf8(data + *pos, (end - *pos) / 2);
            *pos = end + 2;
            return text;
        }
    }
    return NULL;
}

static void put_attr(struct writer *w, uint32_t code, const void *value, uint32_t length)
{
    if (w->size + 8 + length > w->capacity)
    {
        w->capacity = 2 * (w->size + 8 + length);
        w->data = xrealloc(w->data, w->capacity);
    }
    put_u32(w->data + w->size, code);
    put_u32(w->data + w->size + 4, length);
    memcpy(w->data + w->size + 8, value, length);
    w->size += 8 + length;
}

static void put_dword(struct writer *w, uint32_t code, uint32_t value)
{
    uint8_t bytes[4];

    put_u32(bytes, value);
    put_attr(w, code, bytes, 4);
}

/* UTF-8 text (BMP only) as UTF-16LE with a terminating NUL char. */
static void put_string(struct writer *w, uint32_t code, const char *text)
{
    const unsigned char *p = (const unsigned char *)text;
    uint8_t *utf16 = xrealloc(NULL, 2 * strlen(text) + 2);
    uint32_t n = 0;

    for (unsigned c = *p; c != 0; c = *++p)
    {
        if (c >= 0xE0 && p[1] && p[2])
        {
            c = (c & 0x0F) << 12 | (p[1] & 0x3Fu) << 6 | (p[2] & 0x3Fu);
            p += 2;
        }
        else if (c >= 0xC0 && p[1])
        {
            c = (c & 0x1F) << 6 | (p[1] & 0x3Fu);
            p += 1;
        }
        utf16[n++] = (uint8_t)c;
        utf16[n++] = (uint8_t)(c >> 8);
    }
    utf16[n++] = 0;
    utf16[n++] = 0;
    put_attr(w, code, utf16, n);
    free(utf16);
}

/* ---- files in $EKRN_DIR ---- */

static void ekrn_path(char *path, size_t size, const char *file)
{
    const char *dir = getenv("EKRN_DIR");

    snprintf(path, size, "%s/%s", (dir && *dir) ? dir : ".", file);
}

static FILE *open_file(const char *file, const char *mode)
{
    char path[4096];

    ekrn_path(path, sizeof path, file);
    return fopen(path, mode);
}

/* Appends one line with a single write to an O_APPEND file, so that lines never interleave. */
static void append_line(const char *file, const char *format, ...)
{
    char path[4096];
    char *line;
    va_list args;

    va_start(args, format);
    int length = vasprintf(&line, format, args);
    va_end(args);
    if (length < 0)
        return;
    ekrn_path(path, sizeof path, file);
    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (fd < 0 || write(fd, line, (size_t)length) != length)
        perror(path);
    if (fd >= 0)
        close(fd);
    free(line);
}

/* The whole file as a NUL-terminated string (malloc'd), or NULL when it cannot be opened. */
static char *read_text(const char *file)
{
    FILE *f = open_file(file, "rb");
    char *text = NULL;
    size_t size = 0;

    if (f == NULL)
        return NULL;
    while (!feof(f) && !ferror(f))
    {
        text = xrealloc(text, size + 4097);
        size += fread(text + size, 1, 4096, f);
    }
    fclose(f);
    text = xrealloc(text, size + 1);
    text[size] = '\0';
    return text;
}

static const char *error_name(uint32_t code)
{
    return code < COUNT(ERROR_NAMES) ? ERROR_NAMES[code] : "UNKNOWN";
}

/* The ONDEMAND_COMMAND_CODE asked for by the first word of $EKRN_DIR/ondemand. */
static uint32_t ondemand_command(void)
{
    char *text = read_text("ondemand");
    char word[16] = "";

    if (text != NULL && sscanf(text, "%15s", word) != 1)
        word[0] = '\0';
    free(text);
    return strcasecmp(word, "pause") == 0 ? COMMAND_PAUSE : strcasecmp(word, "stop") == 0 ? COMMAND_STOP : COMMAND_RESUME;
}

/* ---- control codes ---- */

static uint32_t ondemand_report(const struct packet *in, struct writer *reply)
{
    uint32_t type = packet_ok(in) ? get_dword(in, ONDEMAND_REPORT_TYPE) : 0;

    if (type == REPORT_PROGRESS)
    {
        char *target = get_string(in, ONDEMAND_REPORT_PROGRESS_TARGET);
        append_line("reports.log", "progress %u %s\n", get_dword(in, ONDEMAND_REPORT_PROGRESS), target);
        free(target);
    }
    else if (type == REPORT_ERROR)
    {
        uint32_t code = get_dword(in, ONDEMAND_REPORT_ERROR_CODE);
        char *object = get_string(in, ONDEMAND_REPORT_ERROR_OBJECT);
        append_line("reports.log", "error %u %s %s\n", code, error_name(code), object);
        free(object);
    }
    else if (type == REPORT_PAUSED)
    {
        uint32_t command = ondemand_command();
        append_line("reports.log", "paused %u\n", command);
        put_dword(reply, ONDEMAND_COMMAND, command);
    }
    return type >= REPORT_PROGRESS && type <= REPORT_PAUSED ? RESULT_OK : RESULT_FAILED;
}

/* The reply to one line of the command queue: an SHPIO_CMD name or number, then its arguments. */
static uint32_t command_reply(char *line, struct writer *reply)
{
    char *rest;
    char *name = strtok_r(line, " \t\r", &rest);
    uint8_t args[7 * 4];
    char *end;

    for (int i = 0; i < 7; i++)
    {
        char *arg = strtok_r(NULL, " \t\r", &rest);
        put_u32(args + 4 * i, arg ? (uint32_t)strtoul(arg, NULL, 0) : 0);
    }
    uint32_t command = (uint32_t)strtoul(name, &end, 0);
    if (*end != '\0')
    {
        for (command = 0; command < COUNT(COMMAND_NAMES) && strcasecmp(name, COMMAND_NAMES[command]) != 0; command++)
            ;
        if (command == COUNT(COMMAND_NAMES))
            return RESULT_FAILED;
    }

    put_dword(reply, SHPIO_COMMAND, command);
    if (command == CMD_SET_VENDOR_ID)
        put_dword(reply, VENDOR_ID, get_u32(args));
    else if (command == CMD_WAIT_FOR_SP)
        put_dword(reply, WAIT_SECONDS, get_u32(args));
    else if (command == CMD_REPORT_STRUCTURE)
        put_dword(reply, SBC_COMMAND_ADDITIONAL_DATA, get_u32(args));
    else if (command == CMD_IMPORT_AV_SETTINGS)
        put_attr(reply, SHP_AVE_CONFIG_STRUCT, args, sizeof args);
    return RESULT_OK;
}

/* Input: the previous command's REPORT_ERROR_CODE as a raw uint32. Reply: the next queued command. */
static uint32_t command_request(const struct packet *in, struct writer *reply)
{
    if (in->size < 4)
        return RESULT_FAILED;
    uint32_t code = get_u32(in->data);
    append_line("reports.log", "command result %u %s\n", code, error_name(code));

    /* Takes the first non-blank line off the queue and writes the rest back. */
    char *text = read_text("commands");
    char *line = NULL;
    char *rest = text;
    while (rest != NULL && *rest != '\0' && line == NULL)
    {
        char *end = rest + strcspn(rest, "\n");
        char *first = rest + strspn(rest, " \t\r");
        if (*first != '\n' && *first != '\0')
            line = rest;
        rest = *end ? end + 1 : end;
        *end = '\0';
    }
    FILE *f = text ? open_file("commands", "wb") : NULL;
    if (f != NULL)
    {
        fputs(rest, f);
        fclose(f);
    }

    uint32_t result = RESULT_OK;
    if (line != NULL)
        result = command_reply(line, reply);
    else
        put_dword(reply, SHPIO_COMMAND, CMD_TERMINATE);
    free(text);
    return result;
}

/* Input: the raw struct of seven uint32 settings. */
static uint32_t ave_settings(const struct packet *in)
{
    FILE *f = in->size >= 4 * COUNT(SETTING_NAMES) ? open_file("avsettings.txt", "w") : NULL;

    if (f == NULL)
        return RESULT_FAILED;
    for (size_t i = 0; i < COUNT(SETTING_NAMES); i++)
        fprintf(f, "%s=%u\n", SETTING_NAMES[i], get_u32(in->data + 4 * i));
    return fclose(f) == 0 ? RESULT_OK : RESULT_FAILED;
}

static uint32_t structure_report(const struct packet *in)
{
    FILE *f = packet_ok(in) ? open_file("structure.txt", "w") : NULL;
    uint32_t size;
    int ok = 1;

    if (f == NULL)
        return RESULT_FAILED;
    fprintf(f, "processed sites %u webs %u unauthorized sites %u webs %u\n", get_dword(in, PROCESSED_SITES),
            get_dword(in, PROCESSED_WEBS), get_dword(in, UNATHORIZED_SITES), get_dword(in, UNATHORIZED_WEBS));

    /* Entries: uint32 level, uint32 flags, then name and url, each UTF-16 with a NUL char. */
    const uint8_t *data = find_attr(in, STRUCTURE_DATA, &size);
    for (uint32_t pos = 0; data != NULL && ok && pos < size;)
    {
        uint32_t level = 0;
        uint32_t flags = 0;
        char *name = NULL;
        char *url = NULL;
        if (size - pos >= 8)
        {
            level = get_u32(data + pos);
            flags = get_u32(data + pos + 4);
            pos += 8;
            name = take_string(data, size, &pos);
            url = name ? take_string(data, size, &pos) : NULL;
        }
        ok = url != NULL;
        if (ok)
            fprintf(f, "%u\t%u\t%s\t%s\n", level, flags, name, url);
        free(name);
        free(url);
    }

    /* Urls, each UTF-16 with a NUL char. */
    data = find_attr(in, UNAUTHORIZED_SITES_DATA, &size);
    for (uint32_t pos = 0; data != NULL && ok && pos < size;)
    {
        char *url = take_string(data, size, &pos);
        ok = url != NULL;
        if (ok)
            fprintf(f, "unauthorized\t%s\n", url);
        free(url);
    }
    return (fclose(f) == 0 && ok) ? RESULT_OK : RESULT_FAILED;
}

/* Input: the raw struct of a .NET Guid (the farm id), uint32 AD users and uint32 other users. */
static uint32_t user_count_report(const struct packet *in)
{
    const uint8_t *g = in->data;
    FILE *f = in->size >= 24 ? open_file("usercount.txt", "w") : NULL;

    if (f == NULL)
        return RESULT_FAILED;
    fprintf(f, "farm=%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x\nad_users=%u\nother_users=%u\n", get_u32(g),
            g[4] | g[5] << 8, g[6] | g[7] << 8, g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15],
            get_u32(g + 16), get_u32(g + 20));
    return fclose(f) == 0 ? RESULT_OK : RESULT_FAILED;
}

/* Whether the name ends with one of the comma-separated suffixes of $EKRN_SKIP (ASCII case ignored). */
static int skipped_by_rule(const char *name)
{
    const char *list = getenv("EKRN_SKIP");
    size_t length = strlen(name);

    while (list != NULL && *list != '\0')
    {
        size_t n = strcspn(list, ",");
        if (n > 0 && n <= length && strncasecmp(name + length - n, list, n) == 0)
            return 1;
        list += n;
        if (*list == ',')
            list++;
    }
    return 0;
}

static uint32_t rule_precheck(const struct packet *in, struct writer *reply)
{
    if (!packet_ok(in))
        return RESULT_FAILED;
    char *name = get_string(in, FILE_NAME_ONLY);
    int skip = skipped_by_rule(name);
    if (skip)
    {
        char *display_name = get_string(in, FILE_DISPLAYNAME);
        char *version = get_string(in, FILE_VERSION);
        append_line("scan.log", "%s\t%s\tskip\n", display_name, version);
        free(display_name);
        free(version);
    }
    put_dword(reply, RESULT_ACTION, skip ? ACTION_SKIP_SCAN : ACTION_LEAVE);
    free(name);
    return RESULT_OK;
}

/*
 * Shared-memory layout: bytes 0..3 hold the content length (uint32 LE), the content follows from
 * byte 4 to the end of the section, and what does not fit continues in the stream file.
 */
static uint8_t *read_content(const uint8_t *view, uint32_t section_size, const char *file_name, uint32_t *length)
{
    uint32_t total = get_u32(view);
    uint32_t in_section = total < section_size - 4 ? total : section_size - 4;
    FILE *f = NULL;

    if (total > in_section && (*file_name == '\0' || (f = fopen(file_name, "rb")) == NULL))
        return NULL;
    uint8_t *content = xrealloc(NULL, total);
    memcpy(content, view + 4, in_section);
    if (f != NULL)
    {
        size_t got = fread(content + in_section, 1, total - in_section, f);
        fclose(f);
        if (got != total - in_section)
        {
            free(content);
            return NULL;
        }
    }
    *length = total;
    return content;
}

static int write_content(uint8_t *view, uint32_t section_size, const char *file_name, const uint8_t *content,
                         uint32_t length)
{
    uint32_t in_section = length < section_size - 4 ? length : section_size - 4;

    put_u32(view, length);
    memcpy(view + 4, content, in_section);
    if (*file_name == '\0')
        return length == in_section;
    FILE *f = fopen(file_name, "wb");
    if (f == NULL)
        return 0;
    int ok = fwrite(content + in_section, 1, length - in_section, f) == length - in_section;
    return fclose(f) == 0 && ok;
}

/* Removes every EICAR string from the content; returns the new length. */
static uint32_t remove_eicar(uint8_t *content, uint32_t length)
{
    uint32_t out = 0;

    for (uint32_t pos = 0; pos < length;)
    {
        if (length - pos >= EICAR_LENGTH && memcmp(content + pos, EICAR, EICAR_LENGTH) == 0)
            pos += EICAR_LENGTH;
        else
            content[out++] = content[pos++];
    }
    return out;
}

/* Scans the content of the shared memory (and stream file) named in the packet. */
static uint32_t scan_file(const struct packet *in, struct writer *reply)
{
    const char *configured = getenv("EKRN_ACTION");
    if (!packet_ok(in) || (configured && strcasecmp(configured, "fail") == 0))
        return RESULT_FAILED;
    char *display_name = get_string(in, FILE_DISPLAYNAME);
    char *version = get_string(in, FILE_VERSION);
    char *section_name = get_string(in, STREAM_SHMEM_NAME);
    char *file_name = get_string(in, STREAM_FILE_NAME);
    uint32_t section_size = get_dword(in, STREAM_SHMEM_SIZE);
    void *section = *section_name && section_size >= 4 ? OpenFileMapping(FILE_MAP_ALL_ACCESS, 0, section_name) : NULL;
    uint8_t *view = section ? MapViewOfFile(section, FILE_MAP_ALL_ACCESS, 0, 0, section_size) : NULL;
    uint32_t length = 0;
    uint8_t *content = view ? read_content(view, section_size, file_name, &length) : NULL;
    uint32_t result = content ? RESULT_OK : RESULT_FAILED;
    uint32_t action = ACTION_LEAVE;

    if (content != NULL && memmem(content, length, EICAR, EICAR_LENGTH) != NULL)
    {
        char *log;
        action = configured && strcasecmp(configured, "clean") == 0 ? ACTION_CLEAN : ACTION_DELETE;
        put_dword(reply, RESULT_ACTION, action);
        put_string(reply, RESULT_VIRUSNAME, "Eicar test file");
        if (asprintf(&log, "Eicar test file found in %s (version %s)", display_name, version) >= 0)
        {
            put_string(reply, RESULT_VIRUSLOG, log);
            free(log);
        }
        if (action == ACTION_CLEAN)
        {
            length = remove_eicar(content, length);
            put_dword(reply, STREAM_SHMEM_DATA_SIZE, length);
            if (!write_content(view, section_size, file_name, content, length))
                result = RESULT_FAILED;
        }
    }
    else if (content != NULL)
    {
        put_dword(reply, RESULT_ACTION, ACTION_LEAVE);
    }
    if (result == RESULT_OK)
    {
        uint32_t command = ondemand_command();
        if (command != COMMAND_RESUME)
            put_dword(reply, ONDEMAND_COMMAND, command);
        append_line("scan.log", "%s\t%s\t%s\n", display_name, version,
                    action == ACTION_CLEAN ? "clean" : action == ACTION_DELETE ? "delete" : "leave");
    }

    free(content);
    if (view != NULL)
        UnmapViewOfFile(view);
    if (section != NULL)
        CloseHandle(section);
    free(display_name);
    free(version);
    free(section_name);
    free(file_name);
    return result;
}

/* Input: a stored reply's id as a raw uint32. Reply: that stored reply, which is then forgotten. */
static uint32_t get_scan_buffer(const struct packet *in, uint32_t out_size, struct writer *reply)
{
    uint32_t id = in->size >= 4 ? get_u32(in->data) : 0;
    int slot = id % STORED_REPLIES;

    if (id == 0 || stored[slot].id != id)
        return RESULT_FAILED;
    if (stored[slot].reply.size > out_size)
        return RESULT_INSUFFICIENT_BUFFER;
    *reply = stored[slot].reply;
    stored[slot].id = 0;
    stored[slot].reply = (struct writer){ NULL, 0, 0 };
    return RESULT_OK;
}

/* Keeps a scanning reply that is too large for the caller, and puts a short packet naming it instead. */
static void store_reply(struct writer *reply)
{
    uint32_t id = next_id;
    int slot = id % STORED_REPLIES;

    next_id = next_id == UINT32_MAX ? 1 : next_id + 1;
    free(stored[slot].reply.data);
    stored[slot].id = id;
    stored[slot].reply = *reply;
    *reply = (struct writer){ NULL, 0, 0 };
    put_dword(reply, RESULT_BUFFER_ID, id);
    put_dword(reply, RESULT_BUFFER_SIZE, stored[slot].reply.size);
}

uint32_t Init(void)
{
    return RESULT_OK;
}

void Shutdown(void)
{
}

uint32_t Request(uint32_t pluginId, uint32_t controlCode, const uint8_t *in, uint32_t inSize, uint8_t *out,
                 uint32_t outSize, uint32_t *transferred)
{
    struct packet packet = { in, in != NULL ? inSize : 0 };
    struct writer reply = { NULL, 0, 0 };
    uint32_t result;

    (void)pluginId;
    if (out == NULL)
        outSize = 0;
    pthread_mutex_lock(&request_lock);
    switch (controlCode)
    {
    case SHAREPOINT_ONDEMAND_REPORT:
        result = ondemand_report(&packet, &reply);
        break;
    case SHAREPOINT_SHPIO_COMMAND_REQUEST:
        result = command_request(&packet, &reply);
        break;
    case SHAREPOINT_AVE_SETTINGS_CALLBACK:
        result = ave_settings(&packet);
        break;
    case SHAREPOINT_STRUCTURE_REPORT:
        result = structure_report(&packet);
        break;
    case SHAREPOINT_USER_COUNT_REPORT:
        result = user_count_report(&packet);
        break;
    case SHAREPOINT_ONDEMAND_RULE_PRECHECK:
        result = rule_precheck(&packet, &reply);
        break;
    case SHAREPOINT_ONDEMAND_SCAN_FILE:
        result = scan_file(&packet, &reply);
        break;
    case SHAREPOINT_GET_SCAN_BUFFER:
        result = get_scan_buffer(&packet, outSize, &reply);
        break;
    default:
        result = RESULT_FAILED;
        break;
    }

    int scanning = controlCode == SHAREPOINT_ONDEMAND_SCAN_FILE || controlCode == SHAREPOINT_ONDEMAND_RULE_PRECHECK;
    if (result == RESULT_OK && reply.size > outSize && scanning)
        store_reply(&reply);
    if (result == RESULT_OK && reply.size > outSize)
        result = RESULT_INSUFFICIENT_BUFFER;
    if (result == RESULT_OK && reply.size > 0)
        memcpy(out, reply.data, reply.size);
    if (transferred != NULL)
        *transferred = result == RESULT_OK ? reply.size : 0;
    free(reply.data);
    pthread_mutex_unlock(&request_lock);
    return result;
}
