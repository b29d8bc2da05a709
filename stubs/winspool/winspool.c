/*
 * Stand-in for a device: the receipt printer behind winspool.drv, not the real spooler.
 * It exports the calls ReceiptPrinterService imports: one default printer that takes raw jobs
 * and keeps the bytes of the last finished job, which StandInLastJob hands back. BOOL results
 * are 4-byte ints, as .NET marshals bool by default. Linux builds it as winspool.drv.so, a name
 * .NET probes for "winspool.drv".
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static const char printer_name[] = "Stand-in Receipt Printer";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int printer;
static uint8_t *job, *last_job;
static int32_t job_length, last_job_length, job_open;

int32_t GetDefaultPrinterA(char *buffer, int32_t *length)
{
    int32_t needed = (int32_t)sizeof(printer_name);
    if (buffer == NULL || *length < needed)
    {
        *length = needed;
        return 0;
    }
    memcpy(buffer, printer_name, sizeof(printer_name));
    *length = needed;
    return 1;
}

int32_t OpenPrinterA(const char *name, void **handle, void *defaults)
{
    (void)defaults;
    if (name == NULL || strcmp(name, printer_name) != 0) return 0;
    *handle = &printer;
    return 1;
}

/* Starts a job and returns its number; doc_info (DOC_INFO_1) is not needed for a raw job. */
int32_t StartDocPrinterA(void *handle, int32_t level, void *doc_info)
{
    static int32_t job_number;
    (void)doc_info;
    if (handle != &printer || level != 1) return 0;
    pthread_mutex_lock(&lock);
    free(job);
    job = NULL;
    job_length = 0;
    job_open = 1;
    int32_t number = ++job_number;
    pthread_mutex_unlock(&lock);
    return number;
}

int32_t StartPagePrinter(void *handle)
{
    return handle == &printer && job_open;
}

int32_t WritePrinter(void *handle, const void *bytes, int32_t count, int32_t *written)
{
    *written = 0;
    if (handle != &printer || count < 0) return 0;
    pthread_mutex_lock(&lock);
    uint8_t *grown = job_open ? realloc(job, (size_t)job_length + (size_t)count + 1) : NULL;
    if (grown != NULL)
    {
        memcpy(grown + job_length, bytes, (size_t)count);
        job = grown;
        job_length += count;
        *written = count;
    }
    pthread_mutex_unlock(&lock);
    return grown != NULL;
}

int32_t EndPagePrinter(void *handle)
{
    return handle == &printer;
}

/* Finishes the job: its bytes become the last job. */
int32_t EndDocPrinter(void *handle)
{
    if (handle != &printer) return 0;
    pthread_mutex_lock(&lock);
    int32_t was_open = job_open;
    if (job_open)
    {
        free(last_job);
        last_job = job;
        last_job_length = job_length;
        job = NULL;
        job_length = 0;
        job_open = 0;
    }
    pthread_mutex_unlock(&lock);
    return was_open;
}

int32_t ClosePrinter(void *handle)
{
    return handle == &printer;
}

/* Copies up to capacity bytes of the last job into buffer and returns the job's length. */
int32_t StandInLastJob(uint8_t *buffer, int32_t capacity)
{
    pthread_mutex_lock(&lock);
    int32_t length = last_job_length;
    if (buffer != NULL && last_job != NULL) memcpy(buffer, last_job, (size_t)(capacity < length ? capacity : length));
    pthread_mutex_unlock(&lock);
    return length;
}
