/* Stand-in for two things this machine lacks, preloaded into the programs (LD_PRELOAD):
 *  - a serial port's modem lines: Mono's SerialPort sets DTR/RTS, which a pty refuses; the modem-line
 *    ioctls (TIOCMBIS, TIOCMBIC, TIOCMSET, TIOCMGET) on a pty are answered here with success, the
 *    lines kept per process;
 *  - kernel32's SetThreadExecutionState, the operating system's power request: it keeps the state it
 *    is given and answers the previous one.
 * Build: gcc -shared -fPIC -o stubs/native/libempowershim.so stubs/native/empowershim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int modem_lines;
static unsigned int execution_state;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && isatty(fd) &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
    {
        int *lines = (int *)arg;
        if (request == TIOCMBIS) modem_lines |= *lines;
        else if (request == TIOCMBIC) modem_lines &= ~*lines;
        else if (request == TIOCMSET) modem_lines = *lines;
        else *lines = modem_lines;
        errno = 0;
        return 0;
    }
    return result;
}

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = execution_state;
    execution_state = flags;
    return previous;
}
