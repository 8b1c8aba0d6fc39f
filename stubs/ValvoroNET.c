/* Stand-in for ValvoroNET.dll, the devices' network library of SharpNET. Servers, devices and
   UDP sockets live in one table of this process and reach each other by direct calls: no sockets,
   except the simple TCP server, which is a real TCP listener. A device "connects" when a server of
   this process holds the port and the address is one of this machine's. Shared files are copied
   on this file system. The licence is always refused: no key passes. */
#define _GNU_SOURCE
#include "common.h"
#include "md5.h"
#include <arpa/inet.h>
#include <ctype.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

typedef void (*ValvoroNET_CallbackDelegate)(void *ctx, const wchar16 *from, const wchar16 *cmd, const wchar16 *json, const void *data, int len, void *userdata);
typedef void (*FileShareNotify_CallbackDelegate)(void *ctx, const wchar16 *linkPath, void *userdata);
typedef int (*FileProgressNotify_CallbackDelegate)(long long cur, long long total, void *userdata);
typedef void (*VALVORO_SIMPLE_NET_CALLBACK)(void *ctx, int fd, const wchar16 *cmd, const wchar16 *json, void *userdata);

static pthread_mutex_t lock;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void init_lock(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&lock, &a);
}

static void enter(void) { pthread_once(&once, init_lock); pthread_mutex_lock(&lock); }
static void leave(void) { pthread_mutex_unlock(&lock); }

/* The licence: refused, always. */
int ValvoroNET_Initialize(const wchar16 *licType, const wchar16 *lic) { return 0; }
void ValvoroNET_Uninitialize(void) {}
int ValvoroNET_CheckLicense(const wchar16 *appId, const wchar16 *modId) { return 0; }

int ValvoroNET_CheckLicense2(const wchar16 *appId, const wchar16 *modId, wchar16 *lic)
{
    lic[0] = 0;
    return 0;
}

/* This machine's IPv4 addresses, as a JSON array, into out. */
static void ipv4_json(char *out, size_t size)
{
    struct ifaddrs *list, *i;
    size_t o = snprintf(out, size, "[");
    if (getifaddrs(&list) == 0) {
        for (i = list; i; i = i->ifa_next) {
            if (!i->ifa_addr || i->ifa_addr->sa_family != AF_INET) continue;
            char ip[INET_ADDRSTRLEN];
            inet_ntop(AF_INET, &((struct sockaddr_in *)i->ifa_addr)->sin_addr, ip, sizeof ip);
            o += snprintf(out + o, o < size ? size - o : 0, "%s\"%s\"", o > 1 ? "," : "", ip);
        }
        freeifaddrs(list);
    }
    snprintf(out + o, o < size ? size - o : 0, "]");
}

void ValvoroNET_EnumIpV4(wchar16 *ips)
{
    char json[1024];
    ipv4_json(json, sizeof json);
    w16(ips, json, 1024);
}

/* Whether ip is localhost, in 127.0.0.0/8 or one of this machine's addresses. */
static int is_local(const char *ip)
{
    char json[4096], quoted[64];
    if (!strcasecmp(ip, "localhost") || !strncmp(ip, "127.", 4)) return 1;
    ipv4_json(json, sizeof json);
    snprintf(quoted, sizeof quoted, "\"%s\"", ip);
    return *ip && strstr(json, quoted) != NULL;
}

/* Servers, devices and their file managers. */
typedef struct Server Server;
typedef struct Device Device;

typedef struct Stream {
    long long session;
    FILE *f;
    struct Stream *next;
} Stream;

typedef struct {
    Server *server;   /* the owner: a server, or else the device */
    Device *device;
    Stream *streams;
} Manager;

typedef struct Entry {
    char *link, *file, *owner;
    int dir, id;
    struct Entry *next;
} Entry;

struct Device {
    ValvoroNET_CallbackDelegate cb;
    void *ud;
    FileShareNotify_CallbackDelegate notify;
    void *notifyUd;
    Server *server;
    char id[256], group[256], df[256], dir[1024];
    Manager mgr;
    Device *next;
};

struct Server {
    int port;
    char dir[1024], *cfg;
    ValvoroNET_CallbackDelegate cb;
    void *ud;
    FileShareNotify_CallbackDelegate notify;
    void *notifyUd;
    Device *devices;
    Entry *share;
    int lastId;
    Manager mgr;
    Server *next;
};

static Server *servers;
static int madeIds;

static void call(ValvoroNET_CallbackDelegate cb, void *ctx, void *ud, const char *from, const char *cmd, const char *json, const void *data, int len)
{
    wchar16 *f = w16dup(from), *c = w16dup(cmd), *j = w16dup(json);
    if (cb) cb(ctx, f, c, j, data, len, ud);
    free(f); free(c); free(j);
}

/* Link paths start with '/' and have no '/' at the end ("/" is the root). */
static char *norm_link(const wchar16 *linkPath)
{
    char *s = u8(linkPath), *l = malloc(strlen(s ? s : "") + 2);
    snprintf(l, strlen(s ? s : "") + 2, "%s%s", s && s[0] == '/' ? "" : "/", s ? s : "");
    for (char *p = l; *p; p++) if (*p == '\\') *p = '/';
    size_t n = strlen(l);
    while (n > 1 && l[n - 1] == '/') l[--n] = 0;
    free(s);
    return l;
}

static void notify_all(Server *s, const char *link)
{
    wchar16 *w = w16dup(link);
    if (s->notify) s->notify(s, w, s->notifyUd);
    for (Device *d = s->devices; d; d = d->next)
        if (d->notify) d->notify(d, w, d->notifyUd);
    free(w);
}

void *ValvoroNET_TcpServer_Create(int port, const wchar16 *cfg, ValvoroNET_CallbackDelegate cb, void *ud)
{
    enter();
    Server *s = NULL;
    for (s = servers; s && s->port != port; s = s->next) {}
    if (s) { leave(); return NULL; }
    s = calloc(1, sizeof *s);
    s->port = port;
    s->cfg = u8(cfg);
    json_str(s->cfg, "dir", s->dir, sizeof s->dir);
    s->cb = cb;
    s->ud = ud;
    s->mgr.server = s;
    s->next = servers;
    servers = s;
    leave();
    return s;
}

void ValvoroNET_TcpServer_Config(Server *s, const wchar16 *cfg)
{
    enter();
    free(s->cfg);
    s->cfg = u8(cfg);
    leave();
}

static Device *find_device(Server *s, const char *id)
{
    Device *d = s ? s->devices : NULL;
    while (d && strcmp(d->id, id)) d = d->next;
    return d;
}

static void detach(Device *d)
{
    Server *s = d->server;
    if (!s) return;
    for (Device **p = &s->devices; *p; p = &(*p)->next)
        if (*p == d) { *p = d->next; break; }
    d->server = NULL;
    d->next = NULL;
}

/* Sends to the devices of s that match: all (id and df NULL), by id or group, or by data flow. */
static void send_devices(Server *s, const wchar16 *target, const wchar16 *df, const char *from, const wchar16 *cmd, const wchar16 *json, const void *data, int len)
{
    char *t = u8(target), *f = u8(df), *c = u8(cmd), *j = u8(json);
    for (Device *d = s->devices; d; d = d->next)
        if ((!t && !f) || (t && (!strcmp(d->id, t) || !strcmp(d->group, t))) || (f && *f && !strcmp(d->df, f)))
            call(d->cb, d, d->ud, from, c, j, data, len);
    free(t); free(f); free(c); free(j);
}

void ValvoroNET_TcpServer_Send(Server *s, const wchar16 *cmd, const wchar16 *json, const void *data, int len)
{
    enter();
    send_devices(s, NULL, NULL, "server", cmd, json, data, len);
    leave();
}

void ValvoroNET_TcpServer_Send_To(Server *s, const wchar16 *target, const wchar16 *cmd, const wchar16 *json, const void *data, int len)
{
    enter();
    send_devices(s, target, NULL, "server", cmd, json, data, len);
    leave();
}

void ValvoroNET_TcpServer_Send_To_DataFlow(Server *s, const wchar16 *df, const wchar16 *exec, const wchar16 *cmd, const wchar16 *json, const void *data, int len)
{
    char *from = u8(exec);
    enter();
    send_devices(s, NULL, df, from, cmd, json, data, len);
    leave();
    free(from);
}

void ValvoroNET_TcpServer_AssignGroup(Server *s, const wchar16 *devId, const wchar16 *groupId)
{
    char *id = u8(devId), *g = u8(groupId);
    enter();
    Device *d = find_device(s, id);
    if (d) snprintf(d->group, sizeof d->group, "%s", g);
    leave();
    free(id); free(g);
}

void ValvoroNET_TcpServer_Disconnect(Server *s, const wchar16 *devId)
{
    char *id = u8(devId);
    enter();
    Device *d = find_device(s, id);
    if (d) {
        detach(d);
        call(d->cb, d, d->ud, "server", "disconnect", "", NULL, 0);
    }
    leave();
    free(id);
}

static void close_streams(Manager *m)
{
    while (m->streams) {
        Stream *st = m->streams;
        m->streams = st->next;
        fclose(st->f);
        free(st);
    }
}

static void free_entry(Entry *e)
{
    free(e->link); free(e->file); free(e->owner); free(e);
}

void ValvoroNET_TcpServer_Destroy(Server *s)
{
    enter();
    for (Server **p = &servers; *p; p = &(*p)->next)
        if (*p == s) { *p = s->next; break; }
    while (s->devices) {
        Device *d = s->devices;
        detach(d);
        call(d->cb, d, d->ud, "server", "disconnect", "", NULL, 0);
    }
    while (s->share) {
        Entry *e = s->share;
        s->share = e->next;
        free_entry(e);
    }
    close_streams(&s->mgr);
    leave();
    free(s->cfg);
    free(s);
}

/* The share. */
static Entry *find_entry(Server *s, const char *link)
{
    Entry *e = s ? s->share : NULL;
    while (e && strcmp(e->link, link)) e = e->next;
    return e;
}

static void share_add(Server *s, const char *link, const char *file, const char *owner)
{
    Entry *e = find_entry(s, link);
    if (!e) {
        e = calloc(1, sizeof *e);
        e->link = strdup(link);
        e->id = ++s->lastId;
        Entry **tail = &s->share;
        while (*tail) tail = &(*tail)->next;
        *tail = e;
    }
    free(e->file); free(e->owner);
    e->file = file ? strdup(file) : NULL;
    e->owner = strdup(owner);
    e->dir = file == NULL;
    notify_all(s, link);
}

static void share_remove(Server *s, const wchar16 *linkPath)
{
    char *link = norm_link(linkPath);
    size_t n = strlen(link);
    for (Entry **p = &s->share; *p;) {
        Entry *e = *p;
        if (!strcmp(e->link, link) || (!strncmp(e->link, link, n) && e->link[n] == '/')) {
            *p = e->next;
            free_entry(e);
        } else p = &e->next;
    }
    notify_all(s, link);
    free(link);
}

void ValvoroNET_TcpServer_File_Append(Server *s, const wchar16 *filePath, const wchar16 *linkPath)
{
    char *file = u8(filePath), *link = norm_link(linkPath);
    enter();
    share_add(s, link, file, "server");
    leave();
    free(file); free(link);
}

void ValvoroNET_TcpServer_File_CreateDirectory(Server *s, const wchar16 *linkPath)
{
    char *link = norm_link(linkPath);
    enter();
    share_add(s, link, NULL, "server");
    leave();
    free(link);
}

void ValvoroNET_TcpServer_File_Remove(Server *s, const wchar16 *linkPath)
{
    enter();
    share_remove(s, linkPath);
    leave();
}

void ValvoroNET_TcpServer_File_SetNotify(Server *s, FileShareNotify_CallbackDelegate fn, void *ud)
{
    enter();
    s->notify = fn;
    s->notifyUd = ud;
    leave();
}

void ValvoroNET_TcpServer_File_Sync(Server *s)
{
    enter();
    notify_all(s, "/");
    leave();
}

void *ValvoroNET_TcpServer_File_GetManager(Server *s) { return &s->mgr; }

/* The file type as VelreVio.GetFileType gives it. */
static const char *file_type(const char *name)
{
    static const char *types[][13] = {
        { "image", ".jpg", ".jpeg", ".png", ".bmp" }, { "powerpoint", ".ppt", ".pptx" }, { "excel", ".xls", ".xlsx" },
        { "word", ".doc", ".docx" }, { "pdf", ".pdf" }, { "application", ".exe" },
        { "video", ".mp4", ".mkv", ".flv", ".f4v", ".rm", ".rmvb", ".wmv", ".avi", ".ts", ".vob", ".webm", ".mts" },
        { "audio", ".aac", ".mp3", ".wav", ".ogg", ".wma", ".ac3", ".flac" },
    };
    const char *ext = strrchr(name, '.');
    for (int i = 0; ext && i < 8; i++)
        for (int j = 1; j < 13 && types[i][j]; j++)
            if (!strcasecmp(ext, types[i][j])) return types[i][0];
    return "other";
}

/* The part of link below the folder dir, or NULL when link is not inside it. */
static const char *below(const char *link, const char *dir)
{
    size_t n = strlen(dir);
    if (n == 1) return link[1] ? link + 1 : NULL;
    return !strncmp(link, dir, n) && link[n] == '/' ? link + n + 1 : NULL;
}

/* The first segment of a path below a folder, into name. */
static void first_segment(const char *rest, char *name, size_t size)
{
    snprintf(name, size, "%.*s", (int)strcspn(rest, "/"), rest);
}

static void json_escape(char *out, size_t size, const char *s)
{
    size_t o = 0;
    for (; *s && o + 3 < size; s++) {
        if (*s == '"' || *s == '\\') out[o++] = '\\';
        out[o++] = *s;
    }
    out[o] = 0;
}

#define PUT(...) do { int k = snprintf(buf, sizeof buf, __VA_ARGS__); *out = realloc(*out, *len + k + 1); memcpy(*out + *len, buf, k + 1); *len += k; } while (0)

/* Appends the JSON of the share's folder link, with all below it, to out; 0 when there is no such
   folder (the root always is one; others are made, or implied by what lies inside them). */
static int list_dir(Server *s, const char *link, char **out, size_t *len)
{
    Entry *self = find_entry(s, link);
    int found = !strcmp(link, "/") || self, first = 1;
    char buf[8192], name[1024], other[1024], esc[2048], child[4096];
    if (self && !self->dir) return 0;
    for (Entry *e = s->share; e && !found; e = e->next) found = below(e->link, link) != NULL;
    if (!found) return 0;
    json_escape(esc, sizeof esc, strcmp(link, "/") ? strrchr(link, '/') + 1 : "/");
    PUT("{\"fileName\":\"%s\",\"directory\":true,\"children\":[", esc);
    for (Entry *e = s->share; e; e = e->next) {
        const char *rest = below(e->link, link);
        if (!rest) continue;
        first_segment(rest, name, sizeof name);
        int seen = 0;
        for (Entry *p = s->share; p != e && !seen; p = p->next) {
            const char *r = below(p->link, link);
            if (r) first_segment(r, other, sizeof other);
            seen = r && !strcmp(name, other);
        }
        if (seen) continue;
        snprintf(child, sizeof child, "%s/%s", strcmp(link, "/") ? link : "", name);
        Entry *c = find_entry(s, child);
        if (!first) PUT(",");
        first = 0;
        if (!c || c->dir) {
            list_dir(s, child, out, len);
            continue;
        }
        char hex[33] = "";
        long long size = 0;
        quick_md5(c->file, hex, &size);
        json_escape(esc, sizeof esc, name);
        json_escape(other, sizeof other, c->link);
        PUT("{\"fileName\":\"%s\",\"filePath\":\"%s\",\"fileId\":\"%d\",\"fileSize\":%lld,\"quickMd5\":\"%s\",\"ownerId\":\"%s\",\"fileType\":\"%s\"}",
            esc, other, c->id, size, hex, c->owner, file_type(name));
    }
    PUT("]}");
    return 1;
}

static int get_directory(Server *s, const wchar16 *linkPath, wchar16 *desc, int *ptrSize)
{
    char *link = norm_link(linkPath), *json = NULL;
    size_t len = 0;
    int ok = 0;
    enter();
    if (s && list_dir(s, link, &json, &len)) {
        int cap = *ptrSize;
        wchar16 *w = w16dup(json);
        int n = 0;
        while (w[n]) n++;
        *ptrSize = n;
        if (n < cap) { memcpy(desc, w, (n + 1) * sizeof(wchar16)); ok = 1; }
        free(w);
    }
    leave();
    free(json);
    free(link);
    return ok;
}

int ValvoroNET_TcpServer_File_GetDirectory(Server *s, const wchar16 *linkPath, wchar16 *desc, int *ptrSize)
{
    return get_directory(s, linkPath, desc, ptrSize);
}

/* Devices. */
void *ValvoroNET_TcpSocket_Create(ValvoroNET_CallbackDelegate cb, void *ud)
{
    Device *d = calloc(1, sizeof *d);
    d->cb = cb;
    d->ud = ud;
    d->mgr.device = d;
    return d;
}

int ValvoroNET_TcpSocket_Connect2(Device *d, const wchar16 *ip, int port, const wchar16 *cinfo, int newStyle, const void *data, int len)
{
    char *a = u8(ip), *info = u8(cinfo);
    Server *s;
    enter();
    for (s = servers; s && s->port != port; s = s->next) {}
    int ok = s && is_local(a);
    if (ok) {
        detach(d);
        if (!json_str(info, "devId", d->id, sizeof d->id) || !*d->id) snprintf(d->id, sizeof d->id, "dev-%d", ++madeIds);
        d->group[0] = d->df[0] = 0;
        d->server = s;
        d->next = s->devices;
        s->devices = d;
        call(s->cb, s, s->ud, d->id, "connect", info ? info : "", data, len);
    }
    leave();
    free(a); free(info);
    return ok;
}

int ValvoroNET_TcpSocket_Connect(Device *d, const wchar16 *ip, int port, const wchar16 *cinfo)
{
    return ValvoroNET_TcpSocket_Connect2(d, ip, port, cinfo, 0, NULL, 0);
}

void ValvoroNET_TcpSocket_Send(Device *d, const wchar16 *df, const wchar16 *cmd, const wchar16 *json, const void *data, int len)
{
    char *f = u8(df), *c = u8(cmd), *j = u8(json);
    enter();
    if (d->server) {
        if (f && *f) snprintf(d->df, sizeof d->df, "%s", f);
        call(d->server->cb, d->server, d->server->ud, d->id, c, j, data, len);
    }
    leave();
    free(f); free(c); free(j);
}

void ValvoroNET_TcpSocket_Close(Device *d)
{
    enter();
    Server *s = d->server;
    if (s) {
        detach(d);
        call(s->cb, s, s->ud, d->id, "disconnect", "", NULL, 0);
    }
    leave();
}

void ValvoroNET_TcpSocket_Destroy(Device *d)
{
    ValvoroNET_TcpSocket_Close(d);
    close_streams(&d->mgr);
    free(d);
}

void ValvoroNET_TcpSocket_File_Append(Device *d, const wchar16 *remotePath, const wchar16 *linkPath, long long session)
{
    char *file = u8(remotePath), *link = norm_link(linkPath);
    enter();
    if (d->server) share_add(d->server, link, file, d->id);
    leave();
    free(file); free(link);
}

void ValvoroNET_TcpSocket_File_Remove(Device *d, const wchar16 *linkPath)
{
    enter();
    if (d->server) share_remove(d->server, linkPath);
    leave();
}

void ValvoroNET_TcpSocket_File_SetNotify(Device *d, FileShareNotify_CallbackDelegate fn, void *ud)
{
    enter();
    d->notify = fn;
    d->notifyUd = ud;
    leave();
}

int ValvoroNET_TcpSocket_File_GetDirectory(Device *d, const wchar16 *linkPath, wchar16 *desc, int *ptrSize)
{
    return get_directory(d->server, linkPath, desc, ptrSize);
}

void ValvoroNET_TcpSocket_File_Sync(Device *d)
{
    enter();
    if (d->server) notify_all(d->server, "/");
    leave();
}

void *ValvoroNET_TcpSocket_File_GetManager(Device *d) { return &d->mgr; }

void ValvoroNET_TcpSocket_File_Config(Device *d, const wchar16 *dir, const wchar16 *fcId, const wchar16 *fsId)
{
    char *s = u8(dir);
    snprintf(d->dir, sizeof d->dir, "%s", s ? s : "");
    free(s);
}

/* Moving files: copies on this file system. */
static const char *own_dir(Manager *m)
{
    return m->server ? m->server->dir : m->device->dir;
}

static Server *mgr_server(Manager *m)
{
    return m->server ? m->server : m->device->server;
}

/* Copies src to the folder dir (made when missing) under its own name; the new path into out. */
static int copy_file(const char *src, const char *dir, char *out, size_t size, FileProgressNotify_CallbackDelegate fn, void *ud)
{
    FILE *in = src ? fopen(src, "rb") : NULL;
    if (!in || !*dir) { if (in) fclose(in); return 0; }
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", dir);
    for (char *p = tmp + 1; *p; p++) if (*p == '/') { *p = 0; mkdir(tmp, 0755); *p = '/'; }
    mkdir(tmp, 0755);
    const char *name = strrchr(src, '/');
    snprintf(out, size, "%s/%s", dir, name ? name + 1 : src);
    FILE *o = fopen(out, "wb");
    if (!o) { fclose(in); return 0; }
    fseeko(in, 0, SEEK_END);
    long long total = ftello(in), cur = 0;
    fseeko(in, 0, SEEK_SET);
    char buf[65536];
    size_t n;
    int ok = 1;
    while (ok && (n = fread(buf, 1, sizeof buf, in)) > 0) {
        ok = fwrite(buf, 1, n, o) == n;
        cur += n;
        if (ok && fn && fn(cur, total, ud)) ok = 0;
    }
    if (ok && fn && total == 0) fn(0, 0, ud);
    fclose(in);
    fclose(o);
    if (!ok) remove(out);
    return ok;
}

int ValvoroNET_SendFile(Manager *m, long long session, const wchar16 *target, const wchar16 *filePath, const wchar16 *dir, wchar16 *remotePath, FileProgressNotify_CallbackDelegate fn, void *ud)
{
    char *t = u8(target), *file = u8(filePath), *sub = u8(dir), folder[4096], out[4096];
    int ok = 0;
    enter();
    Server *s = mgr_server(m);
    Device *d = s && strcmp(t, "server") ? find_device(s, t) : NULL;
    const char *base = !s ? NULL : !strcmp(t, "server") ? s->dir : d ? d->dir : NULL;
    leave();
    if (base && *base) {
        snprintf(folder, sizeof folder, "%s%s%s", base, sub && *sub ? "/" : "", sub ? sub : "");
        ok = copy_file(file, folder, out, sizeof out, fn, ud);
        if (ok) w16(remotePath, out, 512);
    }
    free(t); free(file); free(sub);
    return ok;
}

/* The local file behind a shared link path, or NULL. */
static char *shared_file(Manager *m, const wchar16 *remoteFile)
{
    char *link = norm_link(remoteFile), *file = NULL;
    enter();
    Entry *e = find_entry(mgr_server(m), link);
    if (e && !e->dir) file = strdup(e->file);
    leave();
    free(link);
    return file;
}

int ValvoroNET_GetFile(Manager *m, long long session, const wchar16 *remoteId, const wchar16 *remoteFile, wchar16 *localFile, FileProgressNotify_CallbackDelegate fn, void *ud)
{
    char *file = shared_file(m, remoteFile), out[4096];
    int ok = file && copy_file(file, own_dir(m), out, sizeof out, fn, ud);
    if (ok) w16(localFile, out, 512);
    free(file);
    return ok;
}

static Stream *find_stream(Manager *m, long long session)
{
    Stream *st = m->streams;
    while (st && st->session != session) st = st->next;
    return st;
}

long long ValvoroNET_FileStream_Open(Manager *m, long long session, const wchar16 *remoteId, const wchar16 *remoteFile)
{
    char *file = shared_file(m, remoteFile);
    FILE *f = file ? fopen(file, "rb") : NULL;
    free(file);
    if (!f) return -1;
    enter();
    Stream *st = calloc(1, sizeof *st);
    st->session = session;
    st->f = f;
    st->next = m->streams;
    m->streams = st;
    leave();
    fseeko(f, 0, SEEK_END);
    long long size = ftello(f);
    fseeko(f, 0, SEEK_SET);
    return size;
}

long long ValvoroNET_FileStream_Read(Manager *m, long long session, void *buff, int len)
{
    enter();
    Stream *st = find_stream(m, session);
    long long n = st ? (long long)fread(buff, 1, len, st->f) : -1;
    leave();
    return n;
}

long long ValvoroNET_FileStream_Seek(Manager *m, long long session, long long offset, int whence)
{
    enter();
    Stream *st = find_stream(m, session);
    long long r = -1;
    if (st && whence == 0x10000) {
        long long pos = ftello(st->f);
        fseeko(st->f, 0, SEEK_END);
        r = ftello(st->f);
        fseeko(st->f, pos, SEEK_SET);
    } else if (st && whence >= 0 && whence <= 2 && fseeko(st->f, offset, whence) == 0) r = ftello(st->f);
    leave();
    return r;
}

void ValvoroNET_FileStream_Close(Manager *m, long long session)
{
    enter();
    for (Stream **p = &m->streams; *p; p = &(*p)->next)
        if ((*p)->session == session) {
            Stream *st = *p;
            *p = st->next;
            fclose(st->f);
            free(st);
            break;
        }
    leave();
}

/* UDP sockets of this process, by port. */
typedef struct Udp {
    int port;
    char *cfg;
    ValvoroNET_CallbackDelegate cb;
    void *ud;
    struct Udp *next;
} Udp;

static Udp *udps;

void *ValvoroNET_UdpSocket_Create(int port, const wchar16 *cfg, ValvoroNET_CallbackDelegate cb, void *ud)
{
    enter();
    Udp *u;
    for (u = udps; u && u->port != port; u = u->next) {}
    if (u) { leave(); return NULL; }
    u = calloc(1, sizeof *u);
    u->port = port;
    u->cfg = u8(cfg);
    u->cb = cb;
    u->ud = ud;
    u->next = udps;
    udps = u;
    leave();
    return u;
}

void ValvoroNET_UdpSocket_Config(Udp *u, const wchar16 *cfg)
{
    enter();
    free(u->cfg);
    u->cfg = u8(cfg);
    leave();
}

static void udp_send(Udp *u, const wchar16 *destIp, unsigned short port, const char *cmd, const char *json, const void *data, int len)
{
    char *ip = u8(destIp), from[64];
    enter();
    Udp *to;
    for (to = udps; to && to->port != port; to = to->next) {}
    snprintf(from, sizeof from, "127.0.0.1:%d", u->port);
    if (to && is_local(ip)) call(to->cb, to, to->ud, from, cmd, json, data, len);
    leave();
    free(ip);
}

void ValvoroNET_UdpSocket_Send(Udp *u, const wchar16 *destIp, unsigned short port, const wchar16 *cmd, const wchar16 *json)
{
    char *c = u8(cmd), *j = u8(json);
    udp_send(u, destIp, port, c, j, NULL, 0);
    free(c); free(j);
}

void ValvoroNET_UdpSocket_Send_Raw(Udp *u, const wchar16 *destIp, unsigned short port, const void *data, int len)
{
    udp_send(u, destIp, port, "", "", data, len);
}

void ValvoroNET_UdpSocket_Destroy(Udp *u)
{
    enter();
    for (Udp **p = &udps; *p; p = &(*p)->next)
        if (*p == u) { *p = u->next; break; }
    leave();
    free(u->cfg);
    free(u);
}

/* The simple TCP server: real sockets, one line "cmd json\n" a message. */
typedef struct {
    int listener, wake[2];
    pthread_t thread;
    VALVORO_SIMPLE_NET_CALLBACK cb;
    void *ud;
    int fds[64], nfds;
    char *lines[64];
} Simple;

static void simple_call(Simple *s, int fd, const char *cmd, const char *json)
{
    wchar16 *c = w16dup(cmd), *j = w16dup(json);
    s->cb(s, fd, c, j, s->ud);
    free(c); free(j);
}

static void *simple_run(void *arg)
{
    Simple *s = arg;
    for (;;) {
        struct pollfd p[66] = { { s->wake[0], POLLIN }, { s->listener, POLLIN } };
        for (int i = 0; i < s->nfds; i++) p[i + 2] = (struct pollfd){ s->fds[i], POLLIN };
        if (poll(p, s->nfds + 2, -1) < 0) continue;
        if (p[0].revents) return NULL;
        if (p[1].revents && s->nfds < 64) {
            int fd = accept(s->listener, NULL, NULL);
            if (fd >= 0) {
                s->lines[s->nfds] = calloc(1, 1);
                s->fds[s->nfds++] = fd;
                simple_call(s, fd, "connect", "");
            }
        }
        for (int i = 0; i < s->nfds; i++) {
            if (!p[i + 2].revents) continue;
            char buf[4096];
            ssize_t n = read(s->fds[i], buf, sizeof buf);
            if (n <= 0) {
                int fd = s->fds[i];
                close(fd);
                free(s->lines[i]);
                s->fds[i] = s->fds[--s->nfds];
                s->lines[i] = s->lines[s->nfds];
                p[i + 2] = p[s->nfds + 2];
                simple_call(s, fd, "disconnect", "");
                i--;
                continue;
            }
            size_t old = strlen(s->lines[i]);
            s->lines[i] = realloc(s->lines[i], old + n + 1);
            memcpy(s->lines[i] + old, buf, n);
            s->lines[i][old + n] = 0;
            char *line = s->lines[i], *eol;
            while ((eol = strchr(line, '\n'))) {
                *eol = 0;
                if (eol > line && eol[-1] == '\r') eol[-1] = 0;
                char *sp = strchr(line, ' ');
                if (sp) *sp = 0;
                simple_call(s, s->fds[i], line, sp ? sp + 1 : "");
                line = eol + 1;
            }
            memmove(s->lines[i], line, strlen(line) + 1);
        }
    }
}

void *ValvoroNET_SimpleTcpServer_Create(int port, VALVORO_SIMPLE_NET_CALLBACK cb, void *ud)
{
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_ANY) };
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (fd < 0 || bind(fd, (struct sockaddr *)&a, sizeof a) != 0 || listen(fd, 16) != 0) {
        if (fd >= 0) close(fd);
        return NULL;
    }
    Simple *s = calloc(1, sizeof *s);
    s->listener = fd;
    s->cb = cb;
    s->ud = ud;
    if (pipe(s->wake) != 0) { close(fd); free(s); return NULL; }
    pthread_create(&s->thread, NULL, simple_run, s);
    return s;
}

void ValvoroNET_SimpleTcpServer_Send(Simple *s, int fd, const wchar16 *cmd, const wchar16 *json)
{
    char *c = u8(cmd), *j = u8(json), *line = malloc(strlen(c) + strlen(j ? j : "") + 3);
    int n = sprintf(line, "%s %s\n", c, j ? j : "");
    if (write(fd, line, n) != n) {}
    free(line); free(c); free(j);
}

void ValvoroNET_SimpleTcpServer_Destroy(Simple *s)
{
    if (write(s->wake[1], "x", 1) != 1) {}
    pthread_join(s->thread, NULL);
    for (int i = 0; i < s->nfds; i++) { close(s->fds[i]); free(s->lines[i]); }
    close(s->listener);
    close(s->wake[0]);
    close(s->wake[1]);
    free(s);
}
