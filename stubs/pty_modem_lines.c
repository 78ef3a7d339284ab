/*
 * Device stand-in, part of the virtual serial lines: an LD_PRELOAD shim for Mono's SerialPort.
 * Mono sets DTR and RTS when it opens a port, which a pseudo-terminal refuses (ENOTTY), so Open
 * fails there. On a terminal that refuses them, TIOCMGET and TIOCMSET succeed here (TIOCMGET reads
 * 0); every other ioctl is left alone.
 * Build: gcc -shared -fPIC -o stubs/pty_modem_lines.so stubs/pty_modem_lines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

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
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET) && isatty(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
