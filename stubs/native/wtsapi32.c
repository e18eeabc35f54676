/* Stands in for wtsapi32.dll (Windows Terminal Services), which exists only on Windows: WTSOpenServer,
 * WTSCloseServer, WTSEnumerateSessions(A), WTSQuerySessionInformation(A) and WTSFreeMemory, ANSI strings.
 * A session here is a POSIX session of this machine's processes (its id is the session id, as .NET's
 * Process.SessionId reports it off Windows); its user is the owner of its leader (or of its first process when the
 * leader has ended); its domain is the machine name; its WinStation is "Console" on a virtual console, "pts#N" on
 * a pseudo-terminal, "Services" without a terminal (state WTSDisconnected, as Windows' session 0). Only the local
 * server can be opened. */
#include <ctype.h>
#include <dirent.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define WTS_CURRENT_SESSION ((uint32_t)-1)
enum { WTSActive = 0, WTSDisconnected = 4 };
enum { WTSSessionId = 4, WTSUserName = 5, WTSWinStationName = 6, WTSDomainName = 7, WTSConnectState = 8 };

typedef struct { uint32_t SessionId; char *pWinStationName; int32_t State; } WTS_SESSION_INFOA;

typedef struct { int sid; int leader_alive; uid_t uid; int tty_nr; } SESSION;

static char local_server;

/* pid's session, terminal and owner from /proc/<pid>/stat; 0 on failure */
static int read_stat(long pid, int *sid, int *tty_nr, uid_t *uid)
{
    char path[64], buf[1024], *p;
    FILE *f;
    struct stat st;
    size_t n;
    snprintf(path, sizeof path, "/proc/%ld/stat", pid);
    if (!(f = fopen(path, "r"))) return 0;
    n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    if (!(p = strrchr(buf, ')'))) return 0; /* the command name may hold spaces and ')' */
    if (sscanf(p + 1, " %*c %*d %*d %d %d", sid, tty_nr) != 2) return 0;
    snprintf(path, sizeof path, "/proc/%ld", pid);
    if (stat(path, &st) != 0) return 0;
    *uid = st.st_uid;
    return 1;
}

/* All sessions, by session id; *count set. Caller frees. */
static SESSION *list_sessions(size_t *count)
{
    DIR *proc = opendir("/proc");
    struct dirent *e;
    SESSION *s = NULL;
    size_t n = 0, cap = 0, i;
    *count = 0;
    if (!proc) return NULL;
    while ((e = readdir(proc)) != NULL) {
        long pid;
        int sid, tty;
        uid_t uid;
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        pid = strtol(e->d_name, NULL, 10);
        if (!read_stat(pid, &sid, &tty, &uid) || sid <= 0) continue; /* sid 0: the kernel's own threads */
        for (i = 0; i < n && s[i].sid != sid; i++) {}
        if (i == n) {
            if (n == cap) {
                SESSION *m = realloc(s, (cap = cap ? cap * 2 : 64) * sizeof *s);
                if (!m) break;
                s = m;
            }
            s[n].sid = sid; s[n].leader_alive = 0; s[n].uid = uid; s[n].tty_nr = tty;
            n++;
        }
        if (pid == sid) { s[i].leader_alive = 1; s[i].uid = uid; s[i].tty_nr = tty; }
    }
    closedir(proc);
    *count = n;
    return s;
}

static int find_session(int sid, SESSION *out)
{
    size_t n, i;
    SESSION *s = list_sessions(&n);
    int found = 0;
    for (i = 0; i < n; i++)
        if (s[i].sid == sid) { *out = s[i]; found = 1; break; }
    free(s);
    return found;
}

static void winstation_name(const SESSION *s, char *out, size_t size)
{
    unsigned major = ((unsigned)s->tty_nr >> 8) & 0xfff;
    unsigned minor = ((unsigned)s->tty_nr & 0xff) | (((unsigned)s->tty_nr >> 12) & 0xfff00);
    if (s->tty_nr == 0) snprintf(out, size, "Services");
    else if (major == 4 && minor >= 1 && minor <= 63) snprintf(out, size, "Console");
    else if (major >= 136 && major <= 143) snprintf(out, size, "pts#%u", (major - 136) * 256 + minor);
    else snprintf(out, size, "tty#%u.%u", major, minor);
}

static void machine_name(char *out, size_t size)
{
    char *dot;
    if (gethostname(out, size) != 0) { snprintf(out, size, "localhost"); return; }
    out[size - 1] = 0;
    if ((dot = strchr(out, '.')) != NULL) *dot = 0;
}

void *WTSOpenServer(const char *pServerName)
{
    char host[256];
    machine_name(host, sizeof host);
    if (pServerName == NULL || pServerName[0] == 0 || strcasecmp(pServerName, host) == 0
        || strcasecmp(pServerName, "localhost") == 0 || strcmp(pServerName, ".") == 0)
        return &local_server;
    return NULL;
}
void *WTSOpenServerA(const char *pServerName) { return WTSOpenServer(pServerName); }

void WTSCloseServer(void *hServer) { (void)hServer; }

int WTSEnumerateSessions(void *hServer, uint32_t Reserved, uint32_t Version, WTS_SESSION_INFOA **ppSessionInfo, uint32_t *pCount)
{
    size_t n, i, names = 0;
    SESSION *s;
    WTS_SESSION_INFOA *info;
    char *text;
    if ((hServer != NULL && hServer != &local_server) || Reserved != 0 || Version != 1 || !ppSessionInfo || !pCount) return 0;
    s = list_sessions(&n);
    /* one block, freed by one WTSFreeMemory: the rows, then their names */
    info = malloc(n * sizeof *info + n * 32 + 1);
    if (!info) { free(s); return 0; }
    text = (char *)(info + n);
    for (i = 0; i < n; i++) {
        info[i].SessionId = (uint32_t)s[i].sid;
        info[i].State = s[i].tty_nr ? WTSActive : WTSDisconnected;
        info[i].pWinStationName = text + names;
        winstation_name(&s[i], text + names, 32);
        names += 32;
    }
    free(s);
    *ppSessionInfo = info;
    *pCount = (uint32_t)n;
    return 1;
}
int WTSEnumerateSessionsA(void *h, uint32_t r, uint32_t v, WTS_SESSION_INFOA **pp, uint32_t *c) { return WTSEnumerateSessions(h, r, v, pp, c); }

int WTSQuerySessionInformation(void *hServer, uint32_t SessionId, int WTSInfoClass, char **ppBuffer, uint32_t *pBytesReturned)
{
    SESSION s;
    char text[256];
    int sid = SessionId == WTS_CURRENT_SESSION ? (int)getsid(0) : (int)SessionId;
    if (!ppBuffer || !pBytesReturned) return 0;
    *ppBuffer = NULL;
    *pBytesReturned = 0;
    if ((hServer != NULL && hServer != &local_server) || !find_session(sid, &s)) return 0;
    if (WTSInfoClass == WTSSessionId || WTSInfoClass == WTSConnectState) {
        uint32_t value = WTSInfoClass == WTSSessionId ? (uint32_t)sid : (uint32_t)(s.tty_nr ? WTSActive : WTSDisconnected);
        if (!(*ppBuffer = malloc(sizeof value))) return 0;
        memcpy(*ppBuffer, &value, sizeof value);
        *pBytesReturned = sizeof value;
        return 1;
    }
    if (WTSInfoClass == WTSUserName) {
        struct passwd *pw = getpwuid(s.uid);
        if (pw) snprintf(text, sizeof text, "%s", pw->pw_name); else snprintf(text, sizeof text, "%u", (unsigned)s.uid);
    } else if (WTSInfoClass == WTSWinStationName) {
        winstation_name(&s, text, sizeof text);
    } else if (WTSInfoClass == WTSDomainName) {
        machine_name(text, sizeof text);
    } else {
        return 0; /* an information class this stand-in does not keep */
    }
    if (!(*ppBuffer = strdup(text))) return 0;
    *pBytesReturned = (uint32_t)strlen(text) + 1;
    return 1;
}
int WTSQuerySessionInformationA(void *h, uint32_t id, int c, char **pp, uint32_t *b) { return WTSQuerySessionInformation(h, id, c, pp, b); }

void WTSFreeMemory(void *pMemory) { free(pMemory); }
