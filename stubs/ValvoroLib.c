/* Stand-in for ValvoroLib.dll, the native helper library of VelreVio: memory copy, file MD5
   (libcrypto), URL coding, HTTP download and multipart post (libcurl), processes (fork/exec,
   /proc), and the X screen's modes and window raising (Xlib, RandR). It does not show GDI+ or
   Windows windows: InitializeGDIPlus only sets up libcurl, and bShow of RunApplication is ignored. */
#define _GNU_SOURCE
#include "common.h"
#include "md5.h"
#include <ctype.h>
#include <curl/curl.h>
#include <dirent.h>
#include <fcntl.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include <wordexp.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xrandr.h>

typedef int (*PostProgDelegate)(long long cur, long long fsize, void *userdata);

void CopyMem(char *src, int sof, char *dst, int dof, int size)
{
    memmove(dst + dof, src + sof, size);
}

void Initialize(void) { curl_global_init(CURL_GLOBAL_DEFAULT); }
void InitializeGDIPlus(void) { curl_global_init(CURL_GLOBAL_DEFAULT); }
void Uninitialize(void) { curl_global_cleanup(); }

int GetFileMD5(const wchar16 *filePath, long long offset, long long size, wchar16 *strMd5)
{
    char *path = u8(filePath), hex[33];
    int ok = md5_ranges(path, offset, size, 0, 0, hex, NULL);
    free(path);
    if (ok) w16(strMd5, hex, 64);
    return ok;
}

int GetQuickFileMD5(const wchar16 *filePath, wchar16 *strMd5, long long *ptrSize)
{
    char *path = u8(filePath), hex[33];
    int ok = quick_md5(path, hex, ptrSize);
    free(path);
    if (ok) w16(strMd5, hex, 64);
    return ok;
}

/* URL coding works on the UTF-8 bytes. */
static void url_decode(const char *s, char *out)
{
    for (; *s; s++) {
        unsigned c;
        if (*s == '%' && isxdigit((unsigned char)s[1]) && isxdigit((unsigned char)s[2]) && sscanf(s + 1, "%2x", &c) == 1) {
            *out++ = c;
            s += 2;
        } else *out++ = *s;
    }
    *out = 0;
}

void UrlDecode(const wchar16 *url, wchar16 *decUrl)
{
    char *s = u8(url), *d = malloc(strlen(s) + 1);
    url_decode(s, d);
    w16(decUrl, d, 2048);
    free(s);
    free(d);
}

void UrlEncode(const wchar16 *url, wchar16 *encUrl)
{
    char *s = u8(url), *e = malloc(strlen(s) * 3 + 1), *o = e;
    for (unsigned char *p = (unsigned char *)s; *p; p++) {
        if (isalnum(*p) || strchr("-_.~:/?#[]@!$&'()*+,;=%", *p)) *o++ = *p;
        else o += sprintf(o, "%%%02X", *p);
    }
    *o = 0;
    w16(encUrl, e, 2048);
    free(s);
    free(e);
}

/* The last path segment of url, without query or fragment, decoded, into name. */
static void file_name_from_url(const char *url, char *name)
{
    size_t end = strcspn(url, "?#");
    const char *start = url;
    for (size_t i = 0; i < end; i++)
        if (url[i] == '/') start = url + i + 1;
    char seg[4096];
    snprintf(seg, sizeof seg, "%.*s", (int)(url + end - start), start);
    url_decode(seg, name);
}

void GetFileNameFromUrl(const wchar16 *url, wchar16 *fname)
{
    char *s = u8(url), name[4096];
    file_name_from_url(s, name);
    w16(fname, name, 1024);
    free(s);
}

struct progress { PostProgDelegate fn; void *ud; };

static int on_progress(void *p, curl_off_t dltotal, curl_off_t dlnow, curl_off_t ultotal, curl_off_t ulnow)
{
    struct progress *pr = p;
    if (!pr->fn) return 0;
    return ultotal > 0 ? pr->fn(ulnow, ultotal, pr->ud) : pr->fn(dlnow, dltotal, pr->ud);
}

static CURL *new_request(const char *url, struct progress *pr)
{
    CURL *c = curl_easy_init();
    curl_easy_setopt(c, CURLOPT_URL, url);
    curl_easy_setopt(c, CURLOPT_FOLLOWLOCATION, 1L);
    curl_easy_setopt(c, CURLOPT_NOPROGRESS, 0L);
    curl_easy_setopt(c, CURLOPT_XFERINFOFUNCTION, on_progress);
    curl_easy_setopt(c, CURLOPT_XFERINFODATA, pr);
    return c;
}

int DownloadFileFromUrl(const wchar16 *url, const wchar16 *savePath, wchar16 *filePath, PostProgDelegate fnCallback, void *ud)
{
    char *u = u8(url), *save = u8(savePath), path[4096];
    struct stat st;
    size_t n = strlen(save);
    if ((stat(save, &st) == 0 && S_ISDIR(st.st_mode)) || (n && (save[n - 1] == '/' || save[n - 1] == '\\'))) {
        char name[4096];
        file_name_from_url(u, name);
        snprintf(path, sizeof path, "%.*s/%s", (int)(n && (save[n - 1] == '/' || save[n - 1] == '\\') ? n - 1 : n), save, name);
    } else snprintf(path, sizeof path, "%s", save);
    int ok = 0;
    FILE *f = fopen(path, "wb");
    if (f) {
        struct progress pr = { fnCallback, ud };
        CURL *c = new_request(u, &pr);
        curl_easy_setopt(c, CURLOPT_FAILONERROR, 1L);
        curl_easy_setopt(c, CURLOPT_WRITEDATA, f);
        ok = curl_easy_perform(c) == CURLE_OK;
        curl_easy_cleanup(c);
        fclose(f);
        if (ok) w16(filePath, path, 512);
        else remove(path);
    }
    free(u);
    free(save);
    return ok;
}

struct buffer { char *data; size_t len; };

static size_t on_body(char *p, size_t size, size_t n, void *ud)
{
    struct buffer *b = ud;
    b->data = realloc(b->data, b->len + size * n + 1);
    memcpy(b->data + b->len, p, size * n);
    b->len += size * n;
    b->data[b->len] = 0;
    return size * n;
}

/* Adds each member of a flat JSON object to the form as a text field. */
static void add_json_fields(curl_mime *mime, const char *json)
{
    const char *p = json ? strchr(json, '{') : NULL;
    char key[1024], val[8192];
    while (p && (p = strchr(p, '"'))) {
        const char *k = p + 1, *ke = strchr(k, '"');
        if (!ke) break;
        snprintf(key, sizeof key, "%.*s", (int)(ke - k), k);
        const char *v = json_at(p, key);
        if (!v) break;
        if (*v == '"') {
            json_str(p, key, val, sizeof val);
            for (v++; *v && *v != '"'; v++) if (*v == '\\' && v[1]) v++;
            if (*v) v++;
        } else {
            size_t len = strcspn(v, ",}");
            snprintf(val, sizeof val, "%.*s", (int)len, v);
            while (len && isspace((unsigned char)val[len - 1])) val[--len] = 0;
            v += strcspn(v, ",}");
        }
        curl_mimepart *part = curl_mime_addpart(mime);
        curl_mime_name(part, key);
        curl_mime_data(part, val, CURL_ZERO_TERMINATED);
        p = v + strspn(v, " \t\r\n");
        if (*p != ',') break;
    }
}

int PostFile(const wchar16 *url, const wchar16 *filePath, const wchar16 *formName, const wchar16 *json, wchar16 *ret, PostProgDelegate fnCallback, void *ud)
{
    char *u = u8(url), *path = u8(filePath), *form = u8(formName), *js = u8(json);
    struct progress pr = { fnCallback, ud };
    struct buffer body = { NULL, 0 };
    long status = 0;
    CURL *c = new_request(u, &pr);
    curl_mime *mime = curl_mime_init(c);
    curl_mimepart *part = curl_mime_addpart(mime);
    curl_mime_name(part, form);
    int ok = curl_mime_filedata(part, path) == CURLE_OK;
    add_json_fields(mime, js);
    curl_easy_setopt(c, CURLOPT_MIMEPOST, mime);
    curl_easy_setopt(c, CURLOPT_WRITEFUNCTION, on_body);
    curl_easy_setopt(c, CURLOPT_WRITEDATA, &body);
    ok = ok && curl_easy_perform(c) == CURLE_OK;
    curl_easy_getinfo(c, CURLINFO_RESPONSE_CODE, &status);
    ok = ok && status >= 200 && status < 300;
    w16(ret, body.data ? body.data : "", 2048);
    curl_mime_free(mime);
    curl_easy_cleanup(c);
    free(body.data);
    free(u); free(path); free(form); free(js);
    return ok;
}

/* Starts file with the arguments split as a shell would, in dir when given; its process id, or 0. */
static pid_t start(const wchar16 *file, const wchar16 *arg, const wchar16 *dir)
{
    char *f = u8(file), *a = u8(arg), *d = u8(dir);
    wordexp_t we;
    int split = wordexp(a ? a : "", &we, WRDE_NOCMD) == 0, ready[2], failed = 0;
    pid_t pid = split && pipe2(ready, O_CLOEXEC) == 0 ? fork() : -1;
    if (pid == 0) {
        char **argv = calloc(we.we_wordc + 2, sizeof(char *));
        argv[0] = f;
        for (size_t i = 0; i < we.we_wordc; i++) argv[i + 1] = we.we_wordv[i];
        if (!(d && *d && chdir(d) != 0)) execvp(f, argv);
        if (write(ready[1], "x", 1) != 1) {}
        _exit(127);
    }
    if (pid > 0) {
        /* the pipe closes when the program has started; a byte in it means it could not */
        close(ready[1]);
        if (read(ready[0], &failed, 1) > 0) { waitpid(pid, NULL, 0); pid = 0; }
        close(ready[0]);
    }
    if (split) wordfree(&we);
    free(f); free(a); free(d);
    return pid < 0 ? 0 : pid;
}

void *RunProcess(const wchar16 *filePath, const wchar16 *arg)
{
    return (void *)(intptr_t)start(filePath, arg, NULL);
}

void RunApplication(const wchar16 *file, const wchar16 *arg, const wchar16 *dir, int bShow, int bBlock)
{
    pid_t pid = start(file, arg, dir);
    if (pid && bBlock) waitpid(pid, NULL, 0);
}

void *GetProcessByName(const wchar16 *filePath)
{
    char *name = u8(filePath), cmd[4096];
    size_t n = strlen(name);
    if (n > 4 && !strcasecmp(name + n - 4, ".exe")) name[n - 4] = 0;
    DIR *proc = opendir("/proc");
    struct dirent *e;
    long found = 0;
    while (proc && !found && (e = readdir(proc))) {
        char path[300];
        snprintf(path, sizeof path, "/proc/%s/cmdline", e->d_name);
        FILE *f = isdigit((unsigned char)e->d_name[0]) ? fopen(path, "r") : NULL;
        if (!f) continue;
        /* the program's file is cmdline's first word, which is empty once the process has ended */
        size_t len = fread(cmd, 1, sizeof cmd - 1, f);
        cmd[len] = 0;
        char *base = strrchr(cmd, '/');
        if (len && !strcasecmp(base ? base + 1 : cmd, name)) found = atol(e->d_name);
        fclose(f);
    }
    if (proc) closedir(proc);
    free(name);
    return (void *)found;
}

void SetWindowFront(void *wnd)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return;
    XRaiseWindow(d, (Window)wnd);
    XSetInputFocus(d, (Window)wnd, RevertToParent, CurrentTime);
    XCloseDisplay(d);
}

int EnumScreenResolutions(int *pw, int *ph)
{
    Display *d = XOpenDisplay(NULL);
    int n = 0;
    if (!d) return 0;
    XRRScreenSize *sizes = XRRSizes(d, DefaultScreen(d), &n);
    if (n > 128) n = 128;
    for (int i = 0; i < n; i++) {
        pw[i] = sizes[i].width;
        ph[i] = sizes[i].height;
    }
    XCloseDisplay(d);
    return n;
}

void SetScreenResolution(int pixelWidth, int pixelHeight, int scale)
{
    Display *d = XOpenDisplay(NULL);
    int n = 0;
    if (!d) return;
    Window root = DefaultRootWindow(d);
    XRRScreenSize *sizes = XRRSizes(d, DefaultScreen(d), &n);
    for (int i = 0; i < n; i++) {
        if (sizes[i].width == pixelWidth && sizes[i].height == pixelHeight) {
            XRRScreenConfiguration *cfg = XRRGetScreenInfo(d, root);
            Rotation rot;
            XRRConfigCurrentConfiguration(cfg, &rot);
            XRRSetScreenConfig(d, cfg, root, i, rot, CurrentTime);
            XRRFreeScreenConfigInfo(cfg);
            break;
        }
    }
    XCloseDisplay(d);
}
