/*
 * Stand-in for a real serial port's modem-control lines (DTR, RTS and the status lines).
 * A pseudo-terminal has none, so Mono's SerialPort fails with ENOTTY when it sets DTR or RTS.
 * Loaded with LD_PRELOAD, this makes TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a
 * descriptor where the real call fails with ENOTTY (TIOCMGET then reports no line set) and
 * passes every other call through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argp;
    int ret;

    va_start(args, request);
    argp = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, argp);
    if (ret == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && argp)
            *(int *)argp = 0;
        errno = 0;
        return 0;
    }
    return ret;
}
