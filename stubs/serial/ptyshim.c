/*
 * Stand-in for a real serial device's modem lines: a preload library (LD_PRELOAD) for the process
 * that opens a socat pseudo-terminal as a COM port. Mono's SerialPort.Open sets RTS/DTR, which a
 * pseudo-terminal refuses with ENOTTY; this ioctl passes every call on and answers success only
 * where a pseudo-terminal refuses TIOCMBIS, TIOCMBIC, TIOCMSET or TIOCMGET.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int ret;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    ret = real(fd, request, arg);
    if (ret < 0 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET && arg) *(int *)arg = 0;
        return 0;
    }
    return ret;
}
