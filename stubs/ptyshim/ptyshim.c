/*
 * ptyshim: stand-in for the USB serial adapter's modem-control lines.
 *
 * Mono's SerialPort.Open sets DTR and RTS with the modem-control ioctls (TIOCMBIS, TIOCMBIC,
 * TIOCMSET) and reads them back with TIOCMGET. A pseudo terminal, which stands in for the
 * unit's /dev/ttyUSB<n> (socat pty,...,link=/dev/ttyUSB<n>), has no such lines and the kernel
 * answers ENOTTY ("Inappropriate ioctl for device"). Loaded with LD_PRELOAD, this library passes
 * every ioctl to the C library and, when one of those modem-control requests fails with ENOTTY
 * or EINVAL on a terminal, makes it succeed: TIOCMGET reports DTR, RTS, CTS, DSR and CD raised.
 * Nothing else is changed.
 *
 * Build: gcc -shared -fPIC -O2 -o libptyshim.so ptyshim.c -ldl
 * Use:   LD_PRELOAD=/path/to/libptyshim.so mono FirmwareManager.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd))
    {
        switch (request)
        {
        case TIOCMGET:
            if (arg)
                *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
            errno = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            errno = 0;
            return 0;
        }
    }
    return result;
}
