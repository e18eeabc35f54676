/* Stands in for iphlpapi.dll's GetExtendedTcpTable (owner-pid tables, TCP_TABLE_OWNER_PID_*), which exists only on
 * Windows. The rows come from /proc/net/tcp and /proc/net/tcp6; the owning process of each socket is the process
 * holding its inode among its open files (/proc/<pid>/fd). Rows are laid out as the Windows SDK lays out
 * MIB_TCPTABLE_OWNER_PID / MIB_TCP6TABLE_OWNER_PID; addresses and ports in network byte order. */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_NOT_ENOUGH_MEMORY 8u
#define WIN_AF_INET 2u
#define WIN_AF_INET6 23u
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define TCP_TABLE_OWNER_PID_CONNECTIONS 4
#define TCP_TABLE_OWNER_PID_ALL 5
#define MIB_TCP_STATE_LISTEN 2u

typedef struct { uint32_t dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid; } ROW4;
typedef struct {
    uint8_t ucLocalAddr[16]; uint32_t dwLocalScopeId, dwLocalPort;
    uint8_t ucRemoteAddr[16]; uint32_t dwRemoteScopeId, dwRemotePort, dwState, dwOwningPid;
} ROW6;

typedef struct { unsigned long inode; uint32_t pid; } OWNER;
typedef struct { OWNER *items; size_t count, cap; } OWNERS;

/* Linux TCP states 1..11 -> MIB_TCP_STATE */
static const uint32_t state_map[12] = { 0, 5 /*ESTABLISHED*/, 3 /*SYN_SENT*/, 4 /*SYN_RECV*/, 6 /*FIN_WAIT1*/,
    7 /*FIN_WAIT2*/, 11 /*TIME_WAIT*/, 1 /*CLOSE*/, 8 /*CLOSE_WAIT*/, 10 /*LAST_ACK*/, 2 /*LISTEN*/, 9 /*CLOSING*/ };

static void collect_owners(OWNERS *o)
{
    DIR *proc = opendir("/proc");
    struct dirent *p;
    if (!proc) return;
    while ((p = readdir(proc)) != NULL) {
        char path[300], link[64];
        DIR *fds;
        struct dirent *f;
        uint32_t pid = (uint32_t)strtoul(p->d_name, NULL, 10);
        if (pid == 0) continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        if (!(fds = opendir(path))) continue;
        while ((f = readdir(fds)) != NULL) {
            char fd_path[600];
            ssize_t n;
            snprintf(fd_path, sizeof fd_path, "%s/%s", path, f->d_name);
            n = readlink(fd_path, link, sizeof link - 1);
            if (n <= 0) continue;
            link[n] = 0;
            if (strncmp(link, "socket:[", 8) != 0) continue;
            if (o->count == o->cap) {
                size_t cap = o->cap ? o->cap * 2 : 256;
                OWNER *items = realloc(o->items, cap * sizeof *items);
                if (!items) break;
                o->items = items; o->cap = cap;
            }
            o->items[o->count].inode = strtoul(link + 8, NULL, 10);
            o->items[o->count++].pid = pid;
        }
        closedir(fds);
    }
    closedir(proc);
}

static uint32_t owner_of(const OWNERS *o, unsigned long inode)
{
    size_t i;
    if (inode == 0) return 0; /* TIME_WAIT and the like: no process, as Windows reports pid 0 */
    for (i = 0; i < o->count; i++)
        if (o->items[i].inode == inode) return o->items[i].pid;
    return 0;
}

static void parse_addr(const char *hex, uint8_t *out, size_t words)
{
    size_t i;
    for (i = 0; i < words; i++) {
        char word[9];
        uint32_t w;
        memcpy(word, hex + 8 * i, 8); word[8] = 0;
        w = (uint32_t)strtoul(word, NULL, 16); /* /proc prints each 32-bit word of the raw address as a host int */
        memcpy(out + 4 * i, &w, 4);
    }
}

static int wanted(int table_class, uint32_t state)
{
    if (table_class == TCP_TABLE_OWNER_PID_LISTENER) return state == MIB_TCP_STATE_LISTEN;
    if (table_class == TCP_TABLE_OWNER_PID_CONNECTIONS) return state != MIB_TCP_STATE_LISTEN;
    return 1;
}

/* Reads /proc/net/tcp or tcp6 into an array of rows of row_size bytes; returns the row count, or -1. */
static long read_rows(int v6, int table_class, unsigned char **rows_out, size_t row_size)
{
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    OWNERS owners = { 0 };
    char line[512];
    unsigned char *rows = NULL;
    long count = 0, cap = 0;
    *rows_out = NULL;
    if (!f) return 0; /* no such protocol here: an empty table */
    collect_owners(&owners);
    if (!fgets(line, sizeof line, f)) { fclose(f); free(owners.items); return 0; } /* header */
    while (fgets(line, sizeof line, f)) {
        char local[40], remote[40];
        unsigned int lport, rport, st;
        unsigned long inode;
        uint32_t state;
        if (sscanf(line, " %*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                   local, &lport, remote, &rport, &st, &inode) != 6) continue;
        state = st < 12 ? state_map[st] : 1;
        if (!wanted(table_class, state)) continue;
        if (count == cap) {
            long ncap = cap ? cap * 2 : 64;
            unsigned char *n = realloc(rows, (size_t)ncap * row_size);
            if (!n) { free(rows); free(owners.items); fclose(f); return -1; }
            rows = n; cap = ncap;
        }
        if (v6) {
            ROW6 *r = (ROW6 *)(rows + (size_t)count * row_size);
            memset(r, 0, sizeof *r);
            parse_addr(local, r->ucLocalAddr, 4);
            parse_addr(remote, r->ucRemoteAddr, 4);
            r->dwLocalPort = htons((uint16_t)lport);
            r->dwRemotePort = htons((uint16_t)rport);
            r->dwState = state;
            r->dwOwningPid = owner_of(&owners, inode);
        } else {
            ROW4 *r = (ROW4 *)(rows + (size_t)count * row_size);
            memset(r, 0, sizeof *r);
            parse_addr(local, (uint8_t *)&r->dwLocalAddr, 1);
            parse_addr(remote, (uint8_t *)&r->dwRemoteAddr, 1);
            r->dwLocalPort = htons((uint16_t)lport);
            r->dwRemotePort = htons((uint16_t)rport);
            r->dwState = state;
            r->dwOwningPid = owner_of(&owners, inode);
        }
        count++;
    }
    fclose(f);
    free(owners.items);
    *rows_out = rows;
    return count;
}

static int cmp4(const void *a, const void *b)
{
    const ROW4 *x = a, *y = b;
    uint32_t k[4] = { ntohl(x->dwLocalAddr), ntohs((uint16_t)x->dwLocalPort), ntohl(x->dwRemoteAddr), ntohs((uint16_t)x->dwRemotePort) };
    uint32_t l[4] = { ntohl(y->dwLocalAddr), ntohs((uint16_t)y->dwLocalPort), ntohl(y->dwRemoteAddr), ntohs((uint16_t)y->dwRemotePort) };
    int i;
    for (i = 0; i < 4; i++) if (k[i] != l[i]) return k[i] < l[i] ? -1 : 1;
    return 0;
}

static int cmp6(const void *a, const void *b)
{
    const ROW6 *x = a, *y = b;
    int c = memcmp(x->ucLocalAddr, y->ucLocalAddr, 16);
    if (c) return c;
    if (x->dwLocalPort != y->dwLocalPort) return ntohs((uint16_t)x->dwLocalPort) < ntohs((uint16_t)y->dwLocalPort) ? -1 : 1;
    c = memcmp(x->ucRemoteAddr, y->ucRemoteAddr, 16);
    if (c) return c;
    if (x->dwRemotePort != y->dwRemotePort) return ntohs((uint16_t)x->dwRemotePort) < ntohs((uint16_t)y->dwRemotePort) ? -1 : 1;
    return 0;
}

uint32_t GetExtendedTcpTable(void *pTcpTable, uint32_t *pdwSize, int bOrder, uint32_t ulAf, int TableClass, uint32_t Reserved)
{
    int v6 = ulAf == WIN_AF_INET6;
    size_t row_size = v6 ? sizeof(ROW6) : sizeof(ROW4), needed;
    unsigned char *rows;
    long count;
    (void)Reserved;
    if (pdwSize == NULL || (ulAf != WIN_AF_INET && !v6)
        || TableClass < TCP_TABLE_OWNER_PID_LISTENER || TableClass > TCP_TABLE_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;
    count = read_rows(v6, TableClass, &rows, row_size);
    if (count < 0) return ERROR_NOT_ENOUGH_MEMORY;
    /* As the SDK's structure: the count, then at least one (ANYSIZE_ARRAY) row */
    needed = 4 + row_size * (size_t)(count > 0 ? count : 1);
    if (pTcpTable == NULL || *pdwSize < needed) {
        *pdwSize = (uint32_t)needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    if (bOrder && count > 1) qsort(rows, (size_t)count, row_size, v6 ? cmp6 : cmp4);
    memset(pTcpTable, 0, needed);
    *(uint32_t *)pTcpTable = (uint32_t)count;
    if (count > 0) memcpy((unsigned char *)pTcpTable + 4, rows, row_size * (size_t)count);
    *pdwSize = (uint32_t)needed;
    free(rows);
    return NO_ERROR;
}
