/*
 * Stands in for the modem-control lines of a real serial port, which a pseudo-terminal does not
 * have. Mono's SerialPort.Open sets DTR and RTS through ioctl(TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC);
 * on a socat pty these fail with ENOTTY ("Inappropriate ioctl for device") and Open throws.
 * Preloaded, this wrapper makes those four requests succeed when the real call fails with ENOTTY
 * or EINVAL (TIOCMGET then reports no line set); every other call is passed through unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o libptyshim.so ptyshim.c -ldl
 * Use:   LD_PRELOAD=/path/to/libptyshim.so mono Program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
