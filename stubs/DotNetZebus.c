/*
 * A stand-in for the native message-bus library DotNetZebus.dll, which can't be had here.
 * stubs/DotNetZebus.targets has gcc build it into the output folder of each program that loads
 * it, as DotNetZebus.dll.so, the name the .NET runtime looks for on Linux.
 *
 * It does the bus's own work for real, over TCP: a server (COMM_TYPE 0) listens on
 * SOURCE_ADD:PORT and takes any number of peers, a client (COMM_TYPE 1) connects to
 * SERVER_ADD:PORT, its one peer. One thread for each instance accepts and reads the peers and
 * hands each message to the read callback with the peer's handle, which is the peer's socket.
 * On the wire each message follows its length, 4 bytes in network order, so two writes never
 * arrive as one. The callbacks run with no lock held.
 *
 * RemoveMessage, Restart, MoveNext, PurgeQueue and SetPriority administer the real library's
 * own message store, which is not rebuilt: they answer 0 for a live instance and -1 for none.
 * The multicast section and the purge flag are taken and left unused.
 */
#include <arpa/inet.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

#define INFO_SIZE 2048

typedef int (*zebus_callback)(char *buffer, unsigned len, void *handle);

/* Mirrors tagZMIR_ConfigData field for field: enums are ints, strings char*. */
typedef struct
{
    int m_eCommtype, m_eCommChanel, m_eConcurrencyStrategy, m_eCreationStrategy;
    int m_eSchedulingStrategy, m_eDgramType, m_eImplementationType, m_ePipeType;
    int m_iPortNo;
    char *m_strServerAdd, *m_strSourceAdd, *m_pchMulticastAdd;
    int m_eCompressionType, m_eFragmentationType;
    int m_bIsCompressionEnabled, m_bIsPackingAtDispatchEnabled, m_bIsUnPackingAtRecievalEnabled;
    int m_iPacketSendInterval, m_iPacketCountThreshold, m_iPacketSizeThreshold;
    int m_iSendBufferSize, m_iReceiveBufferSize, m_iKeepAliveSize;
    int m_bIsNoDelayEnabled, m_iNoDelaySize, m_iClientNo;
    int m_eMemoryType, m_eReadWriteImplType, m_eWriteType, m_eReadType;
    int m_iSequenceNo, m_iPriority;
    int m_iQueueCommType, m_iMsgType, m_iDestinationType, m_iQueueActionValue;
    char *m_pchQueueName, *m_pchConnectionName, *m_pchSubscriberName, *m_pchMessageDescriptor;
    int m_eQueueImplementationType;
    unsigned m_uiMod, m_uiResult;
    int m_iTCPQueuedImpl;
    unsigned m_iTCPServerBackLog;
    int m_iACELocalPort;
    int m_priv_bisKeepAliveEnabled;
    int m_priv_activityLogtype;
} tagZMIR_ConfigData;

typedef struct peer
{
    int fd;
    int closed;                 /* closeConnection shut it; the thread closes and frees it */
    char *buf;                  /* bytes read and not yet delivered */
    size_t len, cap;
    struct peer *next;
} peer;

/* Only the instance's thread adds or removes peers; others take the lock to walk the list. */
typedef struct
{
    int listen_fd;              /* -1 for a client */
    peer *peers;
    pthread_mutex_t lock;
    pthread_t thread;
    volatile int stop;
    zebus_callback read_cb, write_cb;
} zebus;

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t')
        s++;
    e = s + strlen(s);
    while (e > s && strchr(" \t\r\n", e[-1]))
        *--e = 0;
    return s;
}

/* Copies the value of key in section into value, as Windows INI files read; -1 if missing. */
static int ini_get(const char *file, const char *section, const char *key, char *value, size_t size)
{
    char line[1024], *s, *e;
    int in_section = 0, found = -1;
    FILE *f = file ? fopen(file, "r") : NULL;
    if (!f)
        return -1;
    while (found < 0 && fgets(line, sizeof line, f))
    {
        s = trim(line);
        if (*s == '[' && (e = strchr(s, ']')))
        {
            *e = 0;
            in_section = !strcasecmp(trim(s + 1), section);
        }
        else if (in_section && *s != ';' && (e = strchr(s, '=')))
        {
            *e = 0;
            if (!strcasecmp(trim(s), key))
                found = snprintf(value, size, "%s", trim(e + 1));
        }
    }
    fclose(f);
    return found;
}

static int ini_int(const char *file, const char *section, const char *key, int fallback)
{
    char value[64], *end;
    long n;
    if (ini_get(file, section, key, value, sizeof value) < 0)
        return fallback;
    n = strtol(value, &end, 10);
    return (*value && !*end) ? (int)n : fallback;
}

/* A socket listening on, or connected to, host:port; -1 on failure. */
static int tcp_socket(const char *host, int port, int listening)
{
    struct addrinfo hints = {0}, *list, *a;
    char service[16];
    int fd = -1, one = 1;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = listening ? AI_PASSIVE : 0;
    snprintf(service, sizeof service, "%d", port);
    if (getaddrinfo(host, service, &hints, &list))
        return -1;
    for (a = list; a && fd < 0; a = a->ai_next)
    {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd < 0)
            continue;
        if (listening)
            setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
        if (listening ? (bind(fd, a->ai_addr, a->ai_addrlen) || listen(fd, SOMAXCONN))
                      : connect(fd, a->ai_addr, a->ai_addrlen))
        {
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(list);
    return fd;
}

static int send_frame(int fd, const char *buffer, unsigned len)
{
    uint32_t n = htonl(len);
    char *frame = malloc(len + 4), *p = frame;
    size_t left = len + 4;
    ssize_t sent = 0;
    memcpy(frame, &n, 4);
    memcpy(frame + 4, buffer, len);
    while (left && (sent = send(fd, p, left, MSG_NOSIGNAL)) > 0)
    {
        p += sent;
        left -= sent;
    }
    free(frame);
    return left ? -1 : (int)len;
}

static void add_peer(zebus *z, int fd)
{
    peer *p = calloc(1, sizeof *p);
    p->fd = fd;
    pthread_mutex_lock(&z->lock);
    p->next = z->peers;
    z->peers = p;
    pthread_mutex_unlock(&z->lock);
}

static void free_peer(peer *p)
{
    close(p->fd);
    free(p->buf);
    free(p);
}

static peer *find_peer(zebus *z, void *handle)
{
    peer *p;
    for (p = z->peers; p && (p->fd != (int)(intptr_t)handle || p->closed); p = p->next)
        ;
    return p;
}

/* Reads what the peer sent and delivers each whole message; 0 once the peer has hung up. */
static int read_peer(zebus *z, peer *p)
{
    zebus_callback cb;
    uint32_t n;
    ssize_t got;
    size_t used = 0;
    if (p->cap - p->len < 65536)
        p->buf = realloc(p->buf, p->cap += 65536);
    got = recv(p->fd, p->buf + p->len, p->cap - p->len, 0);
    if (got > 0)
        p->len += got;
    while (!z->stop && p->len - used >= 4)
    {
        memcpy(&n, p->buf + used, 4);
        n = ntohl(n);
        if (p->len - used - 4 < n)
            break;
        pthread_mutex_lock(&z->lock);
        cb = z->read_cb;
        pthread_mutex_unlock(&z->lock);
        if (cb)
            cb(p->buf + used + 4, n, (void *)(intptr_t)p->fd);
        used += 4 + n;
    }
    memmove(p->buf, p->buf + used, p->len - used);
    p->len -= used;
    return got > 0;
}

static void *run(void *arg)
{
    zebus *z = arg;
    peer *p, **pp, **peers = NULL;
    struct pollfd *fds = NULL;
    int n, i, fd;
    while (!z->stop)
    {
        for (n = 1, p = z->peers; p; p = p->next)
            n++;
        fds = realloc(fds, n * sizeof *fds);
        peers = realloc(peers, n * sizeof *peers);
        fds[0].fd = z->listen_fd;
        fds[0].events = POLLIN;
        for (i = 1, p = z->peers; p; p = p->next, i++)
        {
            fds[i].fd = p->fd;
            fds[i].events = POLLIN;
            peers[i] = p;
        }
        if (poll(fds, n, 50) <= 0)
            continue;
        if ((fds[0].revents & POLLIN) && (fd = accept(z->listen_fd, NULL, NULL)) >= 0)
            add_peer(z, fd);
        for (i = 1; i < n && !z->stop; i++)
        {
            if (fds[i].revents && !read_peer(z, peers[i]))
            {
                pthread_mutex_lock(&z->lock);
                for (pp = &z->peers; *pp != peers[i]; pp = &(*pp)->next)
                    ;
                *pp = peers[i]->next;
                pthread_mutex_unlock(&z->lock);
                free_peer(peers[i]);
            }
        }
    }
    while ((p = z->peers))
    {
        z->peers = p->next;
        free_peer(p);
    }
    if (z->listen_fd >= 0)
        close(z->listen_fd);
    pthread_mutex_destroy(&z->lock);
    free(fds);
    free(peers);
    free(z);
    return NULL;
}

static void *create(int commtype, int channel, int port, const char *server, const char *source,
                    zebus_callback cb, char *info)
{
    zebus *z;
    int fd;
    const char *host = commtype == 0 ? source : server;
    if (port <= 0 || channel != 1)
    {
        snprintf(info, INFO_SIZE, "no TCP port configured");
        return NULL;
    }
    fd = tcp_socket(host, port, commtype == 0);
    snprintf(info, INFO_SIZE, "TCP %s %s %s:%d%s", commtype == 0 ? "server" : "client",
             commtype == 0 ? "listening on" : "connected to", host, port, fd < 0 ? " failed" : "");
    if (fd < 0)
        return NULL;
    z = calloc(1, sizeof *z);
    pthread_mutex_init(&z->lock, NULL);
    z->read_cb = cb;
    z->listen_fd = commtype == 0 ? fd : -1;
    if (commtype != 0)
        add_peer(z, fd);
    pthread_create(&z->thread, NULL, run, z);
    return z;
}

void *createZebusInstace(const char *file, const char *section, zebus_callback cb, char *info,
                         int purge_queue, const char *mc_section)
{
    char server[256], source[256];
    if (ini_get(file, section, "SERVER_ADD", server, sizeof server) < 0)
        strcpy(server, "239.239.1.2");
    if (ini_get(file, section, "SOURCE_ADD", source, sizeof source) < 0)
        strcpy(source, "localhost");
    return create(ini_int(file, section, "COMM_TYPE", 1), ini_int(file, section, "COMM_CHANNEL", 1),
                  ini_int(file, section, "PORT", 0), server, source, cb, info);
}

void *createZebusInstaceUsingStruct(tagZMIR_ConfigData config, zebus_callback cb, char *info, int purge_queue)
{
    return create(config.m_eCommtype, config.m_eCommChanel, config.m_iPortNo,
                  config.m_strServerAdd, config.m_strSourceAdd, cb, info);
}

/* Stops the thread, which closes every socket and frees the instance. From inside a callback
   the thread does that once the callback returns. */
int disconnect(void *instance)
{
    zebus *z = instance;
    if (!z)
        return -1;
    z->stop = 1;
    if (pthread_equal(pthread_self(), z->thread))
        pthread_detach(z->thread);
    else
        pthread_join(z->thread, NULL);
    return 0;
}

static int set_callback(zebus *z, zebus_callback *slot, zebus_callback fp, int subscribe)
{
    pthread_mutex_lock(&z->lock);
    *slot = subscribe ? fp : NULL;
    pthread_mutex_unlock(&z->lock);
    return 0;
}

int setAsynchRead(void *instance, zebus_callback fp, int subscribe)
{
    zebus *z = instance;
    return z ? set_callback(z, &z->read_cb, fp, subscribe) : -1;
}

int setAsynchWrite(void *instance, zebus_callback fp, int subscribe)
{
    zebus *z = instance;
    return z ? set_callback(z, &z->write_cb, fp, subscribe) : -1;
}

/* Hands a successful write to the write callback, if one is set. */
static void written(zebus *z, char *buffer, unsigned len, int fd)
{
    zebus_callback cb;
    pthread_mutex_lock(&z->lock);
    cb = z->write_cb;
    pthread_mutex_unlock(&z->lock);
    if (cb)
        cb(buffer, len, (void *)(intptr_t)fd);
}

int writeWithHandle(void *instance, char *buffer, unsigned len, void *handle)
{
    zebus *z = instance;
    peer *p;
    int r;
    if (!z)
        return -1;
    pthread_mutex_lock(&z->lock);
    p = find_peer(z, handle);
    r = p ? send_frame(p->fd, buffer, len) : -1;
    pthread_mutex_unlock(&z->lock);
    if (r >= 0)
        written(z, buffer, len, (int)(intptr_t)handle);
    return r;
}

/* Connects to "host:port", sends one message and closes. */
int writeUnicast(void *instance, char *buffer, unsigned len, const char *address)
{
    char host[256];
    const char *colon = address ? strrchr(address, ':') : NULL;
    int fd, r;
    if (!instance || !colon || colon - address >= (long)sizeof host)
        return -1;
    snprintf(host, colon - address + 1, "%s", address);
    if ((fd = tcp_socket(host, atoi(colon + 1), 0)) < 0)
        return -1;
    r = send_frame(fd, buffer, len);
    if (r >= 0)
        written(instance, buffer, len, fd);
    close(fd);
    return r;
}

/* Sends to every peer: the length when each took it, -1 when one didn't. */
int writeAll(void *instance, char *buffer, unsigned len)
{
    zebus *z = instance;
    peer *p;
    int r = 0, n = 0, i, *handles;
    if (!z)
        return -1;
    pthread_mutex_lock(&z->lock);
    for (p = z->peers; p; p = p->next)
        n++;
    handles = malloc((n + 1) * sizeof *handles);
    for (n = 0, p = z->peers; p; p = p->next)
    {
        if (p->closed)
            continue;
        if (send_frame(p->fd, buffer, len) < 0)
            r = -1;
        else
            handles[n++] = p->fd;
    }
    pthread_mutex_unlock(&z->lock);
    for (i = 0; i < n; i++)
        written(z, buffer, len, handles[i]);
    free(handles);
    return r < 0 ? -1 : n ? (int)len : 0;
}

int closeConnection(void *instance, void *handle)
{
    zebus *z = instance;
    peer *p;
    if (!z)
        return -1;
    pthread_mutex_lock(&z->lock);
    if ((p = find_peer(z, handle)))
    {
        p->closed = 1;
        shutdown(p->fd, SHUT_RDWR);
    }
    pthread_mutex_unlock(&z->lock);
    return p ? 0 : -1;
}

/* Shuts the socket; the instance that reads it then drops the peer. */
int closeSocket(void *handle)
{
    return shutdown((int)(intptr_t)handle, SHUT_RDWR) ? -1 : 0;
}

int RemoveMessage(void *instance, const char *hop_id, const char *unit_id, int fork_id)
{
    return instance ? 0 : -1;
}

int Restart(void *instance, unsigned mod, unsigned result)
{
    return instance ? 0 : -1;
}

int MoveNext(void *instance)
{
    return instance ? 0 : -1;
}

int PurgeQueue(void *instance)
{
    return instance ? 0 : -1;
}

int SetPriority(void *instance, int priority)
{
    return instance ? 0 : -1;
}

/* value must hold INFO_SIZE characters; returns the value's length, -1 when it is missing. */
int ReadFromConfigeFile(const char *file, const char *section, const char *key, char *value)
{
    return ini_get(file, section, key, value, INFO_SIZE);
}
