/*
 * Part of the device stand-in, not of the program: an LD_PRELOAD library that lets Mono's
 * SerialPort open the stand-in's pseudo-terminal. A pty has no modem lines, so the modem-line
 * ioctls that SerialPort makes on opening fail there; on a pty slave this library answers them as
 * done, with no line set. Every other call goes to the real ioctl unchanged.
 * Build: gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int is_pty_slave(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have the major device numbers 136 to 143. */
    return 0 == fstat(fd, &st) && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (-1 == result && is_pty_slave(fd) &&
        (TIOCMGET == request || TIOCMSET == request || TIOCMBIS == request || TIOCMBIC == request))
    {
        if (TIOCMGET == request) *(int *)arg = 0;
        return 0;
    }
    return result;
}
