/* Stand-in for the modem lines (DTR, RTS, CTS...) of a serial port on a pseudo-terminal, which has
   none: Mono's SerialPort.Open sets them and fails there. Loaded with LD_PRELOAD, it lets the
   TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls succeed when the device refuses them (no lines set);
   every other ioctl goes to the C library unchanged. It also keeps the output queue of a pty from
   being flushed (see tcflush below). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>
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

/* The USB hub takes each frame off the port at once, but a pty keeps it until the stand-in unit
   reads it; Mono's DiscardOutBuffer (tcflush TCOFLUSH, before each frame the program sends) would
   drop a frame that the unit has not read yet. On a pty the output queue is left as it is. */
int tcflush(int fd, int queue)
{
    static int (*real_tcflush)(int, int);
    const char *name = ttyname(fd);
    if (!real_tcflush)
        real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    if (queue == TCOFLUSH && name && strncmp(name, "/dev/pts/", 9) == 0)
        return 0;
    return real_tcflush(fd, queue);
}
