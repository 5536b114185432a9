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
#include <sys/stat.h>
#include <sys/vfs.h>
#include <sys/inotify.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <arpa/inet.h>

/* Managed side (Mono): BStr arguments are UTF-16LE, plain strings are UTF-8, delegates are C function pointers. */
#define EXPORT __attribute__((visibility("default")))
typedef void (*msg_cb_t)(int type, const char *text);
typedef int (*wl_cb_t)(const char *path, int remote);
typedef int (*block_cb_t)(const char *processPath, const char *accessPath);
typedef void (*quar_cb_t)(const char *quarFile);

/* MessageType values shared with the hub; QuarStatus values returned by AddToQuarantine. */
enum { MT_NONE = 0, MT_SCANNED = 1, MT_INFECTION = 2, MT_LOG = 3, MT_STARTED = 4, MT_THREAT = 5, MT_WEB = 7, MT_WEB_STARTED = 8 };
enum { Q_OK = 0, Q_QUARANTINED = 1, Q_FAILED = 2, Q_NOTEXIST = 3 };

/* ================================================================== helpers */

static msg_cb_t g_log_cb;

static void *chk(void *p) { if (!p) abort(); return p; }
static char *xstrdup(const char *s) { return chk(strdup(s ? s : "")); }

static char *xasprintf(const char *fmt, ...) {
	va_list ap;
	char *r = NULL;
	va_start(ap, fmt);
	if (vasprintf(&r, fmt, ap) < 0) abort();
	va_end(ap);
	return r;
}

static void send_msg(msg_cb_t cb, int type, const char *text) { if (cb) cb(type, text); }

/* EngineLog (3) through the callback given to SetMesageRegisterDelegate; stderr too with ELRERO_ENGINE_DEBUG set. */
static void elog(const char *fmt, ...) {
	va_list ap;
	char *t = NULL;
	va_start(ap, fmt);
	int n = vasprintf(&t, fmt, ap);
	va_end(ap);
	if (n < 0) return;
	if (getenv("ELRERO_ENGINE_DEBUG")) fprintf(stderr, "[OnDemand] %s\n", t);
	send_msg(__atomic_load_n(&g_log_cb, __ATOMIC_ACQUIRE), MT_LOG, t);
	free(t);
}

/* BStr (UTF-16LE, NUL-terminated; the length prefix before it is not needed) to a new UTF-8 string. */
static char *bstr(const uint16_t *s) {
	if (!s) return xstrdup("");
	size_t n = 0;
	while (s[n]) n++;
	unsigned char *out = chk(malloc(n * 3 + 1)), *o = out;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
		if (c < 0x80) *o++ = c;
		else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
		else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
	}
	*o = 0;
	return (char *)out;
}

typedef struct { char **v; int n; } strlist;

static void sl_addn(strlist *l, const char *s, size_t n) { l->v = chk(realloc(l->v, sizeof(char *) * (l->n + 1))), l->v[l->n++] = chk(strndup(s, n)); }
static void sl_add(strlist *l, const char *s) { sl_addn(l, s, strlen(s)); }
static long highest_version(const char *base);
static void sl_free(strlist *l) { for (int i = 0; i < l->n; i++) free(l->v[i]); free(l->v), l->v = NULL, l->n = 0; }

/* Split on sep; blanks around items are trimmed and empty items skipped. */
static strlist split(const char *s, char sep) {
	strlist l = { NULL, 0 };
	while (s && *s) {
		const char *e = strchr(s, sep), *a = s, *b;
		if (!e) e = s + strlen(s);
		for (b = e; a < b && isspace((unsigned char)*a); a++) {}
		while (b > a && isspace((unsigned char)b[-1])) b--;
		if (b > a) sl_addn(&l, a, b - a);
		s = *e ? e + 1 : e;
	}
	return l;
}

static char *pjoin(const char *a, const char *b) {
	size_t la = strlen(a);
	return xasprintf(la && a[la - 1] == '/' ? "%s%s" : "%s/%s", a, b);
}

/* True when path equals root or lies below it. */
static int under(const char *path, const char *root) {
	size_t n = strlen(root);
	while (n > 1 && root[n - 1] == '/') n--;
	if (n == 0 || strncmp(path, root, n) != 0) return 0;
	return path[n] == 0 || path[n] == '/' || root[n - 1] == '/';
}

static int mkdirs(const char *path) {
	char *p = xstrdup(path);
	struct stat st;
	for (char *s = p + 1; *s; s++) if (*s == '/') *s = 0, mkdir(p, 0755), *s = '/';
	int r = (mkdir(p, 0755) == 0 || (errno == EEXIST && stat(p, &st) == 0 && S_ISDIR(st.st_mode))) ? 0 : -1;
	free(p);
	return r;
}

static int rm_one(const char *p, const struct stat *st, int flag, struct FTW *f) { (void)st, (void)f; return flag == FTW_DP ? rmdir(p) : unlink(p); }
static void rmtree(const char *path) { nftw(path, rm_one, 16, FTW_DEPTH | FTW_PHYS); }

/* Calls that threads attached to Mono may see interrupted by its signals are retried. */
static ssize_t xread(int fd, void *b, size_t n) {
	ssize_t r;
	while ((r = read(fd, b, n)) < 0 && errno == EINTR) {}
	return r;
}

static int write_all(int fd, const char *b, size_t n, int sock) {
	for (ssize_t w; n; b += w, n -= (size_t)w) {
		if ((w = sock ? send(fd, b, n, MSG_NOSIGNAL) : write(fd, b, n)) < 0 && errno == EINTR) w = 0;
		else if (w <= 0) return -1;
	}
	return 0;
}

/* Copy src to dst (mode kept); 0, -1 on error, -2 when *stop became set. dst is removed unless 0. */
static int copy_file(const char *src, const char *dst, int64_t *done, volatile int *stop) {
	struct stat st;
	int in = open(src, O_RDONLY | O_CLOEXEC), out = -1, rc = -1;
	char *buf = malloc(1 << 16);
	if (in >= 0 && buf && fstat(in, &st) == 0) out = open(dst, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, st.st_mode & 07777);
	if (out >= 0) {
		for (rc = 0; rc == 0;) {
			if (stop && __atomic_load_n(stop, __ATOMIC_ACQUIRE)) { rc = -2; break; }
			ssize_t n = xread(in, buf, 1 << 16);
			if (n <= 0) { rc = n < 0 ? -1 : 0; break; }
			if (write_all(out, buf, (size_t)n, 0)) rc = -1;
			else if (done) __atomic_add_fetch(done, n, __ATOMIC_RELEASE);
		}
		if (close(out) && rc == 0) rc = -1;
		if (rc) unlink(dst);
	}
	if (in >= 0) close(in);
	free(buf);
	return rc;
}

static int move_file(const char *src, const char *dst) {
	if (rename(src, dst) == 0) return 0;
	if (errno != EXDEV || copy_file(src, dst, NULL, NULL)) return -1;
	if (unlink(src)) { unlink(dst); return -1; }
	return 0;
}

static int is_number(const char *s) {
	if (!*s || strlen(s) > 18) return 0;
	for (; *s; s++) if (!isdigit((unsigned char)*s)) return 0;
	return 1;
}

static char *lower_host(const char *h) {
	char *r = xstrdup(h);
	size_t n = strlen(r);
	for (char *p = r; *p; p++) *p = (char)tolower((unsigned char)*p);
	while (n && r[n - 1] == '.') r[--n] = 0;
	return r;
}

/* host equals name or is a subdomain of it */
static int host_in(const char *host, const strlist *names) {
	size_t lh = strlen(host);
	for (int i = 0; i < names->n; i++) {
		const char *h = names->v[i];
		size_t ll = strlen(h);
		if (!strcmp(host, h) || (lh > ll && host[lh - ll - 1] == '.' && !strcmp(host + lh - ll, h))) return 1;
	}
	return 0;
}

/* ================================================================== definitions */

/* <engine folder>/definitions.txt: '#' comments, "FILE <ThreatName> <hexpattern>", "HOST <hostname>". */
typedef struct { char *name; unsigned char *pat; size_t len; } fdef;
typedef struct { int refs; fdef *f; int nf; strlist hosts; size_t maxlen; } defs_t;

static pthread_mutex_t g_defs_mu = PTHREAD_MUTEX_INITIALIZER;

static void defs_unref(defs_t *d) {
	pthread_mutex_lock(&g_defs_mu);
	int left = d ? --d->refs : 1;
	pthread_mutex_unlock(&g_defs_mu);
	if (left) return;
	for (int i = 0; i < d->nf; i++) free(d->f[i].name), free(d->f[i].pat);
	free(d->f);
	sl_free(&d->hosts);
	free(d);
}

static defs_t *defs_ref(defs_t **slot) {
	pthread_mutex_lock(&g_defs_mu);
	defs_t *d = *slot;
	if (d) d->refs++;
	pthread_mutex_unlock(&g_defs_mu);
	return d;
}

static void defs_set(defs_t **slot, defs_t *d) {
	pthread_mutex_lock(&g_defs_mu);
	defs_t *old = *slot;
	*slot = d;
	pthread_mutex_unlock(&g_defs_mu);
	defs_unref(old);
}

/* NULL when the file cannot be read. */
static defs_t *defs_load(const char *engine_path) {
	if (!engine_path || !*engine_path) return NULL;
	char *fn = pjoin(engine_path, "definitions.txt"), *line = NULL;
	FILE *f = fopen(fn, "re");
	if (!f) { elog("definitions not readable: %s", fn); free(fn); return NULL; }
	defs_t *d = chk(calloc(1, sizeof *d));
	d->refs = 1;
	size_t cap = 0;
	for (int lineno = 1; getline(&line, &cap, f) > 0; lineno++) {
		char *save = NULL, *kw = strtok_r(line, " \t\r\n", &save);
		char *a1 = strtok_r(NULL, " \t\r\n", &save), *a2 = strtok_r(NULL, " \t\r\n", &save);
		if (!kw || kw[0] == '#') continue;
		if (!strcasecmp(kw, "HOST") && a1) { char *lh = lower_host(a1); sl_add(&d->hosts, lh), free(lh); continue; }
		size_t hl = a2 ? strlen(a2) : 0;
		unsigned char *pat = strcasecmp(kw, "FILE") || !hl || hl % 2 ? NULL : malloc(hl / 2);
		for (size_t i = 0; pat && i < hl; i += 2)
			if (!isxdigit((unsigned char)a2[i]) || !isxdigit((unsigned char)a2[i + 1]) || sscanf(a2 + i, "%2hhx", &pat[i / 2]) != 1) free(pat), pat = NULL;
		if (!pat) { elog("definitions line %d ignored", lineno); continue; }
		d->f = chk(realloc(d->f, sizeof(fdef) * (d->nf + 1)));
		for (char *p = a1; *p; p++) if (*p == '|' || *p == ';') *p = '_';
		d->f[d->nf++] = (fdef){ xstrdup(a1), pat, hl / 2 };
		if (hl / 2 > d->maxlen) d->maxlen = hl / 2;
	}
	free(line);
	fclose(f);
	elog("definitions loaded from %s: %d file patterns, %d hosts", fn, d->nf, d->hosts.n);
	free(fn);
	return d;
}

/* Threat name (owned by d) when the file's bytes contain a pattern; NULL when clean, unreadable or stopped. */
static const char *scan_file(defs_t *d, const char *path, volatile int *stop) {
	struct stat st;
	if (!d || d->nf == 0) return NULL;
	int fd = open(path, O_RDONLY | O_NONBLOCK | O_CLOEXEC | O_NOCTTY);
	if (fd < 0) return NULL;
	const size_t chunk = 1 << 20;
	unsigned char *buf = fstat(fd, &st) == 0 && S_ISREG(st.st_mode) ? malloc(chunk + d->maxlen) : NULL;
	const char *hit = NULL;
	for (size_t keep = 0; buf && !hit && !(stop && __atomic_load_n(stop, __ATOMIC_ACQUIRE));) {
		ssize_t n = xread(fd, buf + keep, chunk);
		if (n <= 0) break;
		size_t total = keep + (size_t)n;
		for (int i = 0; i < d->nf && !hit; i++)
			if (d->f[i].len <= total && memmem(buf, total, d->f[i].pat, d->f[i].len)) hit = d->f[i].name;
		keep = d->maxlen > 1 ? d->maxlen - 1 : 0; /* overlap so patterns across chunk borders are found */
		if (keep > total) keep = total;
		memmove(buf, buf + total - keep, keep);
	}
	free(buf);
	close(fd);
	return hit;
}

/* ================================================================== on-demand scanning */

static defs_t *g_scan_defs;
static char *g_engine_path;
static pthread_mutex_t g_cfg_mu = PTHREAD_MUTEX_INITIALIZER;

typedef struct {
	msg_cb_t msg;
	wl_cb_t wl;
	int settings[8], sid, counter; /* settings: smartScan, scanArchives, scanEmails, deepScan, scanCookies, scanRegistry, scanProcesses, scanAction */
	volatile int stop;
} scanner_t;

static int stopped(scanner_t *s) { return __atomic_load_n(&s->stop, __ATOMIC_ACQUIRE); }

/* ScanedFile, then Infection when a pattern matched and neither whitelist (local, remote) holds the path.
 * Text: id|scannerId|status|resolved|threatName|path (status 0 for ScanedFile, 1 NotResolved for an infection). */
static void scan_one(scanner_t *s, defs_t *d, const char *path) {
	int id = ++s->counter;
	const char *threat = scan_file(d, path, &s->stop);
	if (threat && s->wl && (s->wl(path, 0) || s->wl(path, 1))) threat = NULL;
	char *t = xasprintf("%d|%d|0|0|%s|%s", id, s->sid, threat ? threat : "", path);
	send_msg(s->msg, MT_SCANNED, t);
	free(t);
	if (!threat) return;
	t = xasprintf("%d|%d|1|0|%s|%s", id, s->sid, threat, path);
	send_msg(s->msg, MT_INFECTION, t);
	free(t);
}

static int pseudo_fs(const char *dir) {
	struct statfs sf;
	if (statfs(dir, &sf)) return 1;
	switch ((unsigned long)sf.f_type) { /* proc, sysfs, cgroup, cgroup2, debugfs, securityfs, tracefs, devpts */
	case 0x9fa0: case 0x62656572: case 0x27e0eb: case 0x63677270: case 0x64626720: case 0x73636673: case 0x74726163: case 0x1cd1: return 1;
	}
	return 0;
}

/* Recursive walk; symbolic links inside folders are not followed, so there are no loops. */
static void walk(scanner_t *s, defs_t *d, const char *dir, dev_t dev, int depth) {
	DIR *dh = depth <= 256 && !stopped(s) ? opendir(dir) : NULL;
	struct dirent *e;
	if (!dh) { if (depth <= 256 && !stopped(s)) elog("cannot open folder %s", dir); return; }
	while (!stopped(s) && (e = readdir(dh))) {
		if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
		char *p = pjoin(dir, e->d_name);
		struct stat st;
		int ok = lstat(p, &st) == 0;
		if (ok && S_ISDIR(st.st_mode) && (st.st_dev == dev || !pseudo_fs(p))) walk(s, d, p, st.st_dev, depth + 1);
		else if (ok && S_ISREG(st.st_mode)) scan_one(s, d, p);
		free(p);
	}
	closedir(dh);
}

EXPORT void InitScan(const uint16_t *sdk, const uint16_t *url, const uint16_t *enginePath, const uint16_t *basePath, const uint16_t *quarPath) {
	(void)sdk, (void)url, (void)basePath, (void)quarPath;
	char *ep = bstr(enginePath);
	pthread_mutex_lock(&g_cfg_mu);
	free(g_engine_path);
	g_engine_path = xstrdup(ep);
	pthread_mutex_unlock(&g_cfg_mu);
	defs_set(&g_scan_defs, defs_load(ep));
	free(ep);
}

/* Both free the definitions; the next scan reloads them from the newest version folder beside the one given to InitScan. */
EXPORT void CleanUp(void) { defs_set(&g_scan_defs, NULL); }
EXPORT void UninitializeScanner(void) { defs_set(&g_scan_defs, NULL); }
EXPORT void SetMesageRegisterDelegate(void *cb) { __atomic_store_n(&g_log_cb, (msg_cb_t)cb, __ATOMIC_RELEASE); }

EXPORT void SetSettings2(void *h, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanCookies, int scanRegistry, int scanProcesses, int scanAction) {
	scanner_t *s = h;
	int v[8] = { smartScan, scanArchives, scanEmails, deepScan, scanCookies, scanRegistry, scanProcesses, scanAction };
	if (s) memcpy(s->settings, v, sizeof v);
}

EXPORT void *CreateScanner(void *msg, void *wl, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanCookies, int scanRegistry, int scanProcesses, int scanAction, int scannId) {
	scanner_t *s = calloc(1, sizeof *s);
	if (!s) return NULL;
	s->msg = (msg_cb_t)msg, s->wl = (wl_cb_t)wl, s->sid = scannId;
	SetSettings2(s, smartScan, scanArchives, scanEmails, deepScan, scanCookies, scanRegistry, scanProcesses, scanAction);
	return s;
}

EXPORT void DestroyScanner(void *h) { free(h); }
EXPORT void Stop(void *h) { if (h) __atomic_store_n(&((scanner_t *)h)->stop, 1, __ATOMIC_RELEASE); }

/* The newest numbered folder beside engine folder ep (updates add them there), else ep; a new string. */
static char *newest_engine(const char *ep) {
	char *dir = xstrdup(ep), *sl, *r;
	for (size_t n = strlen(dir); n > 1 && dir[n - 1] == '/';) dir[--n] = 0;
	long v = (sl = strrchr(dir, '/')) ? (*sl = 0, highest_version(dir)) : 0;
	r = v > 0 ? xasprintf("%s/%ld", dir, v) : xstrdup(ep);
	free(dir);
	return r;
}

/* Synchronous: paths is ';'-joined files and folders; "" and "<System>" scan nothing here. */
EXPORT void Start(void *h, const char *paths) {
	scanner_t *s = h;
	if (!s) return;
	__atomic_store_n(&s->stop, 0, __ATOMIC_RELEASE);
	defs_t *d = defs_ref(&g_scan_defs);
	if (!d) {
		pthread_mutex_lock(&g_cfg_mu);
		char *ep = newest_engine(g_engine_path);
		pthread_mutex_unlock(&g_cfg_mu);
		defs_t *nd = defs_load(ep);
		free(ep);
		if (nd) defs_set(&g_scan_defs, nd), d = defs_ref(&g_scan_defs);
		else elog("scanning without definitions");
	}
	strlist l = split(paths, ';');
	for (int i = 0; i < l.n && !stopped(s); i++) {
		struct stat st;
		if (!strcasecmp(l.v[i], "<System>")) continue;
		if (stat(l.v[i], &st)) elog("scan path missing: %s", l.v[i]);
		else if (S_ISDIR(st.st_mode) && !pseudo_fs(l.v[i])) walk(s, d, l.v[i], st.st_dev, 0);
		else if (S_ISREG(st.st_mode)) scan_one(s, d, l.v[i]);
	}
	sl_free(&l);
	defs_unref(d);
}

/* ================================================================== quarantine */

/* <quarFolder>/<id>.bin holds the file, <id>.info its record (threat, date, size, mode, original path). */
static pthread_mutex_t g_quar_mu = PTHREAD_MUTEX_INITIALIZER;
static quar_cb_t g_quar_cb;

/* Paths written by restore/extract, so real time does not report this process as a ransomware writer. */
#define SELFW 32
static struct { char *path; time_t t; } g_selfw[SELFW];
static int g_selfw_i;
static pthread_mutex_t g_selfw_mu = PTHREAD_MUTEX_INITIALIZER;

/* add: remember p; else: was p written here in the last 10 s? */
static int selfw(const char *p, int add) {
	int r = 0;
	pthread_mutex_lock(&g_selfw_mu);
	if (add) free(g_selfw[g_selfw_i].path), g_selfw[g_selfw_i].path = xstrdup(p), g_selfw[g_selfw_i].t = time(NULL), g_selfw_i = (g_selfw_i + 1) % SELFW;
	for (int i = 0; i < SELFW && !add && !r; i++) r = g_selfw[i].path && !strcmp(g_selfw[i].path, p) && time(NULL) - g_selfw[i].t < 10;
	pthread_mutex_unlock(&g_selfw_mu);
	return r;
}

typedef struct { char threat[256]; long long date, size; unsigned mode; char *path; } qinfo;

static int qinfo_read(const char *folder, const char *id, qinfo *q) {
	memset(q, 0, sizeof *q);
	char *ip = xasprintf("%s/%s.info", folder, id), *line = NULL;
	FILE *f = fopen(ip, "re");
	free(ip);
	if (!f) return -1;
	size_t cap = 0;
	ssize_t n;
	while ((n = getline(&line, &cap, f)) > 0) {
		if (line[n - 1] == '\n') line[--n] = 0;
		if (!strncmp(line, "threat=", 7)) snprintf(q->threat, sizeof q->threat, "%s", line + 7);
		else if (!strncmp(line, "date=", 5)) q->date = atoll(line + 5);
		else if (!strncmp(line, "size=", 5)) q->size = atoll(line + 5);
		else if (!strncmp(line, "mode=", 5)) q->mode = (unsigned)strtoul(line + 5, NULL, 8);
		else if (!strncmp(line, "path=", 5)) free(q->path), q->path = xstrdup(line + 5);
	}
	free(line);
	fclose(f);
	return q->path ? 0 : -1;
}

/* Sorted ids of the records in folder; returns the count. */
static int quar_ids(const char *folder, long long **ids) {
	DIR *d = opendir(folder);
	struct dirent *e;
	int n = 0;
	*ids = NULL;
	while (d && (e = readdir(d))) {
		size_t l = strlen(e->d_name);
		if (l <= 5 || strcmp(e->d_name + l - 5, ".info")) continue;
		char *idp = strndup(e->d_name, l - 5);
		long long *ni = is_number(idp) ? realloc(*ids, sizeof(long long) * (n + 1)) : NULL;
		if (ni) *ids = ni, ni[n++] = atoll(idp);
		free(idp);
	}
	if (d) closedir(d);
	for (int i = 1; i < n; i++) /* insertion sort: quarantines are small */
		for (int j = i; j > 0 && (*ids)[j - 1] > (*ids)[j]; j--) { long long t = (*ids)[j]; (*ids)[j] = (*ids)[j - 1], (*ids)[j - 1] = t; }
	return n;
}

static int quar_add_one(const char *folder, const char *path, const char *threat) {
	struct stat st;
	long long *ids, id = 1;
	if (lstat(path, &st)) return Q_NOTEXIST;
	if (!S_ISREG(st.st_mode)) return Q_FAILED;
	int n = quar_ids(folder, &ids);
	if (n) id = ids[n - 1] + 1;
	free(ids);
	char *bin = xasprintf("%s/%lld.bin", folder, id), *info = xasprintf("%s/%lld.info", folder, id), *tmp = xasprintf("%s.tmp", info);
	char *safe = xstrdup(threat && *threat ? threat : "Unknown");
	int rc = Q_FAILED;
	for (char *p = safe; *p; p++) if (*p == '|' || *p == '\n') *p = '_';
	FILE *f = fopen(tmp, "we");
	if (f) {
		fprintf(f, "threat=%s\ndate=%lld\nsize=%lld\nmode=%o\npath=%s\n", safe, (long long)time(NULL), (long long)st.st_size, (unsigned)(st.st_mode & 07777), path);
		if (fclose(f) == 0 && move_file(path, bin) == 0) {
			if (rename(tmp, info) == 0) rc = Q_OK;
			else move_file(bin, path);
		}
		unlink(tmp);
	}
	elog("quarantine add %s as %lld: %d", path, id, rc);
	free(bin), free(info), free(tmp), free(safe);
	return rc;
}

/* 1 Quarantined when every file was moved, 3 NotExist when a file is missing, 2 Failed otherwise. */
EXPORT int AddToQuarantine(const uint16_t *quarFolder, const char *joinedPaths, const uint16_t *joinedThreatNames) {
	char *folder = bstr(quarFolder), *names = bstr(joinedThreatNames);
	strlist pl = split(joinedPaths, ';'), nl = split(names, ';');
	int rc = pl.n ? Q_OK : Q_NOTEXIST;
	pthread_mutex_lock(&g_quar_mu);
	if (!*folder || mkdirs(folder)) rc = Q_FAILED;
	for (int i = 0; rc != Q_FAILED && i < pl.n; i++) {
		int r = quar_add_one(folder, pl.v[i], i < nl.n ? nl.v[i] : nl.n ? nl.v[nl.n - 1] : "Unknown");
		if (r != Q_OK) rc = r;
	}
	pthread_mutex_unlock(&g_quar_mu);
	sl_free(&pl), sl_free(&nl);
	free(folder), free(names);
	return rc == Q_OK ? Q_QUARANTINED : rc;
}

EXPORT void ExposeQuarFileDelegate(void *cb) { __atomic_store_n(&g_quar_cb, (quar_cb_t)cb, __ATOMIC_RELEASE); }
EXPORT int LoadQuarLibrary(void) { return 0; }
EXPORT int UnloadQuarLibrary(void) { return 0; }

/* Calls the quarantine callback once per entry with id|threatName|unixSeconds|sizeBytes|originalPath; returns the count. */
EXPORT int ShowQuarFiles(const uint16_t *quarFolder) {
	char *folder = bstr(quarFolder);
	long long *ids;
	int count = 0;
	pthread_mutex_lock(&g_quar_mu);
	if (*folder) mkdirs(folder);
	int n = quar_ids(folder, &ids);
	pthread_mutex_unlock(&g_quar_mu);
	quar_cb_t cb = __atomic_load_n(&g_quar_cb, __ATOMIC_ACQUIRE);
	for (int i = 0; i < n; i++) {
		char idb[32];
		qinfo q;
		snprintf(idb, sizeof idb, "%lld", ids[i]);
		char *t = qinfo_read(folder, idb, &q) ? NULL : xasprintf("%s|%s|%lld|%lld|%s", idb, q.threat, q.date, q.size, q.path);
		if (t && cb) cb(t);
		count += t != NULL;
		free(t), free(q.path);
	}
	free(ids), free(folder);
	return count;
}

enum { QOP_DELETE, QOP_RESTORE, QOP_EXTRACT };

static int quar_op_one(const char *folder, const char *id, int op, const char *to) {
	if (!is_number(id)) return -1;
	char *bin = xasprintf("%s/%s.bin", folder, id), *info = xasprintf("%s/%s.info", folder, id), *dst = NULL;
	qinfo q;
	int rc = -1, have = qinfo_read(folder, id, &q) == 0 && access(bin, F_OK) == 0;
	char *slash = have ? strrchr(q.path, '/') : NULL;
	if (op == QOP_DELETE) {
		int a = unlink(bin), b = unlink(info);
		rc = a == 0 || b == 0 ? 0 : -1;
	} else if (have && op == QOP_RESTORE) { /* back to the original path, creating its folder when missing */
		char *dir = slash && slash != q.path ? strndup(q.path, slash - q.path) : xstrdup("/");
		selfw(q.path, 1);
		if (mkdirs(dir) == 0 && move_file(bin, q.path) == 0) {
			if (q.mode) chmod(q.path, q.mode);
			unlink(info);
			rc = 0;
		}
		free(dir);
	} else if (have && mkdirs(to) == 0) { /* extract: a copy under the original file name */
		dst = pjoin(to, slash ? slash + 1 : q.path);
		selfw(dst, 1);
		rc = copy_file(bin, dst, NULL, NULL) == 0 ? 0 : -1;
	}
	elog("quarantine %s %s: %s", op == QOP_DELETE ? "delete" : op == QOP_RESTORE ? "restore" : "extract", id, rc ? "failed" : "ok");
	free(q.path), free(bin), free(info), free(dst);
	return rc;
}

/* ids ';'-joined; returns the number that failed (0 when all succeeded). */
static int quar_op(const uint16_t *quarFolder, const uint16_t *joinedIds, int op, const uint16_t *toFolder) {
	char *folder = bstr(quarFolder), *ids = bstr(joinedIds), *to = bstr(toFolder);
	strlist l = split(ids, ';');
	int failed = 0;
	pthread_mutex_lock(&g_quar_mu);
	for (int i = 0; i < l.n; i++) failed += quar_op_one(folder, l.v[i], op, to) != 0;
	pthread_mutex_unlock(&g_quar_mu);
	sl_free(&l);
	free(folder), free(ids), free(to);
	return failed;
}

EXPORT int DeleteQuarFiles(const uint16_t *f, const uint16_t *ids) { return quar_op(f, ids, QOP_DELETE, NULL); }
EXPORT int RestoreQuarFiles(const uint16_t *f, const uint16_t *ids) { return quar_op(f, ids, QOP_RESTORE, NULL); }
EXPORT int ExtractQuarFiles(const uint16_t *f, const uint16_t *ids, const uint16_t *to) { return quar_op(f, ids, QOP_EXTRACT, to); }

/* ================================================================== /proc helpers (best effort) */

static int next_pid(DIR *d, int *pid) {
	struct dirent *e;
	while ((e = readdir(d)))
		if (isdigit((unsigned char)e->d_name[0]) && (*pid = atoi(e->d_name)) != getpid()) return 1;
	return 0;
}

/* Another process holding an fd whose link text equals target, or -1. */
static int proc_find_fd(const char *target) {
	DIR *p = opendir("/proc");
	int pid, found = -1;
	char lnk[PATH_MAX + 1], fdd[64];
	while (p && found < 0 && next_pid(p, &pid)) {
		snprintf(fdd, sizeof fdd, "/proc/%d/fd", pid);
		DIR *f = opendir(fdd);
		struct dirent *e;
		while (f && found < 0 && (e = readdir(f))) {
			char *fp = pjoin(fdd, e->d_name);
			ssize_t n = e->d_name[0] == '.' ? -1 : readlink(fp, lnk, PATH_MAX);
			free(fp);
			if (n > 0 && (lnk[n] = 0, !strcmp(lnk, target))) found = pid;
		}
		if (f) closedir(f);
	}
	if (p) closedir(p);
	return found;
}

/* Newest other process whose working folder is dir or below it, or -1. */
static int proc_find_cwd(const char *dir) {
	DIR *p = opendir("/proc");
	int pid, found = -1;
	char lnk[PATH_MAX + 1], cp[64];
	while (p && next_pid(p, &pid)) {
		snprintf(cp, sizeof cp, "/proc/%d/cwd", pid);
		ssize_t n = readlink(cp, lnk, PATH_MAX);
		if (n > 0 && (lnk[n] = 0, under(lnk, dir)) && pid > found) found = pid;
	}
	if (p) closedir(p);
	return found;
}

static void pid_exe(int pid, char *out, size_t cap) {
	char p[64];
	snprintf(p, sizeof p, "/proc/%d/exe", pid);
	ssize_t n = pid > 0 ? readlink(p, out, cap - 1) : -1;
	if (n > 0) out[n] = 0;
	else snprintf(out, cap, "unknown");
}

/* ================================================================== real time */

#define WCACHE 16
static struct {
	pthread_mutex_t mu; /* guards callbacks, lists, settings and engine_path */
	msg_cb_t msg;
	wl_cb_t wl;
	block_cb_t block;
	strlist prot, trusted;
	char *engine_path;
	defs_t *defs;
	pthread_t th;
	int scan_enabled, main_pid, ifd, loaded, running, counter, nw, wci;
	volatile int stop;
	struct { int wd; char *path; } *w;              /* watch descriptors (watcher thread only) */
	struct { char *path; int pid; } wc[WCACHE];     /* writers seen while a file was being written */
} rt = { .mu = PTHREAD_MUTEX_INITIALIZER, .ifd = -1, .scan_enabled = 1 };
static pthread_mutex_t g_rt_ctl = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_rt_cv = PTHREAD_COND_INITIALIZER; /* broadcast when real time unloads */

static void rt_add_tree(const char *dir, int depth) {
	if (depth > 64 || rt.nw > 8192) return;
	int wd = inotify_add_watch(rt.ifd, dir, IN_CLOSE_WRITE | IN_MOVED_TO | IN_CREATE | IN_MODIFY | IN_ONLYDIR | IN_DONT_FOLLOW), known = 0;
	if (wd < 0) { elog("real time cannot watch %s: %s", dir, strerror(errno)); return; }
	for (int i = 0; i < rt.nw; i++)
		if (rt.w[i].wd == wd) free(rt.w[i].path), rt.w[i].path = xstrdup(dir), known = 1;
	if (!known) rt.w = chk(realloc(rt.w, sizeof(*rt.w) * (rt.nw + 1))), rt.w[rt.nw].wd = wd, rt.w[rt.nw++].path = xstrdup(dir);
	DIR *d = opendir(dir);
	struct dirent *e;
	while (d && (e = readdir(d))) {
		struct stat st;
		char *p = strcmp(e->d_name, ".") && strcmp(e->d_name, "..") ? pjoin(dir, e->d_name) : NULL;
		if (p && lstat(p, &st) == 0 && S_ISDIR(st.st_mode)) rt_add_tree(p, depth + 1);
		free(p);
	}
	if (d) closedir(d);
}

static int rt_protected(const char *path) {
	int r = 0;
	pthread_mutex_lock(&rt.mu);
	for (int i = 0; i < rt.prot.n && !r; i++) r = under(path, rt.prot.v[i]);
	pthread_mutex_unlock(&rt.mu);
	return r;
}

static void rt_note_writer(const char *path) {
	for (int i = 0; i < WCACHE; i++) if (rt.wc[i].path && !strcmp(rt.wc[i].path, path)) return;
	int pid = proc_find_fd(path);
	if (pid < 0) return;
	free(rt.wc[rt.wci].path);
	rt.wc[rt.wci].path = xstrdup(path), rt.wc[rt.wci].pid = pid;
	rt.wci = (rt.wci + 1) % WCACHE;
}

static int rt_take_writer(const char *path) {
	for (int i = 0; i < WCACHE; i++)
		if (rt.wc[i].path && !strcmp(rt.wc[i].path, path)) return free(rt.wc[i].path), rt.wc[i].path = NULL, rt.wc[i].pid;
	return -1;
}

/* ARW: the writer (open fd, else a process working in that folder, else "unknown") is passed to the block
 * callback unless it is the main process or its executable lies under a trusted path. */
static void rt_arw(const char *path) {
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
	for (int i = 0; i < rt.trusted.n && !trusted; i++) trusted = under(exe, rt.trusted.v[i]);
	block_cb_t cb = rt.block;
	pthread_mutex_unlock(&rt.mu);
	if (trusted) return;
	elog("ARW: %s (pid %d) wrote %s", exe, pid, path);
	if (cb) cb(exe, path);
}

/* A file was written or moved in: ARW check in protected folders, then Threat (5) when infected and not whitelisted. */
static void rt_file(const char *path) {
	if (rt_protected(path) && !selfw(path, 0)) rt_arw(path);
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

/* Files already inside a folder that appeared (created or moved in). */
static void rt_scan_tree(const char *dir, int depth) {
	DIR *d = depth < 64 ? opendir(dir) : NULL;
	struct dirent *e;
	while (d && !rt.stop && (e = readdir(d))) {
		struct stat st;
		char *p = strcmp(e->d_name, ".") && strcmp(e->d_name, "..") ? pjoin(dir, e->d_name) : NULL;
		if (p && lstat(p, &st) == 0 && S_ISDIR(st.st_mode)) rt_scan_tree(p, depth + 1);
		else if (p && lstat(p, &st) == 0 && S_ISREG(st.st_mode)) rt_file(p);
		free(p);
	}
	if (d) closedir(d);
}

static void *rt_thread(void *arg) {
	static char buf[64 * 1024] __attribute__((aligned(__alignof__(struct inotify_event))));
	(void)arg;
	while (!__atomic_load_n(&rt.stop, __ATOMIC_ACQUIRE)) {
		struct pollfd pf = { rt.ifd, POLLIN, 0 };
		ssize_t n = poll(&pf, 1, 250) > 0 ? xread(rt.ifd, buf, sizeof buf) : 0;
		for (char *p = buf; n > 0 && p < buf + n;) {
			struct inotify_event *ev = (struct inotify_event *)p;
			const char *dir = NULL;
			p += sizeof *ev + ev->len;
			if (ev->mask & IN_Q_OVERFLOW) elog("real time event queue overflow");
			for (int i = 0; i < rt.nw && !dir; i++)
				if (rt.w[i].wd == ev->wd) {
					dir = rt.w[i].path;
					if (ev->mask & IN_IGNORED) free(rt.w[i].path), rt.w[i] = rt.w[--rt.nw], dir = NULL, i = rt.nw;
				}
			if (!dir || !ev->len) continue;
			char *path = pjoin(dir, ev->name);
			if (ev->mask & IN_ISDIR) {
				if (ev->mask & (IN_CREATE | IN_MOVED_TO)) rt_add_tree(path, 0), rt_scan_tree(path, 0);
			} else if (ev->mask & (IN_CLOSE_WRITE | IN_MOVED_TO)) rt_file(path);
			else if (rt_protected(path)) rt_note_writer(path); /* IN_CREATE / IN_MODIFY: the writer may still hold it */
			free(path);
		}
	}
	return NULL;
}

static void rt_stop(void) {
	if (rt.running) {
		__atomic_store_n(&rt.stop, 1, __ATOMIC_RELEASE);
		pthread_join(rt.th, NULL);
		rt.running = 0;
	}
	if (rt.ifd >= 0) close(rt.ifd);
	rt.ifd = -1;
	for (int i = 0; i < rt.nw; i++) free(rt.w[i].path);
	free(rt.w);
	rt.w = NULL, rt.nw = 0;
	for (int i = 0; i < WCACHE; i++) free(rt.wc[i].path), rt.wc[i].path = NULL;
}

/* Watches the protected folders (plus ELRERO_RT_PATHS, ';'-joined, scanned but not ARW-guarded). */
static int rt_start(void) {
	rt_stop();
	rt.loaded = 0;
	pthread_mutex_lock(&rt.mu);
	char *ep = xstrdup(rt.engine_path);
	strlist roots = split(getenv("ELRERO_RT_PATHS"), ';');
	for (int i = 0; i < rt.prot.n; i++) sl_add(&roots, rt.prot.v[i]);
	msg_cb_t msg = rt.msg;
	pthread_mutex_unlock(&rt.mu);
	defs_set(&rt.defs, defs_load(ep));
	free(ep);
	if ((rt.ifd = inotify_init1(IN_NONBLOCK | IN_CLOEXEC)) < 0) { elog("inotify_init1 failed: %s", strerror(errno)); sl_free(&roots); return 1; }
	for (int i = 0; i < roots.n; i++) rt_add_tree(roots.v[i], 0);
	sl_free(&roots);
	rt.stop = 0;
	if (pthread_create(&rt.th, NULL, rt_thread, NULL)) { rt_stop(); return 2; }
	rt.running = rt.loaded = 1;
	elog("real time started, %d folders watched", rt.nw);
	send_msg(msg, MT_STARTED, "");
	return 0;
}

EXPORT void SetRTSettings(const uint16_t *arw, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanAction, int mainPid, int purchased, int scanEnabled) {
	(void)arw, (void)smartScan, (void)scanArchives, (void)scanEmails, (void)deepScan, (void)scanAction, (void)purchased;
	pthread_mutex_lock(&rt.mu);
	rt.scan_enabled = scanEnabled, rt.main_pid = mainPid;
	pthread_mutex_unlock(&rt.mu);
}

static void set_list(strlist *dst, const uint16_t *joined) {
	char *s = bstr(joined);
	strlist l = split(s, ';'), old;
	free(s);
	pthread_mutex_lock(&rt.mu);
	old = *dst, *dst = l;
	pthread_mutex_unlock(&rt.mu);
	sl_free(&old);
}

EXPORT void AddProtectedPaths(const uint16_t *p) { set_list(&rt.prot, p); }
EXPORT void AddTrustedPaths(const uint16_t *p) { set_list(&rt.trusted, p); }
EXPORT void OnAccessRegisterDelegate(void *cb) { pthread_mutex_lock(&rt.mu); rt.msg = (msg_cb_t)cb; pthread_mutex_unlock(&rt.mu); }
EXPORT void OnDemandIsWihiteListedDelegate(void *cb) { pthread_mutex_lock(&rt.mu); rt.wl = (wl_cb_t)cb; pthread_mutex_unlock(&rt.mu); }
EXPORT void BlockProcessDelegate(void *cb) { pthread_mutex_lock(&rt.mu); rt.block = (block_cb_t)cb; pthread_mutex_unlock(&rt.mu); }

/* Starts the watcher and sends Stared (4); as the engine's call, blocks until UnloadRtEngine, then returns 0; nonzero when it cannot start. basePath ("\??\"-prefixed) is not needed. */
EXPORT int StartRealTimeWithArw(const uint16_t *basePath, const uint16_t *enginePath, const uint16_t *quarPath, const uint16_t *quarFolder) {
	(void)basePath, (void)quarPath, (void)quarFolder;
	char *ep = bstr(enginePath);
	pthread_mutex_lock(&g_rt_ctl);
	pthread_mutex_lock(&rt.mu);
	free(rt.engine_path);
	rt.engine_path = ep;
	pthread_mutex_unlock(&rt.mu);
	int r = rt_start();
	while (r == 0 && rt.loaded) pthread_cond_wait(&g_rt_cv, &g_rt_ctl);
	pthread_mutex_unlock(&g_rt_ctl);
	return r;
}

EXPORT void UnloadRtEngine(void) {
	pthread_mutex_lock(&g_rt_ctl);
	rt_stop();
	rt.loaded = 0;
	defs_set(&rt.defs, NULL);
	elog("real time stopped");
	pthread_cond_broadcast(&g_rt_cv);
	pthread_mutex_unlock(&g_rt_ctl);
}

EXPORT void FastRestart(void) {
	pthread_mutex_lock(&g_rt_ctl);
	if (rt.loaded) rt_start();
	pthread_cond_broadcast(&g_rt_cv);
	pthread_mutex_unlock(&g_rt_ctl);
}

EXPORT int IsLoaded(void) { return rt.loaded ? 1 : 0; }
EXPORT int IsRuning(void) { return rt.running ? 1 : 0; }

/* ================================================================== web protection */

/* Loopback HTTP proxy on 127.0.0.1:$ELRERO_WEB_PROXY_PORT (8899): listed hosts get 403 and a queued refusal
 * "url@@@@@process@@@@@127.0.0.1@@@@@403" for GetInfo; the rest is forwarded (absolute-URI requests, CONNECT tunnels). */
typedef struct refusal { struct refusal *next; char *text; } refusal;

static struct {
	pthread_mutex_t mu;
	strlist ignored;
	defs_t *defs;
	int running, queued, notice; /* notice: ProtectionStarted (8) not yet taken by GetInfo */
	volatile int gen; /* bumped on stop: the accept loop and open relays end */
	pthread_t th;
	refusal *head, *tail;
} web = { .mu = PTHREAD_MUTEX_INITIALIZER };
static pthread_mutex_t g_web_ctl = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_web_cv = PTHREAD_COND_INITIALIZER; /* broadcast when the proxy stops */

/* Executable of the local process owning the client end of socket c, via /proc/net/tcp (best effort). */
static void web_client_exe(int c, char *out, size_t cap) {
	struct sockaddr_in peer, me;
	socklen_t l1 = sizeof peer, l2 = sizeof me;
	char line[512];
	unsigned long inode = 0, ino;
	unsigned la, lp, ra, rp, st;
	snprintf(out, cap, "unknown");
	FILE *f = getpeername(c, (struct sockaddr *)&peer, &l1) || getsockname(c, (struct sockaddr *)&me, &l2) ? NULL : fopen("/proc/net/tcp", "re");
	while (f && !inode && fgets(line, sizeof line, f))
		if (sscanf(line, " %*s %x:%x %x:%x %x %*s %*s %*s %*d %*d %lu", &la, &lp, &ra, &rp, &st, &ino) == 6 && lp == ntohs(peer.sin_port) &&
		    rp == ntohs(me.sin_port))
			inode = ino;
	if (f) fclose(f);
	if (!inode) return;
	snprintf(line, sizeof line, "socket:[%lu]", inode);
	int pid = proc_find_fd(line);
	if (pid > 0) pid_exe(pid, out, cap);
}

static void web_answer(int c, const char *status, const char *body) {
	char *t = xasprintf("HTTP/1.1 %s\r\nContent-Type: text/html\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n%s", status, strlen(body), body);
	write_all(c, t, strlen(t), 1);
	free(t);
}

/* 1 (and the 403 sent, the refusal queued) when host or a parent domain is listed and not ignored. */
static int web_refused(int c, const char *host, const char *url) {
	defs_t *d = defs_ref(&web.defs);
	pthread_mutex_lock(&web.mu);
	int b = d && host_in(host, &d->hosts) && !host_in(host, &web.ignored);
	pthread_mutex_unlock(&web.mu);
	defs_unref(d);
	if (!b) return 0;
	char exe[PATH_MAX];
	web_client_exe(c, exe, sizeof exe); /* before answering, while the client is still connected */
	web_answer(c, "403 Forbidden", "<html><body><h1>Blocked</h1><p>This site was blocked by web protection.</p></body></html>\n");
	refusal *r = chk(calloc(1, sizeof *r));
	r->text = xasprintf("%s@@@@@%s@@@@@127.0.0.1@@@@@403", url, exe);
	elog("web protection refused %s", r->text);
	pthread_mutex_lock(&web.mu);
	if (web.queued < 1000) *(web.tail ? &web.tail->next : &web.head) = r, web.tail = r, r = NULL, web.queued++;
	pthread_mutex_unlock(&web.mu);
	if (r) free(r->text), free(r); /* queue full */
	return 1;
}

static int dial(const char *host, const char *port) {
	struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *res, *a;
	int fd = -1;
	if (getaddrinfo(host, port, &hints, &res)) return -1;
	for (a = res; a && fd < 0; a = a->ai_next) {
		if ((fd = socket(a->ai_family, a->ai_socktype | SOCK_CLOEXEC, a->ai_protocol)) < 0) continue;
		int r = connect(fd, a->ai_addr, a->ai_addrlen), err = 0;
		if (r && errno == EINTR) { /* the connect goes on; wait for its result */
			struct pollfd pf = { fd, POLLOUT, 0 };
			socklen_t el = sizeof err;
			while (poll(&pf, 1, 10000) < 0 && errno == EINTR) {}
			r = getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &el) || err;
		}
		if (r) close(fd), fd = -1;
	}
	freeaddrinfo(res);
	return fd;
}

/* Pass bytes both ways until the server side ends, the proxy stops, or 5 idle minutes. */
static void relay(int c, int u, int gen) {
	char buf[16384];
	for (int c_open = 1, idle = 0; web.gen == gen && idle < 600;) {
		struct pollfd pf[2] = { { u, POLLIN, 0 }, { c_open ? c : -1, POLLIN, 0 } };
		int pr = poll(pf, 2, 500);
		if (pr < 0 && errno != EINTR) break;
		if (pr <= 0) { idle++; continue; }
		idle = 0;
		if (pf[0].revents) {
			ssize_t n = recv(u, buf, sizeof buf, 0);
			if (n < 0 && errno == EINTR) continue;
			if (n <= 0 || write_all(c, buf, (size_t)n, 1)) break;
		}
		if (c_open && pf[1].revents) {
			ssize_t n = recv(c, buf, sizeof buf, 0);
			if (n < 0 && errno == EINTR) continue;
			if (n <= 0) c_open = 0, shutdown(u, SHUT_WR);
			else if (write_all(u, buf, (size_t)n, 1)) break;
		}
	}
}

/* "host[:port]" (IPv6 in brackets) to a lower-case host and a port. */
static char *host_port(const char *hp, size_t n, char *port, const char *defport) {
	char *s = strndup(hp, n), *h = s, *colon = s[0] == '[' ? strchr(s, ']') : s, *r;
	colon = colon ? strrchr(colon, ':') : NULL;
	snprintf(port, 8, "%s", colon ? colon + 1 : defport);
	if (colon) *colon = 0;
	if (h[0] == '[') h++, h[strcspn(h, "]")] = 0;
	r = lower_host(h);
	free(s);
	return r;
}

static void *web_conn(void *arg) {
	int c = (int)(intptr_t)arg, gen = web.gen, u = -1;
	char *buf = malloc(65536), *host = NULL, *url = NULL, *end = NULL, port[8], method[16], target[8192], version[16];
	size_t n = 0;
	while (buf && !end && n < 65535) { /* request head */
		struct pollfd pf = { c, POLLIN, 0 };
		int pr = poll(&pf, 1, 15000);
		ssize_t r = pr > 0 ? recv(c, buf + n, 65535 - n, 0) : -1;
		if ((pr < 0 || r < 0) && errno == EINTR) continue;
		if (r <= 0) break;
		buf[n += (size_t)r] = 0;
		end = strstr(buf, "\r\n\r\n");
	}
	if (!end) goto out;
	if (sscanf(buf, "%15s %8191s %15s", method, target, version) != 3) { web_answer(c, "400 Bad Request", ""); goto out; }
	char *rest = end + 4;
	if (!strcasecmp(method, "CONNECT")) {
		host = host_port(target, strlen(target), port, "443");
		url = strcmp(port, "443") ? xasprintf("https://%s:%s/", host, port) : xasprintf("https://%s/", host);
		if (web_refused(c, host, url)) goto out;
		if ((u = dial(host, port)) < 0) { web_answer(c, "502 Bad Gateway", ""); goto out; }
		write_all(c, "HTTP/1.1 200 Connection established\r\n\r\n", 39, 1);
		if (buf + n > rest) write_all(u, rest, buf + n - rest, 1);
		relay(c, u, gen);
		goto out;
	}
	if (strncasecmp(target, "http://", 7)) { web_answer(c, "400 Bad Request", ""); goto out; }
	const char *hp = target + 7;
	size_t hl = strcspn(hp, "/?#");
	const char *at = memchr(hp, '@', hl);
	if (at) hl -= (size_t)(at + 1 - hp), hp = at + 1;
	host = host_port(hp, hl, port, "80");
	char *pathq = hp[hl] == '/' ? xstrdup(hp + hl) : xasprintf("/%s", hp + hl);
	url = xasprintf("http://%s%s", host, pathq);
	if (!web_refused(c, host, url) && (u = dial(host, port)) < 0) web_answer(c, "502 Bad Gateway", "");
	if (u >= 0) { /* origin-form request, hop-by-hop headers dropped, one request per connection */
		char *line = strstr(buf, "\r\n") + 2, *head = xasprintf("%s %s %s\r\n", method, pathq, version);
		head = realloc(head, strlen(head) + (size_t)(end - line) + 32);
		while (head && line < end + 2) {
			char *eol = strstr(line, "\r\n");
			if (strncasecmp(line, "Proxy-", 6) && strncasecmp(line, "Connection:", 11) && strncasecmp(line, "Keep-Alive:", 11)) strncat(head, line, eol - line + 2);
			line = eol + 2;
		}
		if (head) strcat(head, "Connection: close\r\n\r\n");
		if (head && !write_all(u, head, strlen(head), 1)) {
			if (buf + n > rest) write_all(u, rest, buf + n - rest, 1);
			relay(c, u, gen);
		}
		free(head);
	}
	free(pathq);
out:
	if (u >= 0) close(u);
	close(c);
	free(host), free(url), free(buf);
	return NULL;
}

static void *web_accept(void *arg) {
	int lfd = (int)(intptr_t)arg, gen = web.gen;
	while (web.gen == gen) {
		struct pollfd pf = { lfd, POLLIN, 0 };
		int c = poll(&pf, 1, 250) > 0 ? accept4(lfd, NULL, NULL, SOCK_CLOEXEC) : -1;
		pthread_t t;
		if (c >= 0 && pthread_create(&t, NULL, web_conn, (void *)(intptr_t)c)) close(c);
		else if (c >= 0) pthread_detach(t);
	}
	close(lfd);
	return NULL;
}

/* ignoredDomains: ';'-joined hosts or URLs ("www." dropped); a listed host under one of them is let through. */
EXPORT void SetWEBSettings(const uint16_t *dci, const uint16_t *url, const uint16_t *sdk, int protectEmails, const uint16_t *ignoredDomains) {
	(void)dci, (void)url, (void)sdk, (void)protectEmails;
	char *s = bstr(ignoredDomains);
	strlist l = split(s, ';'), norm = { NULL, 0 }, old;
	free(s);
	for (int i = 0; i < l.n; i++) {
		char *h = strstr(l.v[i], "://") ? strstr(l.v[i], "://") + 3 : l.v[i];
		h[strcspn(h, "/:?#")] = 0;
		if (!strncasecmp(h, "www.", 4)) h += 4;
		if (*h) h = lower_host(h), sl_add(&norm, h), free(h);
	}
	sl_free(&l);
	pthread_mutex_lock(&web.mu);
	old = web.ignored, web.ignored = norm;
	pthread_mutex_unlock(&web.mu);
	sl_free(&old);
}

/* Loads HOST lines and starts the proxy (or only reloads when running); as the engine's call, a start blocks until
 * StopWEBEngine, then returns 0; nonzero when the port cannot be bound. */
EXPORT int StartWEBEngine(const uint16_t *enginePath, const uint16_t *basePath) {
	(void)basePath;
	char *ep = bstr(enginePath);
	defs_set(&web.defs, defs_load(ep));
	free(ep);
	pthread_mutex_lock(&g_web_ctl);
	int rc = 0, one = 1, mine = !web.running;
	const char *ps = getenv("ELRERO_WEB_PROXY_PORT");
	int port = ps && atoi(ps) > 0 && atoi(ps) < 65536 ? atoi(ps) : 8899;
	int lfd = web.running ? -1 : socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
	struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
	if (web.running) rc = 0;
	else if (lfd < 0 || setsockopt(lfd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one) || bind(lfd, (struct sockaddr *)&sa, sizeof sa) || listen(lfd, 64)) {
		elog("web protection cannot listen on 127.0.0.1:%d: %s", port, strerror(errno));
		if (lfd >= 0) close(lfd);
		rc = 1;
	} else if (pthread_create(&web.th, NULL, web_accept, (void *)(intptr_t)lfd)) close(lfd), rc = 2;
	else web.running = 1, __atomic_store_n(&web.notice, 1, __ATOMIC_RELEASE), elog("web protection proxy on 127.0.0.1:%d", port);
	while (mine && rc == 0 && web.running) pthread_cond_wait(&g_web_cv, &g_web_ctl);
	pthread_mutex_unlock(&g_web_ctl);
	return rc;
}

EXPORT void StopWEBEngine(void) {
	pthread_mutex_lock(&g_web_ctl);
	if (web.running) {
		__atomic_add_fetch(&web.gen, 1, __ATOMIC_RELEASE);
		pthread_join(web.th, NULL);
		web.running = 0;
		elog("web protection stopped");
		pthread_cond_broadcast(&g_web_cv);
	}
	pthread_mutex_unlock(&g_web_ctl);
}

/* After a start, "started" and 8 ProtectionStarted once; then pops one refusal into buf (UTF-8, at most len-1 bytes)
 * and returns 7 WebBlocked; 0 None when nothing is queued. */
EXPORT int GetInfo(char *buf, int len) {
	if (__atomic_exchange_n(&web.notice, 0, __ATOMIC_ACQ_REL)) return buf && len > 0 ? snprintf(buf, len, "started") : 0, MT_WEB_STARTED;
	pthread_mutex_lock(&web.mu);
	refusal *r = web.head;
	if (r && !(web.head = r->next)) web.tail = NULL;
	web.queued -= r != NULL;
	pthread_mutex_unlock(&web.mu);
	size_t n = r && buf && len > 0 ? strlen(r->text) : 0;
	if (n > (size_t)len - 1) n = (size_t)len - 1;
	while (n && ((unsigned char)r->text[n] & 0xC0) == 0x80) n--; /* keep UTF-8 characters whole */
	if (buf && len > 0) memcpy(buf, r ? r->text : "", n), buf[n] = 0;
	if (!r) return MT_NONE;
	free(r->text), free(r);
	return MT_WEB;
}

/* ================================================================== definitions update */

/* basePath is the download folder, currentPath the current engine folder. Source: UpdateSource/{version,definitions.txt}
   beside the download folder; staged in <basePath>/<version>.tmp/, then moved beside the current engine as <version>/. */
static struct { pthread_mutex_t mu; char *base, *cur; int type; volatile int stop; int64_t total, done; } upd = { .mu = PTHREAD_MUTEX_INITIALIZER };

EXPORT void SetUpdateSettings(int type) { upd.type = type; }

EXPORT void SetUpdateBasePath(const uint16_t *basePath, const uint16_t *currentPath) {
	char *b = bstr(basePath), *c = bstr(currentPath);
	pthread_mutex_lock(&upd.mu);
	free(upd.base), free(upd.cur);
	upd.base = b, upd.cur = c;
	pthread_mutex_unlock(&upd.mu);
}

EXPORT void GetProgress(int64_t *total, int64_t *done) { *total = __atomic_load_n(&upd.total, __ATOMIC_ACQUIRE), *done = __atomic_load_n(&upd.done, __ATOMIC_ACQUIRE); }

EXPORT int StopUpdateEngine(void) { __atomic_store_n(&upd.stop, 1, __ATOMIC_RELEASE); return 0; }

static long highest_version(const char *base) {
	long max = 0;
	DIR *d = opendir(base);
	struct dirent *e;
	while (d && (e = readdir(d))) {
		struct stat st;
		char *p = is_number(e->d_name) ? pjoin(base, e->d_name) : NULL;
		if (p && stat(p, &st) == 0 && S_ISDIR(st.st_mode) && atol(e->d_name) > max) max = atol(e->d_name);
		free(p);
	}
	if (d) closedir(d);
	return max;
}

/* 0 updated, 2 already up to date, -2 stopped, -1 source missing or copy failed. */
EXPORT int UpdateEngineSimple(void) {
	pthread_mutex_lock(&upd.mu);
	upd.stop = 0, upd.total = upd.done = 0;
	char *base = xstrdup(upd.base ? upd.base : ""), *eng = xstrdup(upd.cur ? upd.cur : ""), *root = NULL;
	pthread_mutex_unlock(&upd.mu);
	size_t bl = strlen(base), el = strlen(eng);
	while (bl > 1 && base[bl - 1] == '/') base[--bl] = 0;
	while (el > 1 && eng[el - 1] == '/') eng[--el] = 0;
	if (strrchr(eng, '/')) *strrchr(eng, '/') = 0; else *eng = 0;
	root = xstrdup(base);
	if (strrchr(root, '/')) *strrchr(root, '/') = 0;
	char *src = pjoin(root, "UpdateSource"), *vf = pjoin(src, "version"), *sdef = pjoin(src, "definitions.txt"), *tmp = NULL, *fin = NULL, *tdef = NULL;
	FILE *f = *base && *eng ? fopen(vf, "re") : NULL;
	long ver = 0, have;
	int rc = -1;
	struct stat st;
	if (f && fscanf(f, "%ld", &ver) != 1) ver = 0;
	if (f) fclose(f);
	if (ver <= 0 || stat(sdef, &st) || !S_ISREG(st.st_mode) || access(sdef, R_OK)) elog("update source missing or unreadable: %s", src);
	else if (ver <= (have = highest_version(eng))) rc = 2, elog("definitions up to date (source %ld, installed %ld)", ver, have);
	else {
		tmp = xasprintf("%s/%ld.tmp", base, ver), fin = xasprintf("%s/%ld", eng, ver), tdef = pjoin(tmp, "definitions.txt");
		rmtree(tmp);
		__atomic_store_n(&upd.total, (int64_t)st.st_size, __ATOMIC_RELEASE);
		rc = mkdirs(tmp) ? -1 : copy_file(sdef, tdef, &upd.done, &upd.stop);
		if (rc == 0) rmtree(fin), rc = rename(tmp, fin) ? -1 : 0;
		if (rc) rmtree(tmp);
		else defs_set(&g_scan_defs, NULL); /* the next scan loads the new version */
		elog(rc == 0 ? "definitions updated to version %ld" : rc == -2 ? "definitions update %ld stopped" : "definitions update %ld failed", ver);
	}
	free(base), free(eng), free(root), free(src), free(vf), free(sdef), free(tmp), free(fin), free(tdef);
	return rc;
}
