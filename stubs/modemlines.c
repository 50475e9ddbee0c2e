/* Stand-in for a USB serial adapter's modem lines, preloaded (LD_PRELOAD) into the client.
 * A pseudo-terminal has no modem lines, so Mono's SerialPort.Open fails when it sets RTS (ENOTTY).
 * Where the device refuses them, TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC act on lines kept here. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == 0)
        return 0;
    switch (request) {
    case TIOCMGET: *(int *)argument = lines; return 0;
    case TIOCMSET: lines = *(int *)argument; return 0;
    case TIOCMBIS: lines |= *(int *)argument; return 0;
    case TIOCMBIC: lines &= ~*(int *)argument; return 0;
    }
    return result;
}
