/*
 * Stand-in for the modem lines of a USB serial adapter, preloaded (LD_PRELOAD) into the process
 * that opens the port. Mono's SerialPort reads and sets the modem lines with the TIOCMGET and
 * TIOCMSET ioctls, which a pseudo-terminal refuses with ENOTTY; this answers those two from a
 * stored value instead, so that a pty can stand in for the adapter. Every other ioctl, and these
 * two on a real port, go to the C library unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (real_ioctl == 0)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && arg != 0) {
        if (request == TIOCMGET) {
            *(int *)arg = modem_lines;
            return 0;
        }
        if (request == TIOCMSET) {
            modem_lines = *(int *)arg;
            return 0;
        }
    }
    return result;
}
