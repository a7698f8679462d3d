/* Stand-in for kernel32.dll's GetDiskFreeSpaceExA, which Download.cs calls and which
   Mono maps to the running process: built into libkernel32.so and loaded with LD_PRELOAD.
   It reports the space of the nearest existing folder at or above the path it is given. */
#include <string.h>
#include <sys/statvfs.h>

int GetDiskFreeSpaceExA(const char *root, long long *available, long long *total, long long *free)
{
    char path[4096];
    struct statvfs st;
    char *slash;

    strncpy(path, root ? root : "", sizeof(path) - 1);
    path[sizeof(path) - 1] = '\0';
    while (statvfs(path[0] ? path : "/", &st) != 0) {
        slash = strrchr(path, '/');
        if (slash == NULL)
            return 0;
        *slash = '\0';
    }
    if (available) *available = (long long)st.f_bavail * st.f_frsize;
    if (total) *total = (long long)st.f_blocks * st.f_frsize;
    if (free) *free = (long long)st.f_bfree * st.f_frsize;
    return 1;
}
