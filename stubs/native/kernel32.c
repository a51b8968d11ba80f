/*
 * Stand-in for kernel32.dll's WaitForSingleObject on Linux (see spool.h): waits until the
 * handle's file descriptor is readable or the timeout passes.
 */
#include <poll.h>
#include <stdint.h>
#include "spool.h"

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

uint32_t WaitForSingleObject(waitable *handle, uint32_t milliseconds)
{
    struct pollfd p = { .fd = handle->fd, .events = POLLIN };
    int ready = poll(&p, 1, milliseconds == INFINITE ? -1 : (int)milliseconds);
    return ready > 0 ? WAIT_OBJECT_0 : ready == 0 ? WAIT_TIMEOUT : WAIT_FAILED;
}
