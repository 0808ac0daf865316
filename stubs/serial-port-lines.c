/*
 * Stand-in for the modem lines of a serial port (DTR, RTS, CTS, DSR, CD), loaded with LD_PRELOAD
 * by with-serial-lines. A pseudo-terminal has no such lines, so SerialPort.Open fails on it with
 * "Inappropriate ioctl for device". Every ioctl goes through to libc; only when TIOCMGET,
 * TIOCMSET, TIOCMBIS or TIOCMBIC fails with ENOTTY does this answer as a port whose lines are up.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (next_ioctl == NULL)
        next_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = next_ioctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY)
        return result;

    switch (request)
    {
    case TIOCMGET:
        *(int *)argument = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
        return 0;
    default:
        return result;
    }
}
