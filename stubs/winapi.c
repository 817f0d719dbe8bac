/* Stand-in for the Windows that BelbeZa is made for, a host these machines lack: the hid.dll,
 * setupapi.dll and kernel32.dll entry points that USBWINAPI imports and the program calls, with two
 * HID interfaces, one of another vendor and the panel of panel.c, whose input and output reports
 * are 17 bytes (report id, length byte, 15 data bytes). A written report goes to the panel; a
 * read returns the panel's answer to the last report as [0x00][text]. Completion routines are
 * queued and run in the calling thread's next alertable wait, as on Windows. uname() is
 * overridden so that a process it is preloaded into reports version 10.0, the Windows 10 this
 * program is made for. Mono keeps errno as the last Win32 error of a SetLastError import. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/syscall.h>
#include <sys/utsname.h>
#include <unistd.h>
#include "panel.h"

#define REPORT_LENGTH 17
#define DEVICE_MAGIC 0x44455643
#define EVENT_MAGIC 0x45564e54
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define WAIT_IO_COMPLETION 0xC0
#define WAIT_TIMEOUT 0x102

static const char *interfaces[] = {
    "\\\\?\\hid#vid_1234&pid_0001#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
    "\\\\?\\hid#vid_045b&pid_2013#7&2b3c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
};
#define PANEL_INTERFACE 1
#define INTERFACE_COUNT 2

struct device_interface_data {
    int cbSize;
    unsigned char guid[16];
    int flags;
    uintptr_t reserved; /* index of the interface plus one; 0 when none was enumerated */
};

struct device_interface_detail_data {
    int cbSize;
    char devicePath[256];
};

struct device_info_set {
    struct device_info_set *next;
};

struct device {
    int magic;
    struct panel panel;
    unsigned char answer[REPORT_LENGTH];
};

struct event {
    int magic;
};

typedef void (*completion_routine)(uint32_t errorCode, uint32_t bytes, void *overlapped);

struct completion {
    completion_routine routine;
    uint32_t bytes;
    unsigned char overlapped[32];
};

static __thread int lastError;
static __thread struct completion queued[16];
static __thread int queuedCount;

static int fail(int error)
{
    lastError = errno = error;
    return 0;
}

static int succeed(void)
{
    lastError = errno = 0;
    return 1;
}

static struct device *as_device(void *handle)
{
    struct device *device = handle;
    return device && handle != (void *)-1 && device->magic == DEVICE_MAGIC ? device : NULL;
}

/* The live device information sets. A handle is looked up here, never read through, since it
 * may be any value. */
static struct device_info_set *sets;
static pthread_mutex_t setsLock = PTHREAD_MUTEX_INITIALIZER;

static struct device_info_set *as_set(void *handle)
{
    struct device_info_set *set;

    pthread_mutex_lock(&setsLock);
    for (set = sets; set && set != handle; set = set->next)
        ;
    pthread_mutex_unlock(&setsLock);
    return set;
}

static void queue_completion(completion_routine routine, uint32_t bytes, const void *overlapped)
{
    struct completion *completion = &queued[queuedCount++ % 16];
    completion->routine = routine;
    completion->bytes = bytes;
    memcpy(completion->overlapped, overlapped, sizeof completion->overlapped);
}

/* Runs the queued completion routines, as an alertable wait does; returns how many ran. */
static int run_completions(void)
{
    int ran = 0;
    while (ran < queuedCount) {
        struct completion completion = queued[ran++ % 16];
        completion.routine(0, completion.bytes, completion.overlapped);
    }
    queuedCount = 0;
    return ran;
}

int uname(struct utsname *name)
{
    long result = syscall(SYS_uname, name);
    if (result == 0)
        snprintf(name->release, sizeof name->release, "10.0");
    return (int)result;
}

void HidD_GetHidGuid(unsigned char *guid)
{
    static const unsigned char hid[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11,
                                           0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, hid, sizeof hid);
    succeed();
}

/* A device information set is a heap object, as on Windows, so its handle is a full pointer. */
void *SetupDiGetClassDevs(const unsigned char *guid, int *enumerator, int *hwndParent, int flags)
{
    struct device_info_set *set = malloc(sizeof *set);

    pthread_mutex_lock(&setsLock);
    set->next = sets;
    sets = set;
    pthread_mutex_unlock(&setsLock);
    succeed();
    return set;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    struct device_info_set **link, *set;

    pthread_mutex_lock(&setsLock);
    for (link = &sets; *link && *link != deviceInfoSet; link = &(*link)->next)
        ;
    set = *link;
    if (set)
        *link = set->next;
    pthread_mutex_unlock(&setsLock);
    if (!set)
        return fail(ERROR_INVALID_HANDLE);
    free(set);
    return succeed();
}

int SetupDiEnumDeviceInterfaces(void *deviceInfoSet, int deviceInfoData, const unsigned char *guid, int memberIndex,
                                struct device_interface_data *data)
{
    if (!as_set(deviceInfoSet))
        return fail(ERROR_INVALID_HANDLE);
    if (memberIndex < 0 || memberIndex >= INTERFACE_COUNT)
        return fail(ERROR_NO_MORE_ITEMS);
    memcpy(data->guid, guid, sizeof data->guid);
    data->flags = 1;
    data->reserved = memberIndex + 1;
    return succeed();
}

int SetupDiGetDeviceInterfaceDetail(void *deviceInfoSet, struct device_interface_data *data,
                                    struct device_interface_detail_data *detail, int detailSize, int *requiredSize,
                                    void *deviceInfoData)
{
    const char *path;
    int size;

    if (!as_set(deviceInfoSet))
        return fail(ERROR_INVALID_HANDLE);
    if (data->reserved < 1 || data->reserved > INTERFACE_COUNT)
        return fail(ERROR_NO_MORE_ITEMS);
    path = interfaces[data->reserved - 1];
    size = (int)(sizeof detail->cbSize + strlen(path) + 1);
    if (requiredSize)
        *requiredSize = size;
    if (!detail || detailSize < size)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    strcpy(detail->devicePath, path);
    return succeed();
}

void *CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, uint32_t securityAttributes,
                 uint32_t creationDisposition, uint32_t flagsAndAttributes, uint32_t templateFile)
{
    struct device *device;

    if (!fileName || strcasecmp(fileName, interfaces[PANEL_INTERFACE]) != 0) {
        fail(ERROR_FILE_NOT_FOUND);
        return (void *)-1;
    }
    device = calloc(1, sizeof *device);
    device->magic = DEVICE_MAGIC;
    succeed();
    return device;
}

int CloseHandle(void *handle)
{
    struct device *device = as_device(handle);
    struct event *event = handle;

    /* The memory is kept, so a call that another thread makes with the closed handle fails. */
    if (device) {
        device->magic = 0;
    } else if (event && handle != (void *)-1 && event->magic == EVENT_MAGIC) {
        event->magic = 0;
    } else {
        return fail(ERROR_INVALID_HANDLE);
    }
    return succeed();
}

int WriteFileEx(void *handle, const unsigned char *buffer, uint32_t length, const void *overlapped,
                completion_routine routine)
{
    struct device *device = as_device(handle);
    const char *answer;
    size_t payload;

    if (!device || length < 2)
        return fail(ERROR_INVALID_HANDLE);
    payload = buffer[1] < length - 2 ? buffer[1] : length - 2;
    answer = panel_frame(&device->panel, buffer + 2, payload);
    memset(device->answer, 0, sizeof device->answer);
    strncpy((char *)device->answer + 1, answer, sizeof device->answer - 1);
    queue_completion(routine, length, overlapped);
    return succeed();
}

int ReadFileEx(void *handle, unsigned char *buffer, uint32_t length, const void *overlapped,
               completion_routine routine)
{
    struct device *device = as_device(handle);

    if (!device)
        return fail(ERROR_INVALID_HANDLE);
    memset(buffer, 0, length);
    memcpy(buffer, device->answer, length < REPORT_LENGTH ? length : REPORT_LENGTH);
    queue_completion(routine, length < REPORT_LENGTH ? length : REPORT_LENGTH, overlapped);
    return succeed();
}

int GetLastError(void)
{
    return lastError;
}

int FormatMessage(int flags, const char *source, int messageId, int languageId, char *buffer, int size,
                  char **arguments)
{
    const char *text = messageId == 0 ? "The operation completed successfully."
                     : messageId == ERROR_FILE_NOT_FOUND ? "The system cannot find the file specified."
                     : messageId == ERROR_INVALID_HANDLE ? "The handle is invalid."
                     : "Unknown error.";
    snprintf(buffer, size, "%s", text);
    return (int)strlen(buffer);
}

int HidD_GetPreparsedData(void *handle, int *preparsedData)
{
    if (!as_device(handle))
        return fail(ERROR_INVALID_HANDLE);
    *preparsedData = 1;
    return succeed();
}

int HidP_GetCaps(int preparsedData, uint16_t *caps)
{
    if (preparsedData != 1)
        return (int)0xC0110001; /* HIDP_STATUS_INVALID_PREPARSED_DATA */
    memset(caps, 0, 32 * sizeof *caps);
    caps[0] = 1;             /* Usage */
    caps[1] = 0xff00;        /* UsagePage, vendor defined */
    caps[2] = REPORT_LENGTH; /* InputReportByteLength */
    caps[3] = REPORT_LENGTH; /* OutputReportByteLength */
    succeed();
    return 0x00110000;       /* HIDP_STATUS_SUCCESS */
}

void *CreateEvent(void *eventAttributes, int manualReset, int initialState, const char *name)
{
    struct event *event = calloc(1, sizeof *event);
    event->magic = EVENT_MAGIC;
    return event;
}

/* Nothing here signals an event: the wait ends with the completion routines or the time-out. */
uint32_t WaitForSingleObjectEx(void *handle, uint32_t milliseconds, int alertable)
{
    if (alertable && run_completions())
        return WAIT_IO_COMPLETION;
    usleep(milliseconds * 1000);
    return WAIT_TIMEOUT;
}

uint32_t SleepEx(uint32_t milliseconds, int alertable)
{
    if (alertable && run_completions())
        return WAIT_IO_COMPLETION;
    usleep(milliseconds * 1000);
    return 0;
}
