/*
 * Stand-in for the usb2can CANAL driver that MelveNix's NativeFunctions loads (DllImport): the driver
 * is Windows-only and no registry serves it. Only the functions that MelveNix calls, with one attached
 * device; its frames travel over the stand-in bus of shared BUS.md (a UDP socket on 127.0.0.1 per open
 * device, each frame one datagram to 127.0.0.1:CAN_BUS_PORT, 47310 when unset).
 */
#include <arpa/inet.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* NativeFunctions.CanalErrorCodes */
enum { CANAL_ERROR_SUCCESS = 0, CANAL_ERROR_RCV_EMPTY = 19, CANAL_ERROR_NOT_OPEN = 33 };
/* NativeFunctions.MsgFlags */
enum { FLAG_EXTENDED = 1, FLAG_RTR = 2 };

/* NativeFunctions.CanalMSG: flags, obid, id, count, data[8], then a 32-bit timestamp at offset 24. */
typedef struct {
    uint32_t flags;
    uint32_t obid;
    uint32_t id;
    uint8_t count;
    uint8_t data[8];
    uint32_t timestamp;
} canalMsg;

#define DEVICE_ID "ED000200"
#define HARDWARE_ID "USB\\VID_0483&PID_1234\\" DEVICE_ID
#define MAX_OPEN 64
#define QUEUE_SIZE 4096
/* Handles of open devices count up from 1. */
#define FIRST_HANDLE 1

typedef struct {
    int fd;
    uint32_t obid;
    canalMsg queue[QUEUE_SIZE];
    int head, count;
} device;

static device *devices[MAX_OPEN];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static device *find(int32_t handle)
{
    int32_t i = handle - FIRST_HANDLE;
    return i >= 0 && i < MAX_OPEN ? devices[i] : NULL;
}

/* pConfigStr is "<device id>; <bit rate>"; any other device id is not attached. */
int CanalOpen(const char *pConfigStr, uint32_t flags)
{
    size_t len = strlen(DEVICE_ID);
    if (strncmp(pConfigStr, DEVICE_ID, len) != 0 || (pConfigStr[len] != ';' && pConfigStr[len] != '\0'))
        return 0;
    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in local = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    if (fd < 0 || bind(fd, (struct sockaddr *)&local, sizeof local) != 0) {
        if (fd >= 0)
            close(fd);
        return -1;
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_OPEN; i++) {
        if (!devices[i]) {
            devices[i] = calloc(1, sizeof(device));
            devices[i]->fd = fd;
            pthread_mutex_unlock(&lock);
            return FIRST_HANDLE + i;
        }
    }
    pthread_mutex_unlock(&lock);
    close(fd);
    return -1;
}

int CanalClose(int32_t handle)
{
    pthread_mutex_lock(&lock);
    device *d = find(handle);
    if (d) {
        close(d->fd);
        free(d);
        devices[handle - FIRST_HANDLE] = NULL;
    }
    pthread_mutex_unlock(&lock);
    return d ? CANAL_ERROR_SUCCESS : CANAL_ERROR_NOT_OPEN;
}

int CanalBlockingSend(int32_t handle, const canalMsg *msg, uint32_t timeout)
{
    device *d = find(handle);
    if (!d)
        return CANAL_ERROR_NOT_OPEN;
    const char *env = getenv("CAN_BUS_PORT");
    struct sockaddr_in bus = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK),
                               .sin_port = htons(env ? atoi(env) : 47310) };
    uint8_t datagram[13];
    int count = msg->count > 8 ? 8 : msg->count;
    for (int i = 0; i < 4; i++)
        datagram[i] = (uint8_t)(msg->id >> (8 * i));
    datagram[4] = (msg->flags & FLAG_EXTENDED ? 1 : 0) | (msg->flags & FLAG_RTR ? 2 : 0);
    memcpy(datagram + 5, msg->data, count);
    sendto(d->fd, datagram, 5 + count, 0, (struct sockaddr *)&bus, sizeof bus);
    return CANAL_ERROR_SUCCESS;
}

/* Moves the waiting datagrams into the device's queue, waiting up to 5 ms for the first one. */
int CanalDataAvailable(int32_t handle)
{
    device *d = find(handle);
    if (!d)
        return 0;
    struct pollfd p = { .fd = d->fd, .events = POLLIN };
    if (d->count == 0 && poll(&p, 1, 5) <= 0)
        return 0;
    uint8_t datagram[64];
    ssize_t n;
    while (d->count < QUEUE_SIZE && (n = recv(d->fd, datagram, sizeof datagram, MSG_DONTWAIT)) >= 0) {
        if (n < 5)
            continue;
        canalMsg *m = &d->queue[(d->head + d->count++) % QUEUE_SIZE];
        memset(m, 0, sizeof *m);
        m->id = datagram[0] | datagram[1] << 8 | datagram[2] << 16 | (uint32_t)datagram[3] << 24;
        m->flags = (datagram[4] & 1 ? FLAG_EXTENDED : 0) | (datagram[4] & 2 ? FLAG_RTR : 0);
        m->count = n - 5 > 8 ? 8 : n - 5;
        memcpy(m->data, datagram + 5, m->count);
        m->obid = d->obid++;
    }
    return d->count;
}

int CanalReceive(int32_t handle, canalMsg *msg)
{
    device *d = find(handle);
    if (!d)
        return CANAL_ERROR_NOT_OPEN;
    if (d->count == 0 && CanalDataAvailable(handle) == 0)
        return CANAL_ERROR_RCV_EMPTY;
    *msg = d->queue[d->head];
    d->head = (d->head + 1) % QUEUE_SIZE;
    d->count--;
    return CANAL_ERROR_SUCCESS;
}

/* The ';'-separated device ids of the attached devices whose hardware ID contains hardwareID. */
const char *CanalGetHardwareList(const char *hardwareID)
{
    return strstr(HARDWARE_ID, hardwareID) ? DEVICE_ID : "";
}

const char *CanalGetVendorString(void)
{
    return "1.0.0;1.0;1.0.6;1.0.0;usb2can stand-in";
}
