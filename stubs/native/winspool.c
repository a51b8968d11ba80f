/*
 * Stand-in for winspool.drv's job calls on Linux, backed by the spool folder described in
 * spool.h. A printer handle is its folder; a change notification is an inotify watch on it, so
 * it is signalled whenever a job file is added, changed or removed. A job whose file is gone has
 * left the queue.
 */
#include <dirent.h>
#include <stdint.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>
#include "spool.h"

typedef struct { char dir[4096]; } printer;

typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct
{
    uint32_t JobId;
    uint16_t *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;

typedef struct { uint32_t id; char user[256], document[1024]; } job;

int OpenPrinter(const uint16_t *name, printer **handle, void *defaults)
{
    char root[2048], utf8[1024];
    size_t i, n = 0;
    (void)defaults;
    /* Printer names are taken as ASCII; anything else becomes '_'. */
    for (i = 0; name[i] != 0 && n < sizeof utf8 - 1; i++)
        utf8[n++] = name[i] < 128 && name[i] != '/' ? (char)name[i] : '_';
    utf8[n] = '\0';
    spool_root(root, sizeof root);
    *handle = calloc(1, sizeof **handle);
    if (*handle == NULL) return 0;
    snprintf((*handle)->dir, sizeof (*handle)->dir, "%s/%s", root, utf8);
    /* The printer is there once its folder is: make it, with the root, as installing would. */
    mkdir(root, 0777);
    mkdir((*handle)->dir, 0777);
    return 1;
}

int ClosePrinter(printer *handle)
{
    free(handle);
    return 1;
}

waitable *FindFirstPrinterChangeNotification(printer *handle, uint32_t filter, uint32_t options, void *notify_options)
{
    waitable *change = malloc(sizeof *change);
    (void)filter; (void)options; (void)notify_options;
    if (change == NULL) return NULL;
    change->fd = inotify_init1(IN_NONBLOCK | IN_CLOEXEC);
    if (change->fd < 0 || inotify_add_watch(change->fd, handle->dir, IN_CREATE | IN_DELETE | IN_MOVED_TO | IN_MOVED_FROM | IN_CLOSE_WRITE) < 0)
    {
        if (change->fd >= 0) close(change->fd);
        free(change);
        return (waitable *)(intptr_t)-1;
    }
    return change;
}

/* Resets the notification by draining the pending events; no notify info is handed out. */
int FindNextPrinterChangeNotification(waitable *change, uint32_t *what, void *reserved, void **info)
{
    char events[4096];
    (void)reserved;
    while (read(change->fd, events, sizeof events) > 0) { }
    *what = 0xFF00; /* PRINTER_CHANGE_JOB */
    *info = NULL;
    return 1;
}

int FindClosePrinterChangeNotification(waitable *change)
{
    close(change->fd);
    free(change);
    return 1;
}

int FreePrinterNotifyInfo(void *info)
{
    free(info);
    return 1;
}

static int read_job(const char *dir, const char *file, job *out)
{
    char path[8192];
    FILE *f;
    int ok;
    snprintf(path, sizeof path, "%s/%s", dir, file);
    f = fopen(path, "r");
    if (f == NULL) return 0;
    ok = fscanf(f, "%u\n", &out->id) == 1 &&
         fgets(out->user, sizeof out->user, f) != NULL &&
         fgets(out->document, sizeof out->document, f) != NULL;
    fclose(f);
    out->user[strcspn(out->user, "\r\n")] = '\0';
    out->document[strcspn(out->document, "\r\n")] = '\0';
    return ok;
}

static int by_id(const void *a, const void *b)
{
    const job *x = a, *y = b;
    return x->id < y->id ? -1 : x->id > y->id;
}

/* Copies UTF-8 text as UTF-16 to *cursor, advancing it; returns where the string starts. */
static uint16_t *put_utf16(uint16_t **cursor, const char *text)
{
    uint16_t *start = *cursor, *out = *cursor;
    const unsigned char *s = (const unsigned char *)text;
    while (*s != 0)
    {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra > 0) c &= 0x3F >> extra;
        while (extra-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            c -= 0x10000;
            *out++ = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        *out++ = (uint16_t)c;
    }
    *out++ = 0;
    *cursor = out;
    return start;
}

/* Two calls, as on Windows: without a large enough buffer it only tells the bytes needed. */
int EnumJobs(printer *handle, uint32_t first, uint32_t count, uint32_t level,
             unsigned char *buffer, uint32_t size, uint32_t *needed, uint32_t *returned)
{
    job jobs[256];
    uint32_t n = 0, i, bytes;
    struct dirent *entry;
    DIR *dir = opendir(handle->dir);
    uint16_t *text;
    *returned = 0;
    if (dir == NULL || level != 1) { if (dir != NULL) closedir(dir); return 0; }
    while ((entry = readdir(dir)) != NULL && n < 256)
    {
        const char *dot = strrchr(entry->d_name, '.');
        if (dot != NULL && strcmp(dot, ".job") == 0 && read_job(handle->dir, entry->d_name, &jobs[n])) n++;
    }
    closedir(dir);
    qsort(jobs, n, sizeof jobs[0], by_id);
    if (first > n) first = n;
    if (count > n - first) count = n - first;

    bytes = count * sizeof(JOB_INFO_1);
    for (i = first; i < first + count; i++)
        bytes += (uint32_t)(strlen(jobs[i].user) + strlen(jobs[i].document) + 2) * 4 + 64;
    *needed = count == 0 ? 0 : bytes;
    if (count == 0) return 1;
    if (buffer == NULL || size < bytes) return 0;

    text = (uint16_t *)(buffer + count * sizeof(JOB_INFO_1));
    for (i = 0; i < count; i++)
    {
        JOB_INFO_1 *info = (JOB_INFO_1 *)buffer + i;
        memset(info, 0, sizeof *info);
        info->JobId = jobs[first + i].id;
        info->pUserName = put_utf16(&text, jobs[first + i].user);
        info->pDocument = put_utf16(&text, jobs[first + i].document);
        info->pDatatype = put_utf16(&text, "RAW");
        info->Position = first + i + 1;
    }
    *returned = count;
    return 1;
}
