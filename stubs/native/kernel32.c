/* Stands in for kernel32.dll's WTSGetActiveConsoleSessionId, which exists only on Windows: the session (a POSIX
 * session, as the wtsapi32 stand-in counts them) whose leader runs on a virtual console (/dev/tty1..63), or
 * 0xFFFFFFFF when no session is attached to the console, as Windows answers then. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

uint32_t WTSGetActiveConsoleSessionId(void)
{
    DIR *proc = opendir("/proc");
    struct dirent *e;
    uint32_t found = 0xFFFFFFFFu;
    if (!proc) return found;
    while (found == 0xFFFFFFFFu && (e = readdir(proc)) != NULL) {
        char path[300], buf[1024], *p;
        FILE *f;
        size_t n;
        long pid;
        int sid, tty;
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        pid = strtol(e->d_name, NULL, 10);
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        if (!(f = fopen(path, "r"))) continue;
        n = fread(buf, 1, sizeof buf - 1, f);
        fclose(f);
        buf[n] = 0;
        if (!(p = strrchr(buf, ')')) || sscanf(p + 1, " %*c %*d %*d %d %d", &sid, &tty) != 2) continue;
        if (pid == sid && ((tty >> 8) & 0xfff) == 4 && (tty & 0xff) >= 1 && (tty & 0xff) <= 63) found = (uint32_t)sid;
    }
    closedir(proc);
    return found;
}
