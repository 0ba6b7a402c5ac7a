/* Stand-in for the modem lines (DTR, RTS, CTS...) of a serial port on a pseudo-terminal, which has
   none: Mono's SerialPort.Open sets them and fails there. Loaded with LD_PRELOAD, it lets the
   TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls succeed when the device refuses them (no lines set);
   every other ioctl goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
