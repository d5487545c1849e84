/*
 * Stand-in for the modem lines of a USB-serial adapter.
 *
 * Mono's SerialPort sets DTR and RTS when it opens a port, and a pseudo-terminal refuses
 * those ioctls with ENOTTY. Preloaded (LD_PRELOAD), this library passes every ioctl through
 * and makes only TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC that fail with ENOTTY succeed,
 * TIOCMGET reporting no lines set. A real port needs none of it.
 *
 * cc -shared -fPIC -o ptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
