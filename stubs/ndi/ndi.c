/* Stand-in for the NDI runtime (the official one is not available on this machine).
   Senders publish their newest video frame (under a seqlock) and a two-second ring of
   48 kHz stereo audio in a memory-mapped file in $NDI_STUB_DIR (else /tmp/ndi-stub);
   finders list those files, receivers and framesyncs read them. Public NDI C ABI. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define MAXV (3840 * 2160 * 4)
#define RING 96000

#include "ndi.h"

typedef struct {                 /* the shared file; p_data in v is unused */
	char name[256];
	int32_t pid, closed;
	uint32_t seq;                /* seqlock over v and pix: odd while writing */
	video_t v;
	int64_t atotal;              /* audio samples written so far */
	float ring[2][RING];
	uint8_t pix[MAXV];
} shm_t;

typedef struct { shm_t *m; char path[PATH_MAX]; bool clock; int64_t base, k; } send_t;
typedef struct { char *name, *url; shm_t *m; unsigned gen; } recv_t;
typedef struct {                 /* video is copied into buf[back], then shown */
	recv_t *r; unsigned gen; uint32_t seq; video_t v; uint8_t *buf[2]; size_t cap[2]; int back;
	int64_t apos; float *abuf; size_t acap;
} fs_t;
typedef struct { source_t *s; uint32_t n; } find_t;

static const char *dir(void) { const char *d = getenv("NDI_STUB_DIR"); return d && *d ? d : "/tmp/ndi-stub"; }

static int64_t now_ns(clockid_t c) { struct timespec t; clock_gettime(c, &t); return t.tv_sec * 1000000000LL + t.tv_nsec; }

static bool alive(shm_t *m) { return !__atomic_load_n(&m->closed, __ATOMIC_ACQUIRE) && (kill(m->pid, 0) == 0 || errno == EPERM); }

static shm_t *map(const char *path)
{
	int fd = open(path, O_RDONLY | O_CLOEXEC);
	if (fd < 0) return NULL;
	struct stat st;
	void *p = fstat(fd, &st) || st.st_size != sizeof(shm_t) ? MAP_FAILED : mmap(NULL, sizeof(shm_t), PROT_READ, MAP_SHARED, fd, 0);
	close(fd);
	return p == MAP_FAILED ? NULL : p;
}

/* Calls fn for each live sender until it returns true (it then keeps the mapping). */
static void scan(bool (*fn)(void *, shm_t *, const char *, const char *), void *ctx)
{
	char host[256] = "", path[PATH_MAX], label[sizeof host + sizeof ((shm_t *)0)->name + 4];
	const char *d = dir();
	DIR *dp = opendir(d);
	if (!dp) return;
	gethostname(host, sizeof host - 1);
	for (struct dirent *e; (e = readdir(dp));) {
		size_t l = strlen(e->d_name);
		if (l < 5 || strcmp(e->d_name + l - 4, ".ndi") || snprintf(path, sizeof path, "%s/%s", d, e->d_name) >= (int)sizeof path) continue;
		shm_t *m = map(path);
		if (!m) continue;
		if (!alive(m)) {
			if (kill(m->pid, 0) && errno == ESRCH) unlink(path);
		} else {
			snprintf(label, sizeof label, "%s (%s)", host, m->name);
			if (fn(ctx, m, path, label)) break;
		}
		munmap(m, sizeof *m);
	}
	closedir(dp);
}

API bool NDIlib_initialize(void) { return true; }
API void NDIlib_destroy(void) {}

API void *NDIlib_find_create_v2(const find_create_t *c) { (void)c; return calloc(1, sizeof(find_t)); }

static void find_clear(find_t *f)
{
	for (uint32_t i = 0; i < f->n; i++) { free((char *)f->s[i].p_ndi_name); free((char *)f->s[i].p_url_address); }
	free(f->s);
	f->s = NULL; f->n = 0;
}

static bool find_add(void *ctx, shm_t *m, const char *path, const char *label)
{
	find_t *f = ctx;
	source_t *s = realloc(f->s, (f->n + 1) * sizeof *s);
	(void)m;
	if (!s) return true;
	f->s = s;
	s[f->n++] = (source_t){ strdup(label), strdup(path) };
	return false;
}

API const source_t *NDIlib_find_get_current_sources(void *p, uint32_t *count)
{
	find_t *f = p;
	find_clear(f);
	scan(find_add, f);
	if (count) *count = f->n;
	return f->s;
}

API void NDIlib_find_destroy(void *p) { if (p) { find_clear(p); free(p); } }

API void *NDIlib_recv_create_v3(const recv_create_t *c)
{
	recv_t *r = calloc(1, sizeof *r);
	if (r && c) {
		if (c->source_to_connect_to.p_ndi_name) r->name = strdup(c->source_to_connect_to.p_ndi_name);
		if (c->source_to_connect_to.p_url_address) r->url = strdup(c->source_to_connect_to.p_url_address);
	}
	return r;
}

static bool recv_match(void *ctx, shm_t *m, const char *path, const char *label)
{
	recv_t *r = ctx;
	if ((r->url && !strcmp(r->url, path)) || (r->name && !strcmp(r->name, label))) { r->m = m; r->gen++; return true; }
	return false;
}

static shm_t *attach(recv_t *r)
{
	if (r->m && alive(r->m)) return r->m;
	if (r->m) { munmap(r->m, sizeof *r->m); r->m = NULL; }
	if (r->name || r->url) scan(recv_match, r);
	return r->m;
}

API int NDIlib_recv_get_no_connections(void *r) { return r && attach(r) ? 1 : 0; }

API void NDIlib_recv_destroy(void *p)
{
	recv_t *r = p;
	if (!r) return;
	if (r->m) munmap(r->m, sizeof *r->m);
	free(r->name); free(r->url); free(r);
}

API void *NDIlib_framesync_create(void *r)
{
	fs_t *f = r ? calloc(1, sizeof *f) : NULL;
	if (f) f->r = r;
	return f;
}

static shm_t *fs_attach(fs_t *f)
{
	shm_t *m = attach(f->r);
	if (m && f->gen != f->r->gen) {
		f->gen = f->r->gen;
		f->seq = 0;
		f->apos = __atomic_load_n(&m->atotal, __ATOMIC_ACQUIRE);
	}
	return m;
}

API void NDIlib_framesync_capture_video(void *p, video_t *out, int field_type)
{
	fs_t *f = p;
	shm_t *m = fs_attach(f);
	(void)field_type;
	for (uint32_t s, tries = 0; m && tries++ < 50 && (s = __atomic_load_n(&m->seq, __ATOMIC_ACQUIRE)) && s != f->seq;) {
		if (s & 1) {
			if (!alive(m)) break;
			usleep(100);
			continue;
		}
		video_t v = m->v;
		size_t len = (size_t)v.line_stride_in_bytes * (size_t)v.yres;
		int b = f->back;
		if (len > MAXV || v.line_stride_in_bytes < 0 || v.yres < 0) continue;
		if (len > f->cap[b]) {
			uint8_t *q = realloc(f->buf[b], len);
			if (!q) break;
			f->buf[b] = q; f->cap[b] = len;
		}
		memcpy(f->buf[b], m->pix, len);
		__atomic_thread_fence(__ATOMIC_ACQUIRE);
		if (__atomic_load_n(&m->seq, __ATOMIC_RELAXED) != s) continue;
		v.p_data = f->buf[b];
		f->v = v;
		f->seq = s;
		f->back = !b;
	}
	*out = f->v;
}

API void NDIlib_framesync_free_video(void *f, video_t *v) { (void)f; (void)v; }

API void NDIlib_framesync_capture_audio(void *p, audio_t *out, int rate, int channels, int n)
{
	fs_t *f = p;
	shm_t *m = fs_attach(f);
	if (rate <= 0) rate = 48000;
	if (channels <= 0) channels = 2;
	if (n < 0) n = 0;
	size_t need = (size_t)n * channels;
	if (need > f->acap) {
		float *b = realloc(f->abuf, need * sizeof *b);
		if (!b) { memset(out, 0, sizeof *out); return; }
		f->abuf = b; f->acap = need;
	}
	memset(f->abuf, 0, need * sizeof *f->abuf);
	if (m) {
		int64_t total = __atomic_load_n(&m->atotal, __ATOMIC_ACQUIRE);
		if (total - f->apos > RING) f->apos = total - (n < RING ? n : RING);
		int64_t k = total - f->apos < n ? total - f->apos : n;
		for (int c = 0; c < channels && c < 2; c++)
			for (int64_t i = 0; i < k; i++) f->abuf[(size_t)c * n + i] = m->ring[c][(f->apos + i) % RING];
		f->apos += k;
	}
	*out = (audio_t){ .sample_rate = rate, .no_channels = channels, .no_samples = n, .p_data = f->abuf, .channel_stride_in_bytes = n * 4 };
}

API void NDIlib_framesync_free_audio(void *f, audio_t *a) { (void)f; (void)a; }

API void NDIlib_framesync_destroy(void *p)
{
	fs_t *f = p;
	if (!f) return;
	free(f->buf[0]); free(f->buf[1]); free(f->abuf); free(f);
}

API void *NDIlib_send_create(const send_create_t *c)
{
	static unsigned counter;
	char tmp[PATH_MAX];
	const char *d = dir();
	send_t *s = calloc(1, sizeof *s);
	if (!s) return NULL;
	mkdir(d, 0777);
	unsigned n = __atomic_fetch_add(&counter, 1, __ATOMIC_RELAXED);
	snprintf(tmp, sizeof tmp, "%s/%d-%u.tmp", d, (int)getpid(), n);
	snprintf(s->path, sizeof s->path, "%s/%d-%u.ndi", d, (int)getpid(), n);
	int fd = open(tmp, O_RDWR | O_CREAT | O_TRUNC | O_CLOEXEC, 0644);
	void *p = fd < 0 || ftruncate(fd, sizeof(shm_t)) ? MAP_FAILED : mmap(NULL, sizeof(shm_t), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
	if (fd >= 0) close(fd);
	if (p == MAP_FAILED) { unlink(tmp); free(s); return NULL; }
	s->m = p;
	snprintf(s->m->name, sizeof s->m->name, "%s", c && c->p_ndi_name ? c->p_ndi_name : "");
	s->m->pid = getpid();
	s->clock = c && c->clock_video;
	if (rename(tmp, s->path)) { munmap(p, sizeof(shm_t)); unlink(tmp); free(s); return NULL; }
	return s;
}

API void NDIlib_send_send_video_v2(void *p, const video_t *v)
{
	send_t *s = p;
	if (!s || !v || !v->p_data || v->xres <= 0 || v->yres <= 0 || (size_t)v->xres * v->yres * 4 > MAXV) return;
	if (s->clock && v->frame_rate_N > 0 && v->frame_rate_D > 0) {
		int64_t now = now_ns(CLOCK_MONOTONIC), next = s->base + (int64_t)(s->k * 1e9 * v->frame_rate_D / v->frame_rate_N);
		if (now - next > 100000000) { s->base = next = now; s->k = 0; }
		while (next > now && clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &(struct timespec){ next / 1000000000, next % 1000000000 }, NULL) == EINTR) {}
		s->k++;
	}
	shm_t *m = s->m;
	int row = v->xres * 4, ls = v->line_stride_in_bytes ? v->line_stride_in_bytes : row;
	uint32_t seq = m->seq;
	__atomic_store_n(&m->seq, seq + 1, __ATOMIC_RELAXED);
	__atomic_thread_fence(__ATOMIC_RELEASE);
	m->v = *v;
	m->v.p_data = NULL;
	m->v.p_metadata = NULL;
	m->v.line_stride_in_bytes = row;
	m->v.frame_format_type = 1;
	m->v.timestamp = now_ns(CLOCK_REALTIME) / 100;
	if (v->timecode == INT64_MAX) m->v.timecode = m->v.timestamp;
	for (int y = 0; y < v->yres; y++) memcpy(m->pix + (size_t)y * row, v->p_data + (int64_t)y * ls, row);
	__atomic_store_n(&m->seq, seq + 2, __ATOMIC_RELEASE);
}

API void NDIlib_send_send_audio_v2(void *p, const audio_t *a)
{
	send_t *s = p;
	if (!s || !a || !a->p_data || a->no_channels <= 0 || a->no_samples <= 0) return;
	shm_t *m = s->m;
	int64_t total = m->atotal, skip = a->no_samples > RING ? a->no_samples - RING : 0;
	size_t stride = a->channel_stride_in_bytes ? (size_t)a->channel_stride_in_bytes : (size_t)a->no_samples * 4;
	for (int c = 0; c < 2; c++) {
		const float *src = (const float *)((const uint8_t *)a->p_data + stride * (c < a->no_channels ? c : 0));
		for (int64_t i = skip; i < a->no_samples; i++) m->ring[c][(total + i) % RING] = src[i];
	}
	__atomic_store_n(&m->atotal, total + a->no_samples, __ATOMIC_RELEASE);
}

API void NDIlib_send_destroy(void *p)
{
	send_t *s = p;
	if (!s) return;
	unlink(s->path);
	__atomic_store_n(&s->m->closed, 1, __ATOMIC_RELEASE);
	munmap(s->m, sizeof *s->m);
	free(s);
}
