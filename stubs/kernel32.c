/*
 * Stand-in for Windows' kernel32.dll with Sleep, the one kernel32 call that Module1's jobs make.
 * stubs.targets builds it with gcc into kernel32.dll.so beside the program.
 */
#include <time.h>

void Sleep(unsigned int milliseconds)
{
    struct timespec wait = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L };
    nanosleep(&wait, NULL);
}
