/* Stand-in for the modem-control lines a pseudo-terminal lacks: an LD_PRELOAD library. Mono's
 * SerialPort sets DTR and RTS when it opens a port, and a Linux pty refuses those ioctls
 * (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC: "Inappropriate ioctl for device"), so a port joined by
 * socat to a TCP stand-in would not open. On a pty, and only there, these four succeed, and
 * TIOCMGET reports the lines up; everything else goes to the real ioctl. What is written to a pty
 * counts as sent, as on a UART, where it is in the chip's FIFO: a flush of the output queue there
 * (SerialPort.DiscardOutBuffer) is left out, so a command written just before it still goes out. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int is_pty(int fd)
{
    char link[64], target[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, target, sizeof target - 1);
    return n > 0 && (target[n] = 0, strncmp(target, "/dev/pts/", 9) == 0);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int saved = errno;
    int result = real_ioctl(fd, request, arg);
    if (result < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && is_pty(fd))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        errno = saved;
        return 0;
    }
    return result;
}

int tcflush(int fd, int queue)
{
    static int (*real_tcflush)(int, int);
    if (!real_tcflush)
        real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    if (queue != TCIFLUSH && is_pty(fd))
    {
        if (queue == TCOFLUSH)
            return 0;
        queue = TCIFLUSH;
    }
    return real_tcflush(fd, queue);
}
