/* Shim for running the program against a pseudo-terminal, not part of the program: Mono's
 * SerialPort.Open reads and sets the modem lines, which a pty refuses with ENOTTY. Loaded with
 * LD_PRELOAD, it lets TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed (no lines set) where the
 * real call says ENOTTY, and changes nothing else. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET) *(int *)arg = 0;
		return 0;
	}
	return result;
}
