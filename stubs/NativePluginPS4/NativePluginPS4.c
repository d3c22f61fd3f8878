/* Stand-in for NativePluginPS4, the console plug-in that src/PS4Signaling imports: SceNet calls run
 * over this machine's IPv4 sockets, module loading always succeeds and NP signaling is kept in
 * memory, every connection reaching 127.0.0.1. Errors are negative (-errno for sockets).
 * Build: gcc -shared -fPIC -o libNativePluginPS4.so NativePluginPS4.c */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>

#define SCE_NET_AF_INET 2
#define SCE_NET_SOCK_STREAM 1
#define SCE_NET_SOCK_DGRAM 2
#define SCE_NET_SOCK_DGRAM_P2P 6
#define SCE_NET_SOCK_STREAM_P2P 10
#define SCE_NP_PORT 3658

/* SceNet sockaddr_in: len, family, port and address in network order, 8 bytes of padding. */
typedef struct { uint8_t len, family; uint16_t port; uint32_t addr; uint8_t zero[8]; } SceSockaddrIn;
_Static_assert(sizeof(SceSockaddrIn) == 16, "SceNet sockaddr is 16 bytes");

static int sce_to_linux(const void *addr, uint32_t addrlen, struct sockaddr_in *out)
{
    const SceSockaddrIn *in = addr;
    if (in == NULL || addrlen < 8 || in->family != SCE_NET_AF_INET)
        return -EINVAL;
    memset(out, 0, sizeof *out);
    out->sin_family = AF_INET;
    out->sin_port = in->port;
    out->sin_addr.s_addr = in->addr;
    return 0;
}

int SceNetSocket(const char *name, int family, int type, int protocol)
{
    int t;
    (void)name; (void)protocol;
    if (family != SCE_NET_AF_INET)
        return -EAFNOSUPPORT;
    if (type == SCE_NET_SOCK_DGRAM || type == SCE_NET_SOCK_DGRAM_P2P)
        t = SOCK_DGRAM;
    else if (type == SCE_NET_SOCK_STREAM || type == SCE_NET_SOCK_STREAM_P2P)
        t = SOCK_STREAM;
    else
        return -EPROTONOSUPPORT;
    int s = socket(AF_INET, t, 0);
    return s < 0 ? -errno : s;
}

int SceNetSocketClose(int s) { return close(s) < 0 ? -errno : 0; }

uint16_t SceNetHtons(uint16_t host16) { return htons(host16); }

int SceNetBind(int s, const void *addr, uint32_t addrlen)
{
    struct sockaddr_in sa;
    int rv = sce_to_linux(addr, addrlen, &sa);
    if (rv < 0)
        return rv;
    return bind(s, (struct sockaddr *)&sa, sizeof sa) < 0 ? -errno : 0;
}

/* Flags use SceNet values and are not translated; calls run blocking. Send returns the byte count. */
int SceNetSend(int s, const void *buf, int len, int flags)
{
    (void)flags;
    ssize_t n = send(s, buf, (size_t)len, 0);
    return n < 0 ? -errno : (int)n;
}

int SceNetSendto(int s, const void *buf, int len, int flags, const void *addr, uint32_t addrlen)
{
    struct sockaddr_in sa;
    int rv = sce_to_linux(addr, addrlen, &sa);
    (void)flags;
    if (rv < 0)
        return rv;
    ssize_t n = sendto(s, buf, (size_t)len, 0, (struct sockaddr *)&sa, sizeof sa);
    return n < 0 ? -errno : (int)n;
}

/* Receive into a per-thread buffer the caller reads len bytes from; bytes past what arrived are
 * zero. Streams wait for all len bytes; 0 is success, a closed stream is -ECONNRESET. */
static __thread uint8_t *rbuf;
static __thread size_t rcap;

static int recv_common(int s, void **out, int len, struct sockaddr_in *from, socklen_t *fromlen)
{
    int type = 0;
    socklen_t tl = sizeof type;
    *out = NULL;
    if (len < 0)
        return -EINVAL;
    if ((size_t)len > rcap || rbuf == NULL)
    {
        uint8_t *nb = realloc(rbuf, len ? (size_t)len : 1);
        if (nb == NULL)
            return -ENOMEM;
        rbuf = nb;
        rcap = len ? (size_t)len : 1;
    }
    ssize_t n = recvfrom(s, rbuf, (size_t)len, MSG_WAITALL, (struct sockaddr *)from, fromlen);
    if (n < 0)
        return -errno;
    getsockopt(s, SOL_SOCKET, SO_TYPE, &type, &tl);
    if (n < len && type == SOCK_STREAM)
        return -ECONNRESET;
    memset(rbuf + n, 0, (size_t)(len - n));
    *out = rbuf;
    return 0;
}

int SceNetRecv(int s, void **buf, int len, int flags)
{
    (void)flags;
    return recv_common(s, buf, len, NULL, NULL);
}

int SceNetRecvfrom(int s, void **buf, int len, int flags, void *addr, uint32_t addrlen)
{
    struct sockaddr_in from;
    socklen_t fl = sizeof from;
    (void)flags;
    memset(&from, 0, sizeof from);
    int rv = recv_common(s, buf, len, &from, &fl);
    if (rv == 0 && addr != NULL && addrlen >= 8)
    {
        SceSockaddrIn in;
        memset(&in, 0, sizeof in);
        in.len = sizeof in;
        in.family = SCE_NET_AF_INET;
        in.port = from.sin_port;
        in.addr = from.sin_addr.s_addr;
        memcpy(addr, &in, addrlen < sizeof in ? addrlen : sizeof in);
    }
    return rv;
}

int SceSysmoduleLoadModule(int16_t id) { (void)id; return 0; }
int SceSysmoduleUnloadModule(int16_t id) { (void)id; return 0; }

/* ---- NP signaling, in memory ---- */
#define ERR_NOT_INIT (-1)
#define ERR_ALREADY_INIT (-2)
#define ERR_BAD_ARG (-3)
#define ERR_NO_CTX (-4)
#define ERR_NO_CONN (-5)
#define ERR_FULL (-6)
#define MAX_CTX 8
#define MAX_CONN 64
#define EVENT_DEAD 0
#define EVENT_ESTABLISHED 1
#define STATUS_ACTIVE 2
#define NAT_TYPE_1 1

typedef void (*SignalingHandler)(uint32_t ctxId, uint32_t subjectId, int32_t event, int32_t errorCode, void *arg);
typedef struct { uint64_t accountId; int32_t platform; } SceNpPeerAddressA;
typedef struct { uint64_t size; uint32_t localAddr, mappedAddr; int32_t natStatus; } SceNpSignalingNetInfo;
_Static_assert(sizeof(SceNpPeerAddressA) == 16 && sizeof(SceNpSignalingNetInfo) == 24, "C# layouts");

static struct { uint32_t id; SignalingHandler handler; } ctxs[MAX_CTX];
static struct { uint32_t id, ctxId; SceNpPeerAddressA peer; } conns[MAX_CONN];
static uint32_t nextId = 1;
static int initialized;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find_ctx(uint32_t id)
{
    for (int i = 0; id != 0 && i < MAX_CTX; i++)
        if (ctxs[i].id == id)
            return i;
    return -1;
}

static int find_conn(uint32_t ctxId, uint32_t id)
{
    for (int i = 0; id != 0 && i < MAX_CONN; i++)
        if (conns[i].id == id && conns[i].ctxId == ctxId)
            return i;
    return -1;
}

int SceNpSignalingInitialize(int poolSize, int threadPriority, int cpuAffinityMask, int threadStackSize)
{
    (void)poolSize; (void)threadPriority; (void)cpuAffinityMask; (void)threadStackSize;
    pthread_mutex_lock(&lock);
    int rv = initialized ? ERR_ALREADY_INIT : 0;
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return rv;
}

void SceNpSignalingTerminate(void)
{
    pthread_mutex_lock(&lock);
    memset(ctxs, 0, sizeof ctxs);
    memset(conns, 0, sizeof conns);
    initialized = 0;
    pthread_mutex_unlock(&lock);
}

int SceNpSignalingCreateContextA(int userId, SignalingHandler handler, uint32_t *ctxId)
{
    int rv = ERR_FULL;
    (void)userId;
    if (ctxId == NULL)
        return ERR_BAD_ARG;
    pthread_mutex_lock(&lock);
    int i;
    for (i = 0; i < MAX_CTX && ctxs[i].id != 0; i++) {}
    if (!initialized)
        rv = ERR_NOT_INIT;
    else if (i < MAX_CTX)
    {
        ctxs[i].id = *ctxId = nextId++;
        ctxs[i].handler = handler;
        rv = 0;
    }
    pthread_mutex_unlock(&lock);
    return rv;
}

int SceNpSignalingDeleteContext(uint32_t ctxId)
{
    pthread_mutex_lock(&lock);
    int i = find_ctx(ctxId);
    if (i >= 0)
    {
        memset(&ctxs[i], 0, sizeof ctxs[i]);
        for (int c = 0; c < MAX_CONN; c++)
            if (conns[c].ctxId == ctxId)
                memset(&conns[c], 0, sizeof conns[c]);
    }
    pthread_mutex_unlock(&lock);
    return i < 0 ? ERR_NO_CTX : 0;
}

/* The handler runs on the calling thread, after the lock is released. */
int SceNpSignalingActivateConnectionA(uint32_t ctxId, const SceNpPeerAddressA *peer, uint32_t *connId)
{
    SignalingHandler handler = NULL;
    uint32_t id = 0;
    int rv = ERR_FULL, c;
    if (peer == NULL || connId == NULL)
        return ERR_BAD_ARG;
    pthread_mutex_lock(&lock);
    int i = find_ctx(ctxId);
    for (c = 0; c < MAX_CONN && conns[c].id != 0; c++) {}
    if (i < 0)
        rv = ERR_NO_CTX;
    else if (c < MAX_CONN)
    {
        conns[c].id = id = *connId = nextId++;
        conns[c].ctxId = ctxId;
        conns[c].peer = *peer;
        handler = ctxs[i].handler;
        rv = 0;
    }
    pthread_mutex_unlock(&lock);
    if (handler != NULL)
        handler(ctxId, id, EVENT_ESTABLISHED, 0, NULL);
    return rv;
}

int SceNpSignalingTerminateConnection(uint32_t ctxId, uint32_t connId)
{
    SignalingHandler handler = NULL;
    pthread_mutex_lock(&lock);
    int i = find_ctx(ctxId), c = find_conn(ctxId, connId);
    if (i >= 0 && c >= 0)
    {
        memset(&conns[c], 0, sizeof conns[c]);
        handler = ctxs[i].handler;
    }
    pthread_mutex_unlock(&lock);
    if (i < 0)
        return ERR_NO_CTX;
    if (c < 0)
        return ERR_NO_CONN;
    if (handler != NULL)
        handler(ctxId, connId, EVENT_DEAD, 0, NULL);
    return 0;
}

/* peerAddr and peerPort are in network order. */
int SceNpSignalingGetConnectionStatus(uint32_t ctxId, uint32_t connId, int32_t *status, uint32_t *peerAddr, uint16_t *peerPort)
{
    pthread_mutex_lock(&lock);
    int i = find_ctx(ctxId), c = find_conn(ctxId, connId);
    pthread_mutex_unlock(&lock);
    if (i < 0)
        return ERR_NO_CTX;
    if (c < 0)
        return ERR_NO_CONN;
    if (status != NULL)
        *status = STATUS_ACTIVE;
    if (peerAddr != NULL)
        *peerAddr = htonl(INADDR_LOOPBACK);
    if (peerPort != NULL)
        *peerPort = htons(SCE_NP_PORT);
    return 0;
}

int SceNpSignalingGetLocalNetInfo(uint32_t ctxId, SceNpSignalingNetInfo *info)
{
    pthread_mutex_lock(&lock);
    int i = find_ctx(ctxId);
    pthread_mutex_unlock(&lock);
    if (i < 0)
        return ERR_NO_CTX;
    if (info == NULL)
        return ERR_BAD_ARG;
    info->size = sizeof *info;
    info->localAddr = info->mappedAddr = htonl(INADDR_LOOPBACK);
    info->natStatus = NAT_TYPE_1;
    return 0;
}
