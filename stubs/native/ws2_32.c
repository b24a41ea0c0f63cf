/*
 * Stand-in for ws2_32.dll (Windows Sockets), for Mono on Linux (the spikes'
 * .config maps ws2_32.dll to this libws2_32.so with a dllmap). Only the
 * function the Neutro code calls through P/Invoke:
 *   closesocket                src/Spikes/tests/SpikeZMQWrongSocketHandler.cs
 * A socket is a file descriptor. As set by the called function, Mono gives
 * errno to Marshal.GetLastWin32Error(), so errno is the WSA error number.
 */
#include <errno.h>
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

#define SOCKET_ERROR (-1)
#define WSAENOTSOCK 10038

int closesocket(intptr_t s)
{
    struct stat st;
    if (fstat((int)s, &st) < 0 || !S_ISSOCK(st.st_mode) || close((int)s) < 0) {
        errno = WSAENOTSOCK;
        return SOCKET_ERROR;
    }
    errno = 0;
    return 0;
}
