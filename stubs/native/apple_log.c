/* Stand-in for the macOS unified-log bridge (libeldemex_apple_log) that AslLog calls: each message
 * goes to syslog under the identity "client_daemon". The level is the client's LogLevel
 * (0 Debug .. 4 Fatal). */
#include <syslog.h>

void unified_log(int level, const char *message)
{
    static const int priorities[] = {LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERR, LOG_CRIT};
    static int opened;
    if (!opened) {
        openlog("client_daemon", LOG_PID, LOG_USER);
        opened = 1;
    }
    syslog(priorities[level >= 0 && level <= 4 ? level : 4], "%s", message ? message : "");
}
