/* Stand-in for the line settings of a real serial port: an LD_PRELOAD library that lets
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a pseudo-terminal, which refuses them with
 * ENOTTY, and lets tcsetattr take 7 data bits there: a pseudo-terminal keeps 8, which glibc
 * reports as EINVAL, so the settings are applied again with 8. Mono makes these calls when Port
 * opens, so without this library the device stand-in's pseudo-terminal cannot be opened. Every
 * other call passes through unchanged.
 * Build: gcc -shared -fPIC -o stubs/libtiocm.so stubs/tiocm.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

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
  if (result < 0 && errno == ENOTTY &&
      (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
  {
    if (request == TIOCMGET)
      *(int *)arg = 0;
    result = 0;
  }
  return result;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
  static int (*real_tcsetattr)(int, int, const struct termios *);
  struct termios eight;
  int result;

  if (!real_tcsetattr)
    real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
  result = real_tcsetattr(fd, optional_actions, termios_p);
  if (result < 0 && errno == EINVAL && (termios_p->c_cflag & CSIZE) != CS8)
  {
    eight = *termios_p;
    eight.c_cflag = (eight.c_cflag & ~CSIZE) | CS8;
    result = real_tcsetattr(fd, optional_actions, &eight);
  }
  return result;
}
