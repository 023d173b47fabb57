/* Stand-in for the modem-control lines (DTR, RTS, ...) of a real serial port, loaded with LD_PRELOAD.
   A pseudo-terminal has no such lines and answers their ioctls with ENOTTY, so Mono's SerialPort.Open
   fails on it. When the real call fails that way, TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC are answered from
   a remembered set of lines; every other call is passed on untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    void *arg;
    va_list args;
    int rc;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY)
        return rc;
    switch (request) {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    }
    return rc;
}
