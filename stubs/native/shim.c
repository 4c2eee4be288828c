/* Stand-in for libshim's idle time: seconds since the last input on any terminal, read as the
 * newest access time of the terminals in /dev/pts and /dev/tty[0-9], as `w` reckons idle time; 0 when there is none. */
#include <glob.h>
#include <sys/stat.h>
#include <time.h>

int shim_get_system_idle_time(void)
{
    time_t newest = 0;
    const char *patterns[] = {"/dev/pts/[0-9]*", "/dev/tty[0-9]*"};
    for (int p = 0; p < 2; p++) {
        glob_t found;
        if (glob(patterns[p], 0, NULL, &found) != 0)
            continue;
        for (size_t i = 0; i < found.gl_pathc; i++) {
            struct stat st;
            if (stat(found.gl_pathv[i], &st) == 0 && st.st_atime > newest)
                newest = st.st_atime;
        }
        globfree(&found);
    }
    time_t now = time(NULL);
    return newest == 0 || newest > now ? 0 : (int) (now - newest);
}
