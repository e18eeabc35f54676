/* Stand-in for the vendor's TicketApiDLL.dll (src/ElbeMex.TicketAPI/NativeMethods.cs): a table of handles, each
 * holding its current ticket. _TcktApi_Initialize gives a new handle; getTicket gives the handle's ticket (issuing an
 * authenticated one when it has none or only an unauthenticated one); getNewTicket replaces it; getTicketNoAuth gives
 * the current ticket without authenticating (issuing an unauthenticated one when there is none); destroyTicket removes
 * it; _TcktApi_GetGAVersion gives a version per component type. A failing call returns its failure value and leaves an
 * error code (per calling thread, as GetLastError) that getLastError / getErrorDescription report.
 * A ticket is 64 hex digits from /dev/urandom. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MAX_HANDLES 1024
#define TICKET_LEN 64

enum {
    TCK_OK = 0,
    TCK_ERR_INVALID_HANDLE = 101,
    TCK_ERR_BUFFER_TOO_SMALL = 102,
    TCK_ERR_NO_TICKET = 103,
    TCK_ERR_UNKNOWN_COMPONENT = 104,
    TCK_ERR_TOO_MANY_HANDLES = 105,
    TCK_ERR_RANDOM = 106
};

struct session { uint32_t handle; int has_ticket; int authenticated; char ticket[TICKET_LEN + 1]; };

static struct session sessions[MAX_HANDLES];
static uint32_t next_handle = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread uint32_t last_error;

/* GA component type -> version (major << 16 | minor << 8 | build) */
static const uint32_t ga_versions[] = { 0x00050200, 0x00030100, 0x00020004 };

static uint32_t fail(uint32_t code, uint32_t result) { last_error = code; return result; }

static struct session *find(uint32_t handle)
{
    for (int i = 0; handle != 0 && i < MAX_HANDLES; i++)
        if (sessions[i].handle == handle) return &sessions[i];
    return NULL;
}

static int issue(struct session *s, int authenticated)
{
    unsigned char raw[TICKET_LEN / 2];
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f) return 0;
    size_t n = fread(raw, 1, sizeof raw, f);
    fclose(f);
    if (n != sizeof raw) return 0;
    for (size_t i = 0; i < sizeof raw; i++) sprintf(s->ticket + 2 * i, "%02X", raw[i]);
    s->has_ticket = 1;
    s->authenticated = authenticated;
    return 1;
}

static uint32_t copy_out(const char *text, char *buf, uint32_t size, uint32_t *used)
{
    uint32_t len = (uint32_t)strlen(text);
    if (used) *used = len + 1;
    if (!buf || size < len + 1) return fail(TCK_ERR_BUFFER_TOO_SMALL, TCK_ERR_BUFFER_TOO_SMALL);
    memcpy(buf, text, len + 1);
    return TCK_OK;
}

/* mode 0 = getTicket, 1 = getNewTicket, 2 = getTicketNoAuth */
static uint32_t get_ticket(uint32_t handle, char *buf, uint32_t size, uint32_t *used, int mode)
{
    char copy[TICKET_LEN + 1];
    pthread_mutex_lock(&lock);
    struct session *s = find(handle);
    if (!s) { pthread_mutex_unlock(&lock); return fail(TCK_ERR_INVALID_HANDLE, TCK_ERR_INVALID_HANDLE); }
    int ok = 1;
    if (mode == 1 || (mode == 0 && !(s->has_ticket && s->authenticated))) ok = issue(s, 1);
    else if (mode == 2 && !s->has_ticket) ok = issue(s, 0);
    memcpy(copy, s->ticket, sizeof copy);
    pthread_mutex_unlock(&lock);
    if (!ok) return fail(TCK_ERR_RANDOM, TCK_ERR_RANDOM);
    return copy_out(copy, buf, size, used);
}

uint32_t _TcktApi_Initialize(void)
{
    uint32_t handle = 0;
    pthread_mutex_lock(&lock);
    struct session *s = find(0);
    for (int i = 0; !s && i < MAX_HANDLES; i++) if (sessions[i].handle == 0) s = &sessions[i];
    if (s) {
        memset(s, 0, sizeof *s);
        handle = s->handle = next_handle++;
        if (next_handle == 0) next_handle = 1;
    }
    pthread_mutex_unlock(&lock);
    return handle ? handle : fail(TCK_ERR_TOO_MANY_HANDLES, 0);
}

void _TcktApi_Finalize(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    struct session *s = find(handle);
    if (s) memset(s, 0, sizeof *s);
    pthread_mutex_unlock(&lock);
    if (!s) fail(TCK_ERR_INVALID_HANDLE, 0);
}

uint32_t _TcktApi_getTicket(uint32_t h, char *buf, uint32_t size, uint32_t *used) { return get_ticket(h, buf, size, used, 0); }
uint32_t _TcktApi_getNewTicket(uint32_t h, char *buf, uint32_t size, uint32_t *used) { return get_ticket(h, buf, size, used, 1); }
uint32_t _TcktApi_getTicketNoAuth(uint32_t h, char *buf, uint32_t size, uint32_t *used) { return get_ticket(h, buf, size, used, 2); }

uint32_t _TcktApi_destroyTicket(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    struct session *s = find(handle);
    uint32_t rc = !s ? TCK_ERR_INVALID_HANDLE : !s->has_ticket ? TCK_ERR_NO_TICKET : TCK_OK;
    if (rc == TCK_OK) { s->has_ticket = 0; s->authenticated = 0; memset(s->ticket, 0, sizeof s->ticket); }
    pthread_mutex_unlock(&lock);
    return rc == TCK_OK ? TCK_OK : fail(rc, rc);
}

uint32_t _TcktApi_GetGAVersion(uint32_t handle, uint32_t component)
{
    pthread_mutex_lock(&lock);
    struct session *s = find(handle);
    pthread_mutex_unlock(&lock);
    if (!s) return fail(TCK_ERR_INVALID_HANDLE, 0);
    if (component >= sizeof ga_versions / sizeof ga_versions[0]) return fail(TCK_ERR_UNKNOWN_COMPONENT, 0);
    return ga_versions[component];
}

uint32_t getLastError(uint32_t handle)
{
    (void)handle;
    return last_error;
}

uint32_t getErrorDescription(uint32_t handle, uint32_t code, char *buf, uint32_t size, uint32_t *used)
{
    (void)handle;
    const char *text;
    switch (code) {
    case TCK_OK: text = "No error"; break;
    case TCK_ERR_INVALID_HANDLE: text = "Invalid Ticket API handle"; break;
    case TCK_ERR_BUFFER_TOO_SMALL: text = "Buffer too small"; break;
    case TCK_ERR_NO_TICKET: text = "No ticket to destroy"; break;
    case TCK_ERR_UNKNOWN_COMPONENT: text = "Unknown GA component type"; break;
    case TCK_ERR_TOO_MANY_HANDLES: text = "Too many Ticket API handles"; break;
    case TCK_ERR_RANDOM: text = "Could not generate a ticket"; break;
    default: text = "Unknown error"; break;
    }
    return copy_out(text, buf, size, used);
}
