/* Stand-in for the Windows system's Kernel32.dll (the host OS): a monotonic clock for
   QueryPerformanceCounter/Frequency, and CloseHandle. Nothing else of kernel32. Handles that the
   ValvoroLib stand-in gives are process ids, so there is nothing to close. */
#include <time.h>

int QueryPerformanceFrequency(long long *freq)
{
    *freq = 1000000000LL;
    return 1;
}

int QueryPerformanceCounter(long long *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

int CloseHandle(void *h)
{
    (void)h;
    return 1;
}
