/*
 * Stand-in for the Windows print spooler (winspool.drv, ANSI entry points) and for the printer on
 * its far side, with the printer driver's back-channel library (PrinterRawData), for machines that
 * have neither. Built as libwinspool.drv.so; libPrinterRawData.so is an empty library that needs
 * this one, so both names reach the same code and the same waiting answers.
 *
 * The folder that the environment variable SPOOLER_DIR names holds one folder per printer, named
 * as the printer, with:
 *   port        its port name
 *   offline     present: the printer is set to work offline
 *   status      the spooler's status word
 *   portstatus  what SetPort last set: severity and status, whose bit GetPrinter adds to the word
 *   jobs/       one file per queued job
 *   out         every byte sent to the printer, appended in order
 *   raw         the status bytes the printer reports
 *   reply/      a file named after a document's bytes in hex holds the printer's answer to it
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

typedef struct { char *pDatatype; void *pDevMode; DWORD DesiredAccess; } PRINTER_DEFAULTSA;

typedef struct {
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2A;

typedef struct { DWORD dwStatus; char *pszStatus; DWORD dwSeverity; } PORT_INFO_3A;

typedef struct {
    DWORD JobId;
    char *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    DWORD Status, Priority, Position, TotalPages, PagesPrinted;
    uint16_t Submitted[8];
} JOB_INFO_1A;

typedef struct { char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1A;

#define PRINTER_ATTRIBUTE_WORK_OFFLINE 0x00000400
#define PRINTER_CONTROL_PURGE 3
#define PRINTER_CONTROL_SET_STATUS 4

/* An open printer handle, with the document being written to it. */
typedef struct { char name[256]; unsigned char *doc; size_t len; int in_doc; } PRINTER;

/* The answer a printer has waiting for its next ReadRawData. */
typedef struct answer { char name[256]; unsigned char *data; size_t len; struct answer *next; } ANSWER;

static ANSWER *answers;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void path_of(char *path, size_t size, const char *printer, const char *file)
{
    const char *root = getenv("SPOOLER_DIR");
    snprintf(path, size, "%s/%s/%s", root ? root : ".", printer, file);
}

static int is_printer(const char *printer)
{
    char path[1024];
    struct stat st;
    path_of(path, sizeof path, printer, "");
    return printer != NULL && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* The whole file, or NULL when it can't be read. */
static unsigned char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    unsigned char *data = NULL;
    *len = 0;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(size + 1);
    *len = fread(data, 1, size, f);
    data[*len] = 0;
    fclose(f);
    return data;
}

static void write_file(const char *path, const char *mode, const void *data, size_t len)
{
    pthread_mutex_lock(&lock);
    FILE *f = fopen(path, mode);
    if (f != NULL) {
        fwrite(data, 1, len, f);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

/* A printer's text file without its line end, "" when there is none. */
static char *read_text(const char *printer, const char *file)
{
    char path[1024];
    size_t len;
    path_of(path, sizeof path, printer, file);
    char *text = (char *)read_file(path, &len);
    if (text == NULL)
        return strdup("");
    text[strcspn(text, "\r\n")] = 0;
    return text;
}

/* Counts the printer's queued jobs, deleting them when purge is set. */
static int jobs(const char *printer, int purge)
{
    char path[1024], job[2048];
    int count = 0;
    path_of(path, sizeof path, printer, "jobs");
    DIR *dir = opendir(path);
    if (dir == NULL)
        return 0;
    for (struct dirent *e; (e = readdir(dir)) != NULL;) {
        if (e->d_name[0] == '.')
            continue;
        count++;
        if (purge) {
            snprintf(job, sizeof job, "%s/%s", path, e->d_name);
            unlink(job);
        }
    }
    closedir(dir);
    return count;
}

static ANSWER **find_answer(const char *printer)
{
    ANSWER **a = &answers;
    while (*a != NULL && strcmp((*a)->name, printer) != 0)
        a = &(*a)->next;
    return a;
}

static void drop_answer(ANSWER **a)
{
    ANSWER *gone = *a;
    *a = gone->next;
    free(gone->data);
    free(gone);
}

static void set_answer(const char *printer, unsigned char *data, size_t len)
{
    pthread_mutex_lock(&lock);
    ANSWER **a = find_answer(printer);
    if (*a != NULL)
        drop_answer(a);
    ANSWER *answer = calloc(1, sizeof *answer);
    snprintf(answer->name, sizeof answer->name, "%s", printer);
    answer->data = data;
    answer->len = len;
    answer->next = answers;
    answers = answer;
    pthread_mutex_unlock(&lock);
}

BOOL OpenPrinterA(const char *name, PRINTER **handle, PRINTER_DEFAULTSA *defaults)
{
    *handle = NULL;
    if (!is_printer(name))
        return 0;
    *handle = calloc(1, sizeof(PRINTER));
    snprintf((*handle)->name, sizeof (*handle)->name, "%s", name);
    return 1;
}

BOOL ClosePrinter(PRINTER *p)
{
    if (p == NULL)
        return 0;
    free(p->doc);
    free(p);
    return 1;
}

BOOL GetPrinterA(PRINTER *p, DWORD level, unsigned char *buf, DWORD size, DWORD *needed)
{
    if (p == NULL || level != 2)
        return 0;
    char *port = read_text(p->name, "port");
    size_t name_len = strlen(p->name) + 1, port_len = strlen(port) + 1;
    *needed = sizeof(PRINTER_INFO_2A) + name_len + port_len;
    if (buf == NULL || size < *needed) {
        free(port);
        return 0;
    }

    PRINTER_INFO_2A *info = (PRINTER_INFO_2A *)buf;
    memset(info, 0, sizeof *info);
    info->pPrinterName = (char *)buf + sizeof *info;
    memcpy(info->pPrinterName, p->name, name_len);
    info->pPortName = info->pPrinterName + name_len;
    memcpy(info->pPortName, port, port_len);
    free(port);

    char path[1024];
    path_of(path, sizeof path, p->name, "offline");
    if (access(path, F_OK) == 0)
        info->Attributes = PRINTER_ATTRIBUTE_WORK_OFFLINE;
    char *status = read_text(p->name, "status");
    info->Status = (DWORD)strtoul(status, NULL, 0);
    free(status);

    /* The spooler shows a port's status on the printers of that port as the matching bit. */
    static const DWORD port_bits[] = { 0, 0x80, 0x8, 0x10, 0x800, 0x40, 0x00040000, 0x00400000, 0x00100000 };
    unsigned code;
    char *port_status = read_text(p->name, "portstatus");
    if (sscanf(port_status, "%*u %u", &code) == 1 && code < sizeof port_bits / sizeof *port_bits)
        info->Status |= port_bits[code];
    free(port_status);
    return 1;
}

BOOL SetPrinterA(PRINTER *p, DWORD level, void *data, DWORD command)
{
    char path[1024], text[32];
    if (p == NULL || level != 0)
        return 0;
    if (command == PRINTER_CONTROL_SET_STATUS) {
        path_of(path, sizeof path, p->name, "status");
        int len = snprintf(text, sizeof text, "%u\n", (DWORD)(uintptr_t)data);
        write_file(path, "wb", text, len);
        return 1;
    }
    if (command == PRINTER_CONTROL_PURGE) {
        jobs(p->name, 1);
        return 1;
    }
    return 0;
}

/* Records severity and status for every printer on the port. */
BOOL SetPortA(const char *server, const char *port_name, DWORD level, PORT_INFO_3A *info)
{
    const char *root = getenv("SPOOLER_DIR");
    char path[1024], text[64];
    BOOL found = 0;
    DIR *dir = opendir(root ? root : ".");
    if (dir == NULL || level != 3 || port_name == NULL) {
        if (dir != NULL)
            closedir(dir);
        return 0;
    }
    int len = snprintf(text, sizeof text, "%u %u\n", info->dwSeverity, info->dwStatus);
    for (struct dirent *e; (e = readdir(dir)) != NULL;) {
        if (e->d_name[0] == '.' || !is_printer(e->d_name))
            continue;
        char *port = read_text(e->d_name, "port");
        if (strcmp(port, port_name) == 0) {
            path_of(path, sizeof path, e->d_name, "portstatus");
            write_file(path, "wb", text, len);
            found = 1;
        }
        free(port);
    }
    closedir(dir);
    return found;
}

BOOL EnumJobsA(PRINTER *p, DWORD first, DWORD count, DWORD level, unsigned char *buf, DWORD size,
               DWORD *needed, DWORD *returned)
{
    *needed = 0;
    *returned = 0;
    if (p == NULL || level != 1)
        return 0;
    DWORD queued = jobs(p->name, 0);
    DWORD listed = queued <= first ? 0 : queued - first < count ? queued - first : count;
    *needed = listed * sizeof(JOB_INFO_1A);
    if (size < *needed)
        return 0;
    JOB_INFO_1A *job = (JOB_INFO_1A *)buf;
    for (DWORD i = 0; i < listed; i++) {
        memset(&job[i], 0, sizeof *job);
        job[i].JobId = first + i + 1;
    }
    *returned = listed;
    return 1;
}

DWORD StartDocPrinterA(PRINTER *p, DWORD level, DOC_INFO_1A *info)
{
    if (p == NULL || p->in_doc)
        return 0;
    p->in_doc = 1;
    p->len = 0;
    return 1;
}

BOOL StartPagePrinter(PRINTER *p)
{
    return p != NULL && p->in_doc;
}

BOOL WritePrinter(PRINTER *p, const void *data, DWORD count, DWORD *written)
{
    *written = 0;
    if (p == NULL || !p->in_doc)
        return 0;
    p->doc = realloc(p->doc, p->len + count);
    memcpy(p->doc + p->len, data, count);
    p->len += count;
    *written = count;
    return 1;
}

BOOL EndPagePrinter(PRINTER *p)
{
    return p != NULL;
}

/* The printer gets the document; if reply/ holds an answer to it, that answer waits to be read. */
BOOL EndDocPrinter(PRINTER *p)
{
    char path[1024], name[256] = "reply/";
    if (p == NULL || !p->in_doc)
        return 0;
    p->in_doc = 0;
    path_of(path, sizeof path, p->name, "out");
    write_file(path, "ab", p->doc, p->len);

    size_t at = strlen(name);
    if (p->len == 0 || at + p->len * 2 >= sizeof name)
        return 1;
    for (size_t i = 0; i < p->len; i++)
        at += sprintf(name + at, "%02x", p->doc[i]);
    path_of(path, sizeof path, p->name, name);
    size_t len;
    unsigned char *answer = read_file(path, &len);
    if (answer != NULL)
        set_answer(p->name, answer, len);
    return 1;
}

/* Back-channel: the waiting answer once, else the printer's status bytes, at most *size. */
BOOL ReadRawData(const char *printer, unsigned char *buf, int *size)
{
    int wanted = *size;
    *size = 0;
    if (!is_printer(printer))
        return 0;

    pthread_mutex_lock(&lock);
    ANSWER **a = find_answer(printer);
    if (*a != NULL) {
        *size = (*a)->len < (size_t)wanted ? (int)(*a)->len : wanted;
        memcpy(buf, (*a)->data, *size);
        drop_answer(a);
        pthread_mutex_unlock(&lock);
        return 1;
    }
    pthread_mutex_unlock(&lock);

    char path[1024];
    size_t len;
    path_of(path, sizeof path, printer, "raw");
    unsigned char *raw = read_file(path, &len);
    if (raw == NULL || len == 0) {
        free(raw);
        return 0;
    }
    *size = len < (size_t)wanted ? (int)len : wanted;
    memcpy(buf, raw, *size);
    free(raw);
    return 1;
}

void ReadCancel(const char *printer)
{
    pthread_mutex_lock(&lock);
    ANSWER **a = find_answer(printer);
    if (*a != NULL)
        drop_answer(a);
    pthread_mutex_unlock(&lock);
}

void ClearRawData(void)
{
    pthread_mutex_lock(&lock);
    while (answers != NULL)
        drop_answer(&answers);
    pthread_mutex_unlock(&lock);
}

void InitRawData(void)
{
    ClearRawData();
}
