/* Stand-in for a serial port's modem lines, preloaded with LD_PRELOAD under Mono.
 * A pseudo-terminal has no modem lines and refuses TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC,
 * which SerialPort.Open uses to set DTR and RTS. On a terminal this answers those four as a
 * serial port whose lines are not wired would: the lines set are remembered and read back.
 * Every other request goes to the real ioctl. Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines;

int ioctl(int fd, unsigned long request, ...) {
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (isatty(fd)) {
        switch (request) {
        case TIOCMGET: *(int *)arg = lines; return 0;
        case TIOCMSET: lines = *(int *)arg; return 0;
        case TIOCMBIS: lines |= *(int *)arg; return 0;
        case TIOCMBIC: lines &= ~*(int *)arg; return 0;
        }
    }
    static int (*real_ioctl)(int, unsigned long, void *);
    if (!real_ioctl) {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    return real_ioctl(fd, request, arg);
}
