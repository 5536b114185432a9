/* Stand-in for the maker's native engine OnDemand.dll (built as libOnDemand.so): loads text definitions (byte patterns, hosts), scans files and folders, keeps a folder quarantine, watches protected folders with inotify, runs a loopback HTTP proxy refusing listed hosts and updates definitions from a local folder. It is NOT the real engine. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <stdarg.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <errno.h>
#include <time.h>
#include <unistd.h>
#include <fcntl.h>
#include <dirent.h>
#include <limits.h>
#include <poll.h>
#include <netdb.h>
#include <ftw.h>
#include <pthread.h>
#include <sys/types.h>
#include <sys/stat.h>
#include <sys/vfs.h>
#include <sys/inotify.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <arpa/inet.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*msg_cb_t)(int, const char *);
typedef int (*wl_cb_t)(const char *, int);
typedef int (*block_cb_t)(const char *, const char *);
typedef void (*quar_cb_t)(const char *);

enum { MT_NONE = 0, MT_SCANNED = 1, MT_INFECTION = 2, MT_LOG = 3, MT_STARTED = 4, MT_THREAT = 5, MT_WEB = 7 };
enum { Q_OK = 0, Q_FAILED = 2, Q_NOTEXIST = 3 };

/* ------------------------------------------------------------------ helpers */

static msg_cb_t g_log_cb;

static char *xstrdup(const char *s)
{
	char *r = strdup(s ? s : "");
	if (!r) abort();
	return r;
}

static char *xasprintf(const char *fmt, ...)
{
	va_list ap;
	char *r = NULL;
	va_start(ap, fmt);
	if (vasprintf(&r, fmt, ap) < 0) abort();
	va_end(ap);
	return r;
}

static void send_msg(msg_cb_t cb, int type, const char *text)
{
	if (cb) cb(type, text);
}

static void elog(const char *fmt, ...)
{
	va_list ap;
	char *t = NULL;
	va_start(ap, fmt);
	if (vasprintf(&t, fmt, ap) < 0) t = NULL;
	va_end(ap);
	if (!t) return;
	if (getenv("ELRERO_ENGINE_DEBUG")) fprintf(stderr, "[OnDemand] %s\n", t);
	msg_cb_t cb = __atomic_load_n(&g_log_cb, __ATOMIC_ACQUIRE);
	send_msg(cb, MT_LOG, t);
	free(t);
}

/* BStr under Mono: UTF-16LE, NUL-terminated (length prefix before the pointer is not needed). */
static char *bstr(const uint16_t *s)
{
	if (!s) return xstrdup("");
	size_t n = 0;
	while (s[n]) n++;
	char *out = malloc(n * 3 + 1), *o = out;
	if (!out) abort();
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
			i++;
		} else if (c >= 0xD800 && c < 0xE000) {
			c = 0xFFFD;
		}
		if (c < 0x80) *o++ = (char)c;
		else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
		else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
	}
	*o = 0;
	return out;
}

typedef struct { char **v; int n; } strlist;

static void sl_add(strlist *l, const char *s)
{
	char **nv = realloc(l->v, sizeof(char *) * (l->n + 1));
	if (!nv) abort();
	l->v = nv;
	l->v[l->n++] = xstrdup(s);
}

static void sl_free(strlist *l)
{
	for (int i = 0; i < l->n; i++) free(l->v[i]);
	free(l->v);
	l->v = NULL;
	l->n = 0;
}

/* Split on sep, trim blanks around items, skip empty items. */
static strlist split(const char *s, char sep)
{
	strlist l = { NULL, 0 };
	if (!s) return l;
	while (*s) {
		const char *e = strchr(s, sep);
		if (!e) e = s + strlen(s);
		const char *a = s, *b = e;
		while (a < b && isspace((unsigned char)*a)) a++;
		while (b > a && isspace((unsigned char)b[-1])) b--;
		if (b > a) {
			char *item = strndup(a, b - a);
			sl_add(&l, item);
			free(item);
		}
		s = *e ? e + 1 : e;
	}
	return l;
}

static char *pjoin(const char *a, const char *b)
{
	size_t la = strlen(a);
	if (la && a[la - 1] == '/') return xasprintf("%s%s", a, b);
	return xasprintf("%s/%s", a, b);
}

/* True when path equals root or lies below it. */
static int under(const char *path, const char *root)
{
	size_t n = strlen(root);
	while (n > 1 && root[n - 1] == '/') n--;
	if (n == 0 || strncmp(path, root, n) != 0) return 0;
	return path[n] == 0 || path[n] == '/' || root[n - 1] == '/';
}

static int mkdirs(const char *path)
{
	char *p = xstrdup(path);
	for (char *s = p + 1; *s; s++) {
		if (*s != '/') continue;
		*s = 0;
		if (mkdir(p, 0755) && errno != EEXIST) { free(p); return -1; }
		*s = '/';
	}
	int r = mkdir(p, 0755);
	struct stat st;
	r = (r == 0 || (errno == EEXIST && stat(p, &st) == 0 && S_ISDIR(st.st_mode))) ? 0 : -1;
	free(p);
	return r;
}

static int rm_one(const char *p, const struct stat *st, int flag, struct FTW *f)
{
	(void)st; (void)f;
	return flag == FTW_DP ? rmdir(p) : unlink(p);
}

static void rmtree(const char *path)
{
	nftw(path, rm_one, 16, FTW_DEPTH | FTW_PHYS);
}

static ssize_t xread(int fd, void *b, size_t n)
{
	ssize_t r;
	do r = read(fd, b, n); while (r < 0 && errno == EINTR);
	return r;
}

static int xwrite_all(int fd, const void *b, size_t n)
{
	const char *p = b;
	while (n) {
		ssize_t w = write(fd, p, n);
		if (w < 0 && errno == EINTR) continue;
		if (w <= 0) return -1;
		p += w;
		n -= (size_t)w;
	}
	return 0;
}

/* Copy src to dst; returns 0, -1 on error, -2 when *stop became set (dst removed). */
static int copy_file(const char *src, const char *dst, int64_t *done, volatile int *stop)
{
	int in = open(src, O_RDONLY | O_CLOEXEC);
	if (in < 0) return -1;
	struct stat st;
	fstat(in, &st);
	int out = open(dst, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, st.st_mode & 07777);
	if (out < 0) { close(in); return -1; }
	char *buf = malloc(1 << 16);
	int rc = buf ? 0 : -1;
	while (rc == 0) {
		if (stop && __atomic_load_n(stop, __ATOMIC_ACQUIRE)) { rc = -2; break; }
		ssize_t n = xread(in, buf, 1 << 16);
		if (n < 0) { rc = -1; break; }
		if (n == 0) break;
		if (xwrite_all(out, buf, (size_t)n)) { rc = -1; break; }
		if (done) __atomic_add_fetch(done, n, __ATOMIC_RELEASE);
	}
	free(buf);
	close(in);
	if (close(out) && rc == 0) rc = -1;
	if (rc) unlink(dst);
	return rc;
}

static int move_file(const char *src, const char *dst)
{
	if (rename(src, dst) == 0) return 0;
	if (errno != EXDEV) return -1;
	if (copy_file(src, dst, NULL, NULL)) return -1;
	if (unlink(src)) { unlink(dst); return -1; }
	return 0;
}

/* ------------------------------------------------------------------ definitions */

typedef struct { char *name; unsigned char *pat; size_t len; } fdef;
typedef struct defs { int refs; fdef *f; int nf; strlist hosts; size_t maxlen; } defs_t;

static pthread_mutex_t g_defs_mu = PTHREAD_MUTEX_INITIALIZER;

static void defs_unref(defs_t *d)
{
	if (!d) return;
	pthread_mutex_lock(&g_defs_mu);
	int left = --d->refs;
	pthread_mutex_unlock(&g_defs_mu);
	if (left) return;
	for (int i = 0; i < d->nf; i++) { free(d->f[i].name); free(d->f[i].pat); }
	free(d->f);
	sl_free(&d->hosts);
	free(d);
}

static defs_t *defs_ref(defs_t **slot)
{
	pthread_mutex_lock(&g_defs_mu);
	defs_t *d = *slot;
	if (d) d->refs++;
	pthread_mutex_unlock(&g_defs_mu);
	return d;
}

static void defs_set(defs_t **slot, defs_t *d)
{
	pthread_mutex_lock(&g_defs_mu);
	defs_t *old = *slot;
	*slot = d;
	pthread_mutex_unlock(&g_defs_mu);
	defs_unref(old);
}

static int hexval(int c)
{
	if (c >= '0' && c <= '9') return c - '0';
	c = tolower(c);
	return (c >= 'a' && c <= 'f') ? c - 'a' + 10 : -1;
}

static char *lower_host(const char *h)
{
	char *r = xstrdup(h);
	for (char *p = r; *p; p++) *p = (char)tolower((unsigned char)*p);
	size_t n = strlen(r);
	while (n && r[n - 1] == '.') r[--n] = 0;
	return r;
}

/* Load <enginePath>/definitions.txt; NULL when it cannot be read. */
static defs_t *defs_load(const char *engine_path)
{
	if (!engine_path || !*engine_path) return NULL;
	char *fn = pjoin(engine_path, "definitions.txt");
	FILE *f = fopen(fn, "re");
	if (!f) { elog("definitions not readable: %s", fn); free(fn); return NULL; }
	defs_t *d = calloc(1, sizeof *d);
	if (!d) abort();
	d->refs = 1;
	char *line = NULL;
	size_t cap = 0;
	int lineno = 0;
	while (getline(&line, &cap, f) > 0) {
		lineno++;
		char *save = NULL, *kw = strtok_r(line, " \t\r\n", &save);
		if (!kw || kw[0] == '#') continue;
		if (!strcasecmp(kw, "FILE")) {
			char *name = strtok_r(NULL, " \t\r\n", &save), *hex = strtok_r(NULL, " \t\r\n", &save);
			size_t hl = hex ? strlen(hex) : 0;
			if (!name || !hl || hl % 2) { elog("definitions line %d: bad FILE entry", lineno); continue; }
			unsigned char *pat = malloc(hl / 2);
			int ok = pat != NULL;
			for (size_t i = 0; ok && i < hl / 2; i++) {
				int a = hexval(hex[2 * i]), b = hexval(hex[2 * i + 1]);
				if (a < 0 || b < 0) ok = 0;
				else pat[i] = (unsigned char)(a * 16 + b);
			}
			if (!ok) { free(pat); elog("definitions line %d: bad hex", lineno); continue; }
			fdef *nf = realloc(d->f, sizeof(fdef) * (d->nf + 1));
			if (!nf) abort();
			d->f = nf;
			for (char *p = name; *p; p++) if (*p == '|' || *p == ';') *p = '_';
			d->f[d->nf].name = xstrdup(name);
			d->f[d->nf].pat = pat;
			d->f[d->nf].len = hl / 2;
			if (hl / 2 > d->maxlen) d->maxlen = hl / 2;
			d->nf++;
		} else if (!strcasecmp(kw, "HOST")) {
			char *h = strtok_r(NULL, " \t\r\n", &save);
			if (!h) continue;
			char *lh = lower_host(h);
			sl_add(&d->hosts, lh);
			free(lh);
		} else {
			elog("definitions line %d: unknown keyword %s", lineno, kw);
		}
	}
	free(line);
	fclose(f);
	elog("definitions loaded from %s: %d file patterns, %d hosts", fn, d->nf, d->hosts.n);
	free(fn);
	return d;
}

/* Returns the threat name (owned by d) or NULL when clean, unreadable or stopped. */
static const char *scan_file(defs_t *d, const char *path, volatile int *stop)
{
	if (!d || d->nf == 0) return NULL;
	int fd = open(path, O_RDONLY | O_NONBLOCK | O_CLOEXEC | O_NOCTTY);
	if (fd < 0) return NULL;
	struct stat st;
	if (fstat(fd, &st) || !S_ISREG(st.st_mode)) { close(fd); return NULL; }
	const size_t chunk = 1 << 20;
	unsigned char *buf = malloc(chunk + d->maxlen);
	if (!buf) { close(fd); return NULL; }
	size_t keep = 0;
	const char *hit = NULL;
	for (;;) {
		if (stop && __atomic_load_n(stop, __ATOMIC_ACQUIRE)) break;
		ssize_t n = xread(fd, buf + keep, chunk);
		if (n <= 0) break;
		size_t total = keep + (size_t)n;
		for (int i = 0; i < d->nf && !hit; i++)
			if (d->f[i].len <= total && memmem(buf, total, d->f[i].pat, d->f[i].len)) hit = d->f[i].name;
		if (hit) break;
		keep = d->maxlen > 1 ? d->maxlen - 1 : 0;
		if (keep > total) keep = total;
		memmove(buf, buf + total - keep, keep);
	}
	free(buf);
	close(fd);
	return hit;
}

static int host_listed(defs_t *d, const char *host)
{
	if (!d) return 0;
	for (int i = 0; i < d->hosts.n; i++) {
		const char *h = d->hosts.v[i];
		size_t lh = strlen(host), ll = strlen(h);
		if (!strcmp(host, h) || (lh > ll && host[lh - ll - 1] == '.' && !strcmp(host + lh - ll, h))) return 1;
	}
	return 0;
}

/* ------------------------------------------------------------------ on-demand scanning */

static defs_t *g_scan_defs;
static char *g_engine_path;
static char *g_base_path, *g_quar_path;
static pthread_mutex_t g_cfg_mu = PTHREAD_MUTEX_INITIALIZER;

typedef struct scanner {
	msg_cb_t msg;
	wl_cb_t wl;
	int settings[8];
	int sid;
	int counter;
	volatile int stop;
} scanner_t;

static int stopped(scanner_t *s) { return __atomic_load_n(&s->stop, __ATOMIC_ACQUIRE); }

static void scan_one(scanner_t *s, defs_t *d, const char *path)
{
	int id = ++s->counter;
	const char *threat = scan_file(d, path, &s->stop);
	if (threat && s->wl && (s->wl(path, 0) || s->wl(path, 1))) threat = NULL;
	char *t = xasprintf("%d|%d|0|0|%s|%s", id, s->sid, threat ? threat : "", path);
	send_msg(s->msg, MT_SCANNED, t);
	free(t);
	if (threat) {
		t = xasprintf("%d|%d|1|0|%s|%s", id, s->sid, threat, path);
		send_msg(s->msg, MT_INFECTION, t);
		free(t);
	}
}

static int pseudo_fs(const char *dir)
{
	struct statfs sf;
	if (statfs(dir, &sf)) return 1;
	switch ((unsigned long)sf.f_type) {
	case 0x9fa0: /* proc */ case 0x62656572: /* sysfs */ case 0x27e0eb: /* cgroup */ case 0x63677270: /* cgroup2 */
	case 0x64626720: /* debugfs */ case 0x73636673: /* securityfs */ case 0x74726163: /* tracefs */ case 0x1cd1: /* devpts */
		return 1;
	}
	return 0;
}

/* Recursive walk; symbolic links inside folders are not followed, so there are no loops. */
static void walk(scanner_t *s, defs_t *d, const char *dir, dev_t dev, int depth)
{
	if (depth > 256 || stopped(s)) return;
	DIR *dh = opendir(dir);
	if (!dh) { elog("cannot open folder %s: %s", dir, strerror(errno)); return; }
	struct dirent *e;
	while (!stopped(s) && (e = readdir(dh))) {
		if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
		char *p = pjoin(dir, e->d_name);
		struct stat st;
		if (lstat(p, &st) == 0) {
			if (S_ISDIR(st.st_mode)) {
				if (st.st_dev == dev || !pseudo_fs(p)) walk(s, d, p, st.st_dev, depth + 1);
			} else if (S_ISREG(st.st_mode)) {
				scan_one(s, d, p);
			}
		}
		free(p);
	}
	closedir(dh);
}

static void scan_paths(scanner_t *s, const char *joined)
{
	defs_t *d = defs_ref(&g_scan_defs);
	if (!d) {
		pthread_mutex_lock(&g_cfg_mu);
		char *ep = xstrdup(g_engine_path);
		pthread_mutex_unlock(&g_cfg_mu);
		defs_t *nd = defs_load(ep);
		free(ep);
		if (nd) { defs_set(&g_scan_defs, nd); d = defs_ref(&g_scan_defs); }
		else elog("scanning without definitions");
	}
	strlist l = split(joined, ';');
	for (int i = 0; i < l.n && !stopped(s); i++) {
		const char *p = l.v[i];
		if (!strcasecmp(p, "<System>")) continue;
		struct stat st;
		if (stat(p, &st)) { elog("scan path missing: %s", p); continue; }
		if (S_ISDIR(st.st_mode)) {
			if (!pseudo_fs(p)) walk(s, d, p, st.st_dev, 0);
		} else if (S_ISREG(st.st_mode)) {
			scan_one(s, d, p);
		}
	}
	sl_free(&l);
	defs_unref(d);
}

EXPORT void InitScan(const uint16_t *sdk, const uint16_t *url, const uint16_t *enginePath, const uint16_t *quarPath, const uint16_t *quarFolder)
{
	(void)sdk; (void)url;
	char *ep = bstr(enginePath);
	pthread_mutex_lock(&g_cfg_mu);
	free(g_engine_path); g_engine_path = ep;
	free(g_base_path); g_base_path = bstr(quarPath);
	free(g_quar_path); g_quar_path = bstr(quarFolder);
	pthread_mutex_unlock(&g_cfg_mu);
	defs_set(&g_scan_defs, defs_load(ep));
}

EXPORT void CleanUp(void)
{
	defs_set(&g_scan_defs, NULL); /* reloaded from the engine path by the next scan */
}

EXPORT void UninitializeScanner(void)
{
	defs_set(&g_scan_defs, NULL);
}

EXPORT void SetMesageRegisterDelegate(void *cb)
{
	__atomic_store_n(&g_log_cb, (msg_cb_t)cb, __ATOMIC_RELEASE);
}

EXPORT void *CreateScanner(void *msg, void *wl, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanCookies, int scanRegistry, int scanProcesses, int scanAction, int scannId)
{
	scanner_t *s = calloc(1, sizeof *s);
	if (!s) return NULL;
	s->msg = (msg_cb_t)msg;
	s->wl = (wl_cb_t)wl;
	int v[8] = { smartScan, scanArchives, scanEmails, deepScan, scanCookies, scanRegistry, scanProcesses, scanAction };
	memcpy(s->settings, v, sizeof v);
	s->sid = scannId;
	return s;
}

EXPORT void SetSettings2(void *h, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanCookies, int scanRegistry, int scanProcesses, int scanAction)
{
	scanner_t *s = h;
	if (!s) return;
	int v[8] = { smartScan, scanArchives, scanEmails, deepScan, scanCookies, scanRegistry, scanProcesses, scanAction };
	memcpy(s->settings, v, sizeof v);
}

EXPORT void DestroyScanner(void *h) { free(h); }

EXPORT void Start(void *h, const char *paths)
{
	scanner_t *s = h;
	if (!s) return;
	__atomic_store_n(&s->stop, 0, __ATOMIC_RELEASE);
	scan_paths(s, paths ? paths : "");
}

EXPORT void Stop(void *h)
{
	scanner_t *s = h;
	if (s) __atomic_store_n(&s->stop, 1, __ATOMIC_RELEASE);
}

/* ------------------------------------------------------------------ quarantine */

static pthread_mutex_t g_quar_mu = PTHREAD_MUTEX_INITIALIZER;
static quar_cb_t g_quar_cb;

/* Paths this library wrote itself (restore/extract), so real time does not report them as ARW. */
#define SELFW 32
static struct { char *path; time_t t; } g_selfw[SELFW];
static int g_selfw_i;
static pthread_mutex_t g_selfw_mu = PTHREAD_MUTEX_INITIALIZER;

static void selfw_add(const char *p)
{
	pthread_mutex_lock(&g_selfw_mu);
	free(g_selfw[g_selfw_i].path);
	g_selfw[g_selfw_i].path = xstrdup(p);
	g_selfw[g_selfw_i].t = time(NULL);
	g_selfw_i = (g_selfw_i + 1) % SELFW;
	pthread_mutex_unlock(&g_selfw_mu);
}

static int selfw_has(const char *p)
{
	int r = 0;
	pthread_mutex_lock(&g_selfw_mu);
	for (int i = 0; i < SELFW && !r; i++)
		r = g_selfw[i].path && !strcmp(g_selfw[i].path, p) && time(NULL) - g_selfw[i].t < 10;
	pthread_mutex_unlock(&g_selfw_mu);
	return r;
}

typedef struct { char threat[256]; long long date, size; unsigned mode; char *path; } qinfo;

static int is_id(const char *s)
{
	if (!*s || strlen(s) > 18) return 0;
	for (; *s; s++) if (!isdigit((unsigned char)*s)) return 0;
	return 1;
}

static int qinfo_read(const char *folder, const char *id, qinfo *q)
{
	memset(q, 0, sizeof *q);
	char *ip = xasprintf("%s/%s.info", folder, id);
	FILE *f = fopen(ip, "re");
	free(ip);
	if (!f) return -1;
	char *line = NULL;
	size_t cap = 0;
	ssize_t n;
	while ((n = getline(&line, &cap, f)) > 0) {
		if (line[n - 1] == '\n') line[--n] = 0;
		if (!strncmp(line, "threat=", 7)) snprintf(q->threat, sizeof q->threat, "%s", line + 7);
		else if (!strncmp(line, "date=", 5)) q->date = atoll(line + 5);
		else if (!strncmp(line, "size=", 5)) q->size = atoll(line + 5);
		else if (!strncmp(line, "mode=", 5)) q->mode = (unsigned)strtoul(line + 5, NULL, 8);
		else if (!strncmp(line, "path=", 5)) { free(q->path); q->path = xstrdup(line + 5); }
	}
	free(line);
	fclose(f);
	return q->path ? 0 : -1;
}

static long long next_qid(const char *folder)
{
	long long max = 0;
	DIR *d = opendir(folder);
	struct dirent *e;
	while (d && (e = readdir(d))) {
		char *dot = strchr(e->d_name, '.');
		if (!dot) continue;
		char *idp = strndup(e->d_name, dot - e->d_name);
		if (is_id(idp) && atoll(idp) > max) max = atoll(idp);
		free(idp);
	}
	if (d) closedir(d);
	return max + 1;
}

static int quar_add_one(const char *folder, const char *path, const char *threat)
{
	struct stat st;
	if (lstat(path, &st)) return Q_NOTEXIST;
	if (!S_ISREG(st.st_mode)) return Q_FAILED;
	long long id = next_qid(folder);
	char *bin = xasprintf("%s/%lld.bin", folder, id), *info = xasprintf("%s/%lld.info", folder, id);
	char *tmp = xasprintf("%s/%lld.info.tmp", folder, id);
	int rc = Q_FAILED;
	FILE *f = fopen(tmp, "we");
	if (f) {
		char *safe = xstrdup(threat && *threat ? threat : "Unknown");
		for (char *p = safe; *p; p++) if (*p == '|' || *p == '\n') *p = '_';
		fprintf(f, "threat=%s\ndate=%lld\nsize=%lld\nmode=%o\npath=%s\n", safe, (long long)time(NULL), (long long)st.st_size, (unsigned)(st.st_mode & 07777), path);
		free(safe);
		if (fclose(f) == 0 && move_file(path, bin) == 0) {
			if (rename(tmp, info) == 0) rc = Q_OK;
			else move_file(bin, path);
		}
		unlink(tmp);
	}
	elog("quarantine add %s as %lld: %d", path, id, rc);
	free(bin); free(info); free(tmp);
	return rc;
}

EXPORT int AddToQuarantine(const uint16_t *quarFolder, const char *joinedPaths, const uint16_t *joinedThreatNames)
{
	char *folder = bstr(quarFolder), *names = bstr(joinedThreatNames);
	strlist pl = split(joinedPaths, ';'), nl = split(names, ';');
	int rc = Q_OK;
	pthread_mutex_lock(&g_quar_mu);
	if (!*folder || mkdirs(folder)) rc = Q_FAILED;
	for (int i = 0; rc != Q_FAILED && i < pl.n; i++) {
		const char *t = i < nl.n ? nl.v[i] : (nl.n ? nl.v[nl.n - 1] : "Unknown");
		int r = quar_add_one(folder, pl.v[i], t);
		if (r == Q_FAILED) rc = Q_FAILED;
		else if (r == Q_NOTEXIST) rc = Q_NOTEXIST;
	}
	if (pl.n == 0 && rc == Q_OK) rc = Q_NOTEXIST;
	pthread_mutex_unlock(&g_quar_mu);
	sl_free(&pl); sl_free(&nl);
	free(folder); free(names);
	return rc;
}

EXPORT void ExposeQuarFileDelegate(void *cb) { __atomic_store_n(&g_quar_cb, (quar_cb_t)cb, __ATOMIC_RELEASE); }
EXPORT int LoadQuarLibrary(void) { return 0; }
EXPORT int UnloadQuarLibrary(void) { return 0; }

static int cmp_ll(const void *a, const void *b)
{
	long long x = *(const long long *)a, y = *(const long long *)b;
	return (x > y) - (x < y);
}

EXPORT int ShowQuarFiles(const uint16_t *quarFolder)
{
	char *folder = bstr(quarFolder);
	long long *ids = NULL;
	int n = 0, count = 0;
	pthread_mutex_lock(&g_quar_mu);
	if (*folder) mkdirs(folder);
	DIR *d = opendir(folder);
	struct dirent *e;
	while (d && (e = readdir(d))) {
		size_t l = strlen(e->d_name);
		if (l < 6 || strcmp(e->d_name + l - 5, ".info")) continue;
		char *idp = strndup(e->d_name, l - 5);
		if (is_id(idp)) {
			long long *ni = realloc(ids, sizeof(long long) * (n + 1));
			if (!ni) abort();
			ids = ni;
			ids[n++] = atoll(idp);
		}
		free(idp);
	}
	if (d) closedir(d);
	qsort(ids, n, sizeof(long long), cmp_ll);
	quar_cb_t cb = __atomic_load_n(&g_quar_cb, __ATOMIC_ACQUIRE);
	for (int i = 0; i < n; i++) {
		char idb[32];
		qinfo q;
		snprintf(idb, sizeof idb, "%lld", ids[i]);
		if (qinfo_read(folder, idb, &q) == 0) {
			char *t = xasprintf("%s|%s|%lld|%lld|%s", idb, q.threat, q.date, q.size, q.path);
			if (cb) cb(t);
			free(t);
			count++;
		}
		free(q.path);
	}
	pthread_mutex_unlock(&g_quar_mu);
	free(ids);
	free(folder);
	return count;
}

enum { QOP_DELETE, QOP_RESTORE, QOP_EXTRACT };

static int quar_op_one(const char *folder, const char *id, int op, const char *to)
{
	if (!is_id(id)) return -1;
	char *bin = xasprintf("%s/%s.bin", folder, id), *info = xasprintf("%s/%s.info", folder, id);
	qinfo q;
	int rc = -1, have = qinfo_read(folder, id, &q) == 0;
	if (op == QOP_DELETE) {
		int a = unlink(bin), b = unlink(info);
		rc = (a == 0 || b == 0) ? 0 : -1;
	} else if (have && access(bin, F_OK) == 0) {
		char *slash = strrchr(q.path, '/');
		if (op == QOP_RESTORE) {
			char *dir = slash && slash != q.path ? strndup(q.path, slash - q.path) : xstrdup("/");
			if (mkdirs(dir) == 0) {
				selfw_add(q.path);
				if (move_file(bin, q.path) == 0) {
					if (q.mode) chmod(q.path, q.mode);
					unlink(info);
					rc = 0;
				}
			}
			free(dir);
		} else if (mkdirs(to) == 0) {
			char *dst = pjoin(to, slash ? slash + 1 : q.path);
			selfw_add(dst);
			rc = copy_file(bin, dst, NULL, NULL) == 0 ? 0 : -1;
			free(dst);
		}
	}
	elog("quarantine %s %s: %s", op == QOP_DELETE ? "delete" : op == QOP_RESTORE ? "restore" : "extract", id, rc ? "failed" : "ok");
	free(q.path); free(bin); free(info);
	return rc;
}

static int quar_op(const uint16_t *quarFolder, const uint16_t *joinedIds, int op, const uint16_t *toFolder)
{
	char *folder = bstr(quarFolder), *ids = bstr(joinedIds), *to = bstr(toFolder);
	strlist l = split(ids, ';');
	int failed = 0;
	pthread_mutex_lock(&g_quar_mu);
	for (int i = 0; i < l.n; i++)
		if (quar_op_one(folder, l.v[i], op, to)) failed++;
	pthread_mutex_unlock(&g_quar_mu);
	sl_free(&l);
	free(folder); free(ids); free(to);
	return failed;
}

EXPORT int DeleteQuarFiles(const uint16_t *f, const uint16_t *ids) { return quar_op(f, ids, QOP_DELETE, NULL); }
EXPORT int RestoreQuarFiles(const uint16_t *f, const uint16_t *ids) { return quar_op(f, ids, QOP_RESTORE, NULL); }
EXPORT int ExtractQuarFiles(const uint16_t *f, const uint16_t *ids, const uint16_t *to) { return quar_op(f, ids, QOP_EXTRACT, to); }

/* ------------------------------------------------------------------ /proc helpers */

static int pid_dirs(DIR *d, int *pid)
{
	struct dirent *e;
	while ((e = readdir(d))) {
		if (!isdigit((unsigned char)e->d_name[0])) continue;
		*pid = atoi(e->d_name);
		if (*pid != getpid()) return 1;
	}
	return 0;
}

/* Pid of another process holding an fd whose link text equals target, or -1. */
static int proc_find_fd(const char *target)
{
	DIR *p = opendir("/proc");
	int pid, found = -1;
	char lnk[PATH_MAX + 1];
	while (p && found < 0 && pid_dirs(p, &pid)) {
		char fdd[64];
		snprintf(fdd, sizeof fdd, "/proc/%d/fd", pid);
		DIR *f = opendir(fdd);
		struct dirent *e;
		while (f && found < 0 && (e = readdir(f))) {
			if (e->d_name[0] == '.') continue;
			char *fp = pjoin(fdd, e->d_name);
			ssize_t n = readlink(fp, lnk, PATH_MAX);
			free(fp);
			if (n > 0) { lnk[n] = 0; if (!strcmp(lnk, target)) found = pid; }
		}
		if (f) closedir(f);
	}
	if (p) closedir(p);
	return found;
}

/* Newest other process whose working folder is dir or below it, or -1. */
static int proc_find_cwd(const char *dir)
{
	DIR *p = opendir("/proc");
	int pid, found = -1;
	char lnk[PATH_MAX + 1], cp[64];
	while (p && pid_dirs(p, &pid)) {
		snprintf(cp, sizeof cp, "/proc/%d/cwd", pid);
		ssize_t n = readlink(cp, lnk, PATH_MAX);
		if (n > 0) { lnk[n] = 0; if (under(lnk, dir) && pid > found) found = pid; }
	}
	if (p) closedir(p);
	return found;
}

static void pid_exe(int pid, char *out, size_t cap)
{
	char p[64];
	snprintf(p, sizeof p, "/proc/%d/exe", pid);
	ssize_t n = pid > 0 ? readlink(p, out, cap - 1) : -1;
	if (n > 0) out[n] = 0;
	else snprintf(out, cap, "unknown");
}

/* ------------------------------------------------------------------ real time */

#define WCACHE 16
static struct {
	pthread_mutex_t mu;
	msg_cb_t msg;
	wl_cb_t wl;
	block_cb_t block;
	strlist prot, trusted;
	int scan_enabled, main_pid;
	char *engine_path;
	defs_t *defs;
	pthread_t th;
	int ifd, loaded, running, counter;
	volatile int stop;
	struct { int wd; char *path; } *w;
	int nw;
	struct { char *path; int pid; } wc[WCACHE];
	int wci;
} rt = { .mu = PTHREAD_MUTEX_INITIALIZER, .ifd = -1, .scan_enabled = 1 };

static void rt_add_tree(const char *dir, int depth)
{
	if (depth > 64 || rt.nw > 8192) return;
	int wd = inotify_add_watch(rt.ifd, dir, IN_CLOSE_WRITE | IN_MOVED_TO | IN_CREATE | IN_MODIFY | IN_ONLYDIR | IN_DONT_FOLLOW);
	if (wd < 0) { elog("real time cannot watch %s: %s", dir, strerror(errno)); return; }
	int known = 0;
	for (int i = 0; i < rt.nw; i++)
		if (rt.w[i].wd == wd) { free(rt.w[i].path); rt.w[i].path = xstrdup(dir); known = 1; }
	if (!known) {
		void *nw = realloc(rt.w, sizeof(*rt.w) * (rt.nw + 1));
		if (!nw) abort();
		rt.w = nw;
		rt.w[rt.nw].wd = wd;
		rt.w[rt.nw++].path = xstrdup(dir);
	}
	DIR *d = opendir(dir);
	struct dirent *e;
	while (d && (e = readdir(d))) {
		if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
		char *p = pjoin(dir, e->d_name);
		struct stat st;
		if (lstat(p, &st) == 0 && S_ISDIR(st.st_mode)) rt_add_tree(p, depth + 1);
		free(p);
	}
	if (d) closedir(d);
}

static const char *rt_wd_path(int wd)
{
	for (int i = 0; i < rt.nw; i++) if (rt.w[i].wd == wd) return rt.w[i].path;
	return NULL;
}

static int rt_protected(const char *path)
{
	int r = 0;
	pthread_mutex_lock(&rt.mu);
	for (int i = 0; i < rt.prot.n && !r; i++) r = under(path, rt.prot.v[i]);
	pthread_mutex_unlock(&rt.mu);
	return r;
}

static void rt_note_writer(const char *path)
{
	for (int i = 0; i < WCACHE; i++) if (rt.wc[i].path && !strcmp(rt.wc[i].path, path)) return;
	int pid = proc_find_fd(path);
	if (pid < 0) return;
	free(rt.wc[rt.wci].path);
	rt.wc[rt.wci].path = xstrdup(path);
	rt.wc[rt.wci].pid = pid;
	rt.wci = (rt.wci + 1) % WCACHE;
}

static int rt_take_writer(const char *path)
{
	for (int i = 0; i < WCACHE; i++)
		if (rt.wc[i].path && !strcmp(rt.wc[i].path, path)) {
			free(rt.wc[i].path);
			rt.wc[i].path = NULL;
			return rt.wc[i].pid;
		}
	return -1;
}

static void rt_arw(const char *path)
{
	int pid = rt_take_writer(path);
	if (pid < 0) pid = proc_find_fd(path);
	if (pid < 0) {
		char *dir = xstrdup(path), *sl = strrchr(dir, '/');
		if (sl && sl != dir) *sl = 0;
		pid = proc_find_cwd(dir);
		free(dir);
	}
	char exe[PATH_MAX];
	pid_exe(pid, exe, sizeof exe);
	pthread_mutex_lock(&rt.mu);
	int trusted = pid > 0 && pid == rt.main_pid;
	for (int i = 0; i < rt.trusted.n && !trusted; i++) trusted = under(exe, rt.trusted.v[i]) || !strcmp(exe, rt.trusted.v[i]);
	block_cb_t cb = rt.block;
	pthread_mutex_unlock(&rt.mu);
	if (trusted) return;
	elog("ARW: %s (pid %d) wrote %s", exe, pid, path);
	if (cb) cb(exe, path);
}

static void rt_file(const char *path)
{
	if (rt_protected(path) && !selfw_has(path)) rt_arw(path);
	else rt_take_writer(path);
	pthread_mutex_lock(&rt.mu);
	int enabled = rt.scan_enabled;
	wl_cb_t wl = rt.wl;
	msg_cb_t msg = rt.msg;
	pthread_mutex_unlock(&rt.mu);
	if (!enabled) return;
	defs_t *d = defs_ref(&rt.defs);
	const char *threat = scan_file(d, path, &rt.stop);
	if (threat && !(wl && wl(path, 0))) {
		char *t = xasprintf("%d|0|1|0|%s|%s", ++rt.counter, threat, path);
		elog("real time threat %s", t);
		send_msg(msg, MT_THREAT, t);
		free(t);
	}
	defs_unref(d);
}

/* Files already inside a folder that appeared (moved in or created with content). */
static void rt_scan_tree(const char *dir, int depth)
{
	DIR *d = depth < 64 ? opendir(dir) : NULL;
	struct dirent *e;
	while (d && !rt.stop && (e = readdir(d))) {
		if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
		char *p = pjoin(dir, e->d_name);
		struct stat st;
		if (lstat(p, &st) == 0) {
			if (S_ISDIR(st.st_mode)) rt_scan_tree(p, depth + 1);
			else if (S_ISREG(st.st_mode)) rt_file(p);
		}
		free(p);
	}
	if (d) closedir(d);
}

static void *rt_thread(void *arg)
{
	(void)arg;
	char buf[64 * 1024] __attribute__((aligned(__alignof__(struct inotify_event))));
	while (!__atomic_load_n(&rt.stop, __ATOMIC_ACQUIRE)) {
		struct pollfd pf = { rt.ifd, POLLIN, 0 };
		int pr = poll(&pf, 1, 250);
		if (pr <= 0) continue;
		ssize_t n = xread(rt.ifd, buf, sizeof buf);
		if (n <= 0) continue;
		for (char *p = buf; p < buf + n;) {
			struct inotify_event *ev = (struct inotify_event *)p;
			p += sizeof *ev + ev->len;
			if (ev->mask & IN_Q_OVERFLOW) { elog("real time event queue overflow"); continue; }
			if (ev->mask & IN_IGNORED) {
				for (int i = 0; i < rt.nw; i++)
					if (rt.w[i].wd == ev->wd) { free(rt.w[i].path); rt.w[i] = rt.w[--rt.nw]; break; }
				continue;
			}
			const char *dir = rt_wd_path(ev->wd);
			if (!dir || !ev->len) continue;
			char *path = pjoin(dir, ev->name);
			if (ev->mask & IN_ISDIR) {
				if (ev->mask & (IN_CREATE | IN_MOVED_TO)) { rt_add_tree(path, 0); rt_scan_tree(path, 0); }
			} else if (ev->mask & (IN_CLOSE_WRITE | IN_MOVED_TO)) {
				rt_file(path);
			} else if (ev->mask & (IN_CREATE | IN_MODIFY)) {
				if (rt_protected(path)) rt_note_writer(path);
			}
			free(path);
		}
	}
	return NULL;
}

static void rt_stop(void)
{
	if (rt.running) {
		__atomic_store_n(&rt.stop, 1, __ATOMIC_RELEASE);
		pthread_join(rt.th, NULL);
		rt.running = 0;
	}
	if (rt.ifd >= 0) close(rt.ifd);
	rt.ifd = -1;
	for (int i = 0; i < rt.nw; i++) free(rt.w[i].path);
	free(rt.w);
	rt.w = NULL;
	rt.nw = 0;
	for (int i = 0; i < WCACHE; i++) { free(rt.wc[i].path); rt.wc[i].path = NULL; }
}

static pthread_mutex_t g_rt_ctl = PTHREAD_MUTEX_INITIALIZER;

static int rt_start(void)
{
	rt_stop();
	pthread_mutex_lock(&rt.mu);
	char *ep = xstrdup(rt.engine_path);
	strlist roots = { NULL, 0 };
	for (int i = 0; i < rt.prot.n; i++) sl_add(&roots, rt.prot.v[i]);
	msg_cb_t msg = rt.msg;
	pthread_mutex_unlock(&rt.mu);
	defs_set(&rt.defs, defs_load(ep));
	free(ep);
	strlist extra = split(getenv("ELRERO_RT_PATHS"), ';');
	for (int i = 0; i < extra.n; i++) sl_add(&roots, extra.v[i]);
	sl_free(&extra);
	rt.ifd = inotify_init1(IN_NONBLOCK | IN_CLOEXEC);
	if (rt.ifd < 0) { elog("inotify_init1 failed: %s", strerror(errno)); sl_free(&roots); return 1; }
	for (int i = 0; i < roots.n; i++) rt_add_tree(roots.v[i], 0);
	sl_free(&roots);
	rt.stop = 0;
	if (pthread_create(&rt.th, NULL, rt_thread, NULL)) { close(rt.ifd); rt.ifd = -1; return 2; }
	rt.running = 1;
	rt.loaded = 1;
	elog("real time started, %d folders watched", rt.nw);
	send_msg(msg, MT_STARTED, "");
	return 0;
}

EXPORT void SetRTSettings(const uint16_t *arw, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanAction, int mainPid, int purchased, int scanEnabled)
{
	(void)arw; (void)smartScan; (void)scanArchives; (void)scanEmails; (void)deepScan; (void)scanAction; (void)purchased;
	pthread_mutex_lock(&rt.mu);
	rt.scan_enabled = scanEnabled;
	rt.main_pid = mainPid;
	pthread_mutex_unlock(&rt.mu);
}

static void set_list(strlist *dst, const uint16_t *joined)
{
	char *s = bstr(joined);
	strlist l = split(s, ';');
	free(s);
	for (int i = 0; i < l.n; i++) { size_t n = strlen(l.v[i]); while (n > 1 && l.v[i][n - 1] == '/') l.v[i][--n] = 0; }
	pthread_mutex_lock(&rt.mu);
	strlist old = *dst;
	*dst = l;
	pthread_mutex_unlock(&rt.mu);
	sl_free(&old);
}

EXPORT void AddProtectedPaths(const uint16_t *p) { set_list(&rt.prot, p); }
EXPORT void AddTrustedPaths(const uint16_t *p) { set_list(&rt.trusted, p); }
EXPORT void OnAccessRegisterDelegate(void *cb) { pthread_mutex_lock(&rt.mu); rt.msg = (msg_cb_t)cb; pthread_mutex_unlock(&rt.mu); }
EXPORT void OnDemandIsWihiteListedDelegate(void *cb) { pthread_mutex_lock(&rt.mu); rt.wl = (wl_cb_t)cb; pthread_mutex_unlock(&rt.mu); }
EXPORT void BlockProcessDelegate(void *cb) { pthread_mutex_lock(&rt.mu); rt.block = (block_cb_t)cb; pthread_mutex_unlock(&rt.mu); }

EXPORT int StartRealTimeWithArw(const uint16_t *basePath, const uint16_t *enginePath, const uint16_t *quarPath, const uint16_t *quarFolder)
{
	(void)basePath; (void)quarPath; (void)quarFolder; /* basePath comes with a "\??\" prefix; unused here */
	char *ep = bstr(enginePath);
	pthread_mutex_lock(&g_rt_ctl);
	pthread_mutex_lock(&rt.mu);
	free(rt.engine_path);
	rt.engine_path = ep;
	pthread_mutex_unlock(&rt.mu);
	int r = rt_start();
	pthread_mutex_unlock(&g_rt_ctl);
	return r;
}

EXPORT void UnloadRtEngine(void)
{
	pthread_mutex_lock(&g_rt_ctl);
	rt_stop();
	rt.loaded = 0;
	defs_set(&rt.defs, NULL);
	elog("real time stopped");
	pthread_mutex_unlock(&g_rt_ctl);
}

EXPORT void FastRestart(void)
{
	pthread_mutex_lock(&g_rt_ctl);
	if (rt.loaded) rt_start();
	pthread_mutex_unlock(&g_rt_ctl);
}

EXPORT int IsLoaded(void) { return rt.loaded ? 1 : 0; }
EXPORT int IsRuning(void) { return rt.running ? 1 : 0; }

/* ------------------------------------------------------------------ web protection */

typedef struct refusal { struct refusal *next; char *text; } refusal;

static struct {
	pthread_mutex_t mu;
	strlist ignored;
	defs_t *defs;
	int lfd, running, port;
	volatile int gen;
	pthread_t th;
	refusal *head, *tail;
	int queued;
} web = { .mu = PTHREAD_MUTEX_INITIALIZER, .lfd = -1 };

static pthread_mutex_t g_web_ctl = PTHREAD_MUTEX_INITIALIZER;

static void web_queue(const char *text)
{
	refusal *r = calloc(1, sizeof *r);
	if (!r) return;
	r->text = xstrdup(text);
	pthread_mutex_lock(&web.mu);
	if (web.queued < 1000) {
		if (web.tail) web.tail->next = r; else web.head = r;
		web.tail = r;
		web.queued++;
		r = NULL;
	}
	pthread_mutex_unlock(&web.mu);
	if (r) { free(r->text); free(r); }
}

static int web_ignored(const char *host)
{
	int r = 0;
	pthread_mutex_lock(&web.mu);
	for (int i = 0; i < web.ignored.n && !r; i++) {
		const char *h = web.ignored.v[i];
		size_t lh = strlen(host), ll = strlen(h);
		r = !strcmp(host, h) || (lh > ll && host[lh - ll - 1] == '.' && !strcmp(host + lh - ll, h));
	}
	pthread_mutex_unlock(&web.mu);
	return r;
}

/* Executable of the local process owning the client end of socket c (best effort). */
static void web_client_exe(int c, char *out, size_t cap)
{
	struct sockaddr_in peer, me;
	socklen_t l1 = sizeof peer, l2 = sizeof me;
	snprintf(out, cap, "unknown");
	if (getpeername(c, (struct sockaddr *)&peer, &l1) || getsockname(c, (struct sockaddr *)&me, &l2)) return;
	FILE *f = fopen("/proc/net/tcp", "re");
	if (!f) return;
	char line[512];
	unsigned long inode = 0, ino;
	unsigned la, lp, ra, rp, st;
	while (!inode && fgets(line, sizeof line, f))
		if (sscanf(line, " %*s %x:%x %x:%x %x %*s %*s %*s %*d %*d %lu", &la, &lp, &ra, &rp, &st, &ino) == 6 &&
		    lp == ntohs(peer.sin_port) && rp == ntohs(me.sin_port))
			inode = ino;
	fclose(f);
	if (!inode) return;
	char target[64];
	snprintf(target, sizeof target, "socket:[%lu]", inode);
	int pid = proc_find_fd(target);
	if (pid > 0) pid_exe(pid, out, cap);
}

static int send_all(int fd, const char *b, size_t n)
{
	while (n) {
		ssize_t w = send(fd, b, n, MSG_NOSIGNAL);
		if (w < 0 && errno == EINTR) continue;
		if (w <= 0) return -1;
		b += w;
		n -= (size_t)w;
	}
	return 0;
}

static int dial(const char *host, const char *port)
{
	struct addrinfo hints = { 0 }, *res, *a;
	hints.ai_socktype = SOCK_STREAM;
	if (getaddrinfo(host, port, &hints, &res)) return -1;
	int fd = -1;
	for (a = res; a && fd < 0; a = a->ai_next) {
		fd = socket(a->ai_family, a->ai_socktype | SOCK_CLOEXEC, a->ai_protocol);
		if (fd < 0) continue;
		int r = connect(fd, a->ai_addr, a->ai_addrlen);
		if (r && errno == EINTR) {
			struct pollfd pf = { fd, POLLOUT, 0 };
			int err = 0;
			socklen_t el = sizeof err;
			while (poll(&pf, 1, 10000) < 0 && errno == EINTR) {}
			getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &el);
			r = err ? -1 : 0;
		}
		if (r) { close(fd); fd = -1; }
	}
	freeaddrinfo(res);
	return fd;
}

/* Pass bytes both ways until the server side ends, the proxy stops, or 5 idle minutes. */
static void relay(int c, int u, int gen)
{
	char buf[16384];
	int c_open = 1, idle = 0;
	while (web.gen == gen && idle < 600) {
		struct pollfd pf[2] = { { u, POLLIN, 0 }, { c_open ? c : -1, POLLIN, 0 } };
		int pr = poll(pf, 2, 500);
		if (pr < 0 && errno != EINTR) break;
		if (pr <= 0) { idle++; continue; }
		idle = 0;
		if (pf[0].revents) {
			ssize_t n = recv(u, buf, sizeof buf, 0);
			if (n < 0 && errno == EINTR) continue;
			if (n <= 0 || send_all(c, buf, (size_t)n)) break;
		}
		if (c_open && pf[1].revents) {
			ssize_t n = recv(c, buf, sizeof buf, 0);
			if (n < 0 && errno == EINTR) continue;
			if (n <= 0) { c_open = 0; shutdown(u, SHUT_WR); }
			else if (send_all(u, buf, (size_t)n)) break;
		}
	}
}

static void web_refuse(int c, const char *host, const char *url)
{
	static const char body[] = "<html><body><h1>Blocked</h1><p>This site was blocked by web protection.</p></body></html>\n";
	char head[256], exe[PATH_MAX];
	web_client_exe(c, exe, sizeof exe); /* before answering, while the client is still connected */
	snprintf(head, sizeof head, "HTTP/1.1 403 Forbidden\r\nContent-Type: text/html\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n", sizeof body - 1);
	send_all(c, head, strlen(head));
	send_all(c, body, sizeof body - 1);
	char *t = xasprintf("%s@@@@@%s@@@@@127.0.0.1@@@@@403", url, exe);
	web_queue(t);
	elog("web protection refused %s (%s)", host, t);
	free(t);
}

static int web_blocked(const char *host)
{
	defs_t *d = defs_ref(&web.defs);
	int b = host_listed(d, host) && !web_ignored(host);
	defs_unref(d);
	return b;
}

static void web_error(int c, const char *status)
{
	char *t = xasprintf("HTTP/1.1 %s\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", status);
	send_all(c, t, strlen(t));
	free(t);
}

/* Split "host[:port]" (IPv6 in brackets) into lower-case host and port. */
static void host_port(const char *hp, size_t n, char **host, char *port, const char *defport)
{
	char *s = strndup(hp, n);
	char *colon = s[0] == '[' ? strchr(s, ']') : s;
	colon = colon ? strrchr(colon, ':') : NULL;
	snprintf(port, 8, "%s", defport);
	if (colon) { snprintf(port, 8, "%s", colon + 1); *colon = 0; }
	char *h = s;
	if (h[0] == '[') { h++; char *e = strchr(h, ']'); if (e) *e = 0; }
	*host = lower_host(h);
	free(s);
}

static void *web_conn(void *arg)
{
	int c = (int)(intptr_t)arg, gen = web.gen, u = -1;
	char *buf = malloc(65536), *host = NULL, port[8];
	size_t n = 0;
	char *end = NULL;
	while (buf && !end && n < 65535) {
		struct pollfd pf = { c, POLLIN, 0 };
		int pr = poll(&pf, 1, 15000);
		if (pr < 0 && errno == EINTR) continue;
		if (pr <= 0) break;
		ssize_t r = recv(c, buf + n, 65535 - n, 0);
		if (r < 0 && errno == EINTR) continue;
		if (r <= 0) break;
		n += (size_t)r;
		buf[n] = 0;
		end = strstr(buf, "\r\n\r\n");
	}
	if (!end) goto out;
	char method[16], target[8192], version[16];
	if (sscanf(buf, "%15s %8191s %15s", method, target, version) != 3) { web_error(c, "400 Bad Request"); goto out; }
	if (!strcasecmp(method, "CONNECT")) {
		host_port(target, strlen(target), &host, port, "443");
		if (web_blocked(host)) {
			char *url = strcmp(port, "443") ? xasprintf("https://%s:%s/", host, port) : xasprintf("https://%s/", host);
			web_refuse(c, host, url);
			free(url);
			goto out;
		}
		if ((u = dial(host, port)) < 0) { web_error(c, "502 Bad Gateway"); goto out; }
		const char *ok = "HTTP/1.1 200 Connection established\r\n\r\n";
		send_all(c, ok, strlen(ok));
		char *rest = end + 4;
		if (buf + n > rest) send_all(u, rest, buf + n - rest);
		relay(c, u, gen);
		goto out;
	}
	if (strncasecmp(target, "http://", 7)) { web_error(c, "400 Bad Request"); goto out; }
	const char *hp = target + 7, *path = strchr(hp, '/');
	size_t hl = path ? (size_t)(path - hp) : strlen(hp);
	const char *q = memchr(hp, '?', hl);
	if (q) hl = (size_t)(q - hp), path = NULL;
	const char *at = memchr(hp, '@', hl);
	if (at) { hl -= (size_t)(at + 1 - hp); hp = at + 1; }
	host_port(hp, hl, &host, port, "80");
	char *pathq = path ? xstrdup(path) : xasprintf("/%s", q ? q : "");
	if (web_blocked(host)) {
		char *url = xasprintf("http://%s%s", host, pathq);
		web_refuse(c, host, url);
		free(url);
		free(pathq);
		goto out;
	}
	if ((u = dial(host, port)) < 0) { web_error(c, "502 Bad Gateway"); free(pathq); goto out; }
	/* Rewrite to origin form; drop hop-by-hop headers; one request per connection. */
	char *line = strstr(buf, "\r\n") + 2, *hdrs = xasprintf("%s %s %s\r\n", method, pathq, version);
	free(pathq);
	size_t hcap = strlen(hdrs) + (size_t)(end - line) + 64;
	hdrs = realloc(hdrs, hcap);
	while (hdrs && line < end + 2) {
		char *eol = strstr(line, "\r\n");
		size_t ll = (size_t)(eol - line);
		if (strncasecmp(line, "Proxy-Connection:", 17) && strncasecmp(line, "Connection:", 11) && strncasecmp(line, "Keep-Alive:", 11) && strncasecmp(line, "Proxy-Authorization:", 20))
			strncat(hdrs, line, ll + 2);
		line = eol + 2;
	}
	if (hdrs) {
		strcat(hdrs, "Connection: close\r\n\r\n");
		send_all(u, hdrs, strlen(hdrs));
		free(hdrs);
		char *rest = end + 4;
		if (buf + n > rest) send_all(u, rest, buf + n - rest);
		relay(c, u, gen);
	}
out:
	if (u >= 0) close(u);
	close(c);
	free(host);
	free(buf);
	return NULL;
}

static void *web_accept(void *arg)
{
	int lfd = (int)(intptr_t)arg, gen = web.gen;
	while (web.gen == gen) {
		struct pollfd pf = { lfd, POLLIN, 0 };
		if (poll(&pf, 1, 250) <= 0) continue;
		int c = accept4(lfd, NULL, NULL, SOCK_CLOEXEC);
		if (c < 0) continue;
		pthread_t t;
		pthread_attr_t a;
		pthread_attr_init(&a);
		pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
		if (pthread_create(&t, &a, web_conn, (void *)(intptr_t)c)) close(c);
		pthread_attr_destroy(&a);
	}
	close(lfd);
	return NULL;
}

static void web_stop(void)
{
	if (!web.running) return;
	__atomic_add_fetch(&web.gen, 1, __ATOMIC_RELEASE);
	pthread_join(web.th, NULL);
	web.running = 0;
	elog("web protection stopped");
}

EXPORT void SetWEBSettings(const uint16_t *dci, const uint16_t *url, const uint16_t *sdk, int protectEmails, const uint16_t *ignoredDomains)
{
	(void)dci; (void)url; (void)sdk; (void)protectEmails;
	char *s = bstr(ignoredDomains);
	strlist l = split(s, ';'), norm = { NULL, 0 };
	free(s);
	for (int i = 0; i < l.n; i++) {
		char *h = l.v[i], *p = strstr(h, "://");
		if (p) h = p + 3;
		h[strcspn(h, "/:?#")] = 0;
		if (!strncasecmp(h, "www.", 4)) h += 4;
		if (!*h) continue;
		char *lh = lower_host(h);
		sl_add(&norm, lh);
		free(lh);
	}
	sl_free(&l);
	pthread_mutex_lock(&web.mu);
	strlist old = web.ignored;
	web.ignored = norm;
	pthread_mutex_unlock(&web.mu);
	sl_free(&old);
}

EXPORT int StartWEBEngine(const uint16_t *enginePath, const uint16_t *basePath)
{
	(void)basePath;
	char *ep = bstr(enginePath);
	defs_t *d = defs_load(ep);
	free(ep);
	defs_set(&web.defs, d);
	pthread_mutex_lock(&g_web_ctl);
	int rc = 0;
	if (!web.running) {
		const char *ps = getenv("ELRERO_WEB_PROXY_PORT");
		int port = ps && atoi(ps) > 0 ? atoi(ps) : 8899, one = 1;
		int lfd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
		struct sockaddr_in sa = { 0 };
		sa.sin_family = AF_INET;
		sa.sin_port = htons((uint16_t)port);
		sa.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
		if (lfd >= 0) setsockopt(lfd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
		if (lfd < 0 || bind(lfd, (struct sockaddr *)&sa, sizeof sa) || listen(lfd, 64)) {
			elog("web protection cannot listen on 127.0.0.1:%d: %s", port, strerror(errno));
			if (lfd >= 0) close(lfd);
			rc = 1;
		} else if (pthread_create(&web.th, NULL, web_accept, (void *)(intptr_t)lfd)) {
			close(lfd);
			rc = 2;
		} else {
			web.running = 1;
			web.port = port;
			elog("web protection proxy on 127.0.0.1:%d", port);
		}
	}
	pthread_mutex_unlock(&g_web_ctl);
	return rc;
}

EXPORT void StopWEBEngine(void)
{
	pthread_mutex_lock(&g_web_ctl);
	web_stop();
	pthread_mutex_unlock(&g_web_ctl);
}

EXPORT int GetInfo(char *buf, int len)
{
	pthread_mutex_lock(&web.mu);
	refusal *r = web.head;
	if (r) {
		web.head = r->next;
		if (!web.head) web.tail = NULL;
		web.queued--;
	}
	pthread_mutex_unlock(&web.mu);
	if (buf && len > 0) buf[0] = 0;
	if (!r) return MT_NONE;
	if (buf && len > 0) {
		size_t n = strlen(r->text);
		if (n > (size_t)len - 1) n = (size_t)len - 1;
		while (n && ((unsigned char)r->text[n] & 0xC0) == 0x80) n--; /* keep UTF-8 whole */
		memcpy(buf, r->text, n);
		buf[n] = 0;
	}
	free(r->text);
	free(r);
	return MT_WEB;
}

/* ------------------------------------------------------------------ definitions update */

static struct {
	pthread_mutex_t mu;
	char *base, *cur;
	int type;
	volatile int stop;
	int64_t total, done;
} upd = { .mu = PTHREAD_MUTEX_INITIALIZER };

EXPORT void SetUpdateSettings(int type) { upd.type = type; }

EXPORT void SetUpdateBasePath(const uint16_t *basePath, const uint16_t *currentPath)
{
	char *b = bstr(basePath), *c = bstr(currentPath);
	pthread_mutex_lock(&upd.mu);
	free(upd.base); upd.base = b;
	free(upd.cur); upd.cur = c;
	pthread_mutex_unlock(&upd.mu);
}

EXPORT void GetProgress(int64_t *total, int64_t *done)
{
	if (total) *total = __atomic_load_n(&upd.total, __ATOMIC_ACQUIRE);
	if (done) *done = __atomic_load_n(&upd.done, __ATOMIC_ACQUIRE);
}

EXPORT int StopUpdateEngine(void)
{
	__atomic_store_n(&upd.stop, 1, __ATOMIC_RELEASE);
	return 0;
}

static long highest_version(const char *base)
{
	long max = 0;
	DIR *d = opendir(base);
	struct dirent *e;
	while (d && (e = readdir(d))) {
		if (!is_id(e->d_name)) continue;
		char *p = pjoin(base, e->d_name);
		struct stat st;
		if (stat(p, &st) == 0 && S_ISDIR(st.st_mode) && atol(e->d_name) > max) max = atol(e->d_name);
		free(p);
	}
	if (d) closedir(d);
	return max;
}

EXPORT int UpdateEngineSimple(void)
{
	__atomic_store_n(&upd.stop, 0, __ATOMIC_RELEASE);
	__atomic_store_n(&upd.total, 0, __ATOMIC_RELEASE);
	__atomic_store_n(&upd.done, 0, __ATOMIC_RELEASE);
	pthread_mutex_lock(&upd.mu);
	char *base = xstrdup(upd.base);
	pthread_mutex_unlock(&upd.mu);
	int rc = -1;
	char *src = pjoin(base, "UpdateSource"), *vf = pjoin(src, "version"), *sdef = pjoin(src, "definitions.txt");
	char *tmp = NULL, *fin = NULL, *tdef = NULL;
	FILE *f = *base ? fopen(vf, "re") : NULL;
	long ver = 0;
	struct stat st;
	if (!f) { elog("update source missing: %s", vf); goto out; }
	if (fscanf(f, "%ld", &ver) != 1 || ver <= 0) ver = 0;
	fclose(f);
	if (!ver || stat(sdef, &st) || !S_ISREG(st.st_mode) || access(sdef, R_OK)) { elog("update source unreadable: %s", src); goto out; }
	long have = highest_version(base);
	if (ver <= have) { rc = 2; elog("definitions up to date (source %ld, installed %ld)", ver, have); goto out; }
	char *bs = xstrdup(base);
	size_t bl = strlen(bs);
	while (bl > 1 && bs[bl - 1] == '/') bs[--bl] = 0;
	tmp = xasprintf("%s/%ld.tmp", bs, ver);
	fin = xasprintf("%s/%ld", bs, ver);
	free(bs);
	tdef = pjoin(tmp, "definitions.txt");
	rmtree(tmp);
	__atomic_store_n(&upd.total, (int64_t)st.st_size, __ATOMIC_RELEASE);
	if (mkdirs(tmp)) goto fail;
	int r = copy_file(sdef, tdef, &upd.done, &upd.stop);
	if (r == -2) { rc = -2; goto fail; }
	if (r) goto fail;
	rmtree(fin);
	if (rename(tmp, fin)) goto fail;
	rc = 0;
	elog("definitions updated to version %ld", ver);
	goto out;
fail:
	rmtree(tmp);
	elog("definitions update %s", rc == -2 ? "stopped" : "failed");
out:
	free(base); free(src); free(vf); free(sdef); free(tmp); free(fin); free(tdef);
	return rc;
}
