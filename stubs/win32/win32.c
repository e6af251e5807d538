/*
 * Stand-in for the Windows API on Linux: the few Kernel32, Ws2_32, SetupAPI and User32 functions
 * that the plug-ins call, in their plain meaning. Each plug-in's <AssemblyName>.dll.config sends
 * its Windows DLL names here. socket, bind, sendto, recvfrom, htons and htonl have the same
 * contract on Linux and are not defined here: a look-up in this library finds them in libc.
 * The serial port list of SetupAPI holds one present port, the receiver, whose path is in the
 * environment variable UCR201_PORT.
 */
#define _GNU_SOURCE
/* This library's select takes Windows' fd_set; the name of libc's is moved aside here. */
#define select linux_select
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#undef select

/* Kernel32 */

void *CreateMutexA(void *attributes, int initialOwner, const char *name)
{
    pthread_mutexattr_t attr;
    pthread_mutex_t *mutex = malloc(sizeof *mutex);
    /* A Windows mutex may be taken again by the thread that owns it. */
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(mutex, &attr);
    if (initialOwner)
        pthread_mutex_lock(mutex);
    return mutex;
}

unsigned WaitForSingleObject(void *handle, unsigned milliseconds)
{
    return pthread_mutex_lock(handle) == 0 ? 0u : 0xFFFFFFFFu;
}

int ReleaseMutex(void *handle)
{
    return pthread_mutex_unlock(handle) == 0;
}

unsigned GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (unsigned)(now.tv_sec * 1000u + now.tv_nsec / 1000000);
}

/* Ws2_32 */

int WSAStartup(unsigned short version, void *data) { return 0; }
int WSACleanup(void) { return 0; }
int closesocket(unsigned s) { return close((int)s); }

/* Windows' fd_set is a count and an array of sockets; only the read set is waited for. */
struct win_fd_set { unsigned count; unsigned sockets[64]; };
struct win_timeval { int seconds; int microseconds; };

int select(int ignored, struct win_fd_set *readSet, void *writeSet, void *exceptSet, const struct win_timeval *timeout)
{
    struct pollfd fds[64];
    unsigned n = readSet ? readSet->count : 0, i, ready = 0;
    for (i = 0; i < n; i++) {
        fds[i].fd = (int)readSet->sockets[i];
        fds[i].events = POLLIN;
    }
    int wait = timeout ? timeout->seconds * 1000 + timeout->microseconds / 1000 : -1;
    if (poll(fds, n, wait) < 0)
        return -1;
    for (i = 0; i < n; i++)
        if (fds[i].revents & POLLIN)
            readSet->sockets[ready++] = (unsigned)fds[i].fd;
    if (readSet)
        readSet->count = ready;
    return (int)ready;
}

/* SetupAPI */

struct devinfo_data { unsigned size; unsigned char classGuid[16]; unsigned devInst; void *reserved; };
static int deviceInfoSet, notification;

void *SetupDiGetClassDevs(const void *classGuid, const char *enumerator, void *parent, unsigned flags)
{
    return &deviceInfoSet;
}

int SetupDiEnumDeviceInfo(void *set, unsigned index, struct devinfo_data *data)
{
    const char *port = getenv("UCR201_PORT");
    if (index != 0 || port == NULL || access(port, F_OK) != 0)
        return 0;
    data->devInst = 1;
    return 1;
}

int SetupDiGetDeviceRegistryProperty(void *set, struct devinfo_data *data, unsigned property,
                                     unsigned *type, char *buffer, unsigned size, unsigned *required)
{
    char name[512];
    /* 12: the friendly name, the only property asked for. */
    if (property != 12)
        return 0;
    int length = snprintf(name, sizeof name, "UCR201 Wireless Receiver (%s)", getenv("UCR201_PORT")) + 1;
    if (type)
        *type = 1;
    if (required)
        *required = (unsigned)length;
    if ((unsigned)length > size)
        return 0;
    memcpy(buffer, name, length);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

/* User32: device changes are not reported on this system; the registration succeeds. */
void *RegisterDeviceNotification(void *recipient, void *filter, unsigned flags) { return &notification; }
