/* Tool for the NDI runtime stand-in (the official runtime is not available on this machine):
   "send" puts out colour bars and a 1 kHz tone, "grab" saves a source's picture as PPM and
   measures its audio, "list" prints the sources. Uses only the library's exported functions. */
#define _GNU_SOURCE
#include <math.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#include "ndi.h"

bool NDIlib_initialize(void);
void *NDIlib_find_create_v2(const find_create_t *);
const source_t *NDIlib_find_get_current_sources(void *, uint32_t *);
void NDIlib_find_destroy(void *);
void *NDIlib_recv_create_v3(const recv_create_t *);
void NDIlib_recv_destroy(void *);
void *NDIlib_framesync_create(void *);
void NDIlib_framesync_capture_video(void *, video_t *, int);
void NDIlib_framesync_capture_audio(void *, audio_t *, int, int, int);
void NDIlib_framesync_destroy(void *);
void *NDIlib_send_create(const send_create_t *);
void NDIlib_send_send_video_v2(void *, const video_t *);
void NDIlib_send_send_audio_v2(void *, const audio_t *);
void NDIlib_send_destroy(void *);

static volatile sig_atomic_t stop;
static void on_signal(int s) { (void)s; stop = 1; }

static int cmd_send(int argc, char **argv)
{
	int w = atoi(argv[3]), h = atoi(argv[4]), n = atoi(argv[5]), d = atoi(argv[6]);
	bool alpha = argc > 7 && !strcmp(argv[7], "bgra");
	if (w <= 0 || h <= 0 || n <= 0 || d <= 0) { fprintf(stderr, "bad size or rate\n"); return 2; }
	static const uint8_t bars[8][3] = { {191,191,191}, {0,191,191}, {191,191,0}, {0,191,0}, {191,0,191}, {0,0,191}, {191,0,0}, {0,0,0} }; /* BGR */
	uint8_t *pix = malloc((size_t)w * h * 4);
	int cap = (int)(48000LL * d / n) + 1;
	float *pcm = malloc(sizeof(float) * 2 * cap);
	if (!pix || !pcm) return 1;
	for (int y = 0; y < h; y++)
		for (int x = 0; x < w; x++) {
			uint8_t *p = pix + ((size_t)y * w + x) * 4;
			memcpy(p, bars[x * 8 / w], 3);
			p[3] = alpha ? 255 - (h > 1 ? y * 255 / (h - 1) : 0) : 255;
		}
	struct sigaction sa = { .sa_handler = on_signal };
	sigaction(SIGINT, &sa, NULL);
	sigaction(SIGTERM, &sa, NULL);
	NDIlib_initialize();
	void *s = NDIlib_send_create(&(send_create_t){ .p_ndi_name = argv[2], .clock_video = true });
	if (!s) { fprintf(stderr, "cannot create sender\n"); return 1; }
	video_t v = { w, h, alpha ? 1095911234 : 1481787202, n, d, (float)w / h, 1, INT64_MAX, pix, w * 4, NULL, 0 };
	long long cadence = 0, t = 0;
	while (!stop) {
		NDIlib_send_send_video_v2(s, &v);
		cadence += 48000LL * d;
		int k = (int)(cadence / n);
		cadence %= n;
		for (int i = 0; i < k; i++, t = (t + 1) % 48) pcm[i] = pcm[cap + i] = 0.5f * (float)sin(2 * M_PI * t / 48);
		NDIlib_send_send_audio_v2(s, &(audio_t){ 48000, 2, k, INT64_MAX, pcm, cap * 4, NULL, 0 });
	}
	NDIlib_send_destroy(s);
	free(pix); free(pcm);
	return 0;
}

static int cmd_grab(char **argv)
{
	NDIlib_initialize();
	void *r = NDIlib_recv_create_v3(&(recv_create_t){ .source_to_connect_to = { argv[2], NULL }, .bandwidth = 100 });
	void *fs = NDIlib_framesync_create(r);
	video_t v = { 0 };
	for (int i = 0; i < 1000 && !v.p_data; i++) {
		NDIlib_framesync_capture_video(fs, &v, 1);
		if (!v.p_data) usleep(10000);
	}
	if (!v.p_data) { fprintf(stderr, "no picture from \"%s\" within 10 s\n", argv[2]); return 1; }
	FILE *f = fopen(argv[3], "wb");
	if (!f) { perror(argv[3]); return 1; }
	fprintf(f, "P6\n%d %d\n255\n", v.xres, v.yres);
	for (int y = 0; y < v.yres; y++)
		for (int x = 0; x < v.xres; x++) {
			const uint8_t *p = v.p_data + (size_t)y * v.line_stride_in_bytes + x * 4;
			fputc(p[2], f); fputc(p[1], f); fputc(p[0], f);
		}
	if (fclose(f)) { perror(argv[3]); return 1; }
	usleep(500000);
	audio_t a;
	NDIlib_framesync_capture_audio(fs, &a, 48000, 2, 24000);
	float peak = 0;
	for (int i = 0; i < a.no_channels * a.no_samples; i++) peak = fmaxf(peak, fabsf(a.p_data[i]));
	printf("%dx%d %.4s %d/%d audio peak %.3f\n", v.xres, v.yres, (char *)&v.FourCC, v.frame_rate_N, v.frame_rate_D, peak);
	NDIlib_framesync_destroy(fs);
	NDIlib_recv_destroy(r);
	return 0;
}

static int cmd_list(void)
{
	uint32_t n = 0;
	NDIlib_initialize();
	void *f = NDIlib_find_create_v2(&(find_create_t){ .show_local_sources = true });
	const source_t *s = NDIlib_find_get_current_sources(f, &n);
	for (uint32_t i = 0; i < n; i++) printf("%s\t%s\n", s[i].p_ndi_name, s[i].p_url_address);
	NDIlib_find_destroy(f);
	return 0;
}

int main(int argc, char **argv)
{
	if (argc >= 7 && !strcmp(argv[1], "send")) return cmd_send(argc, argv);
	if (argc == 4 && !strcmp(argv[1], "grab")) return cmd_grab(argv);
	if (argc == 2 && !strcmp(argv[1], "list")) return cmd_list();
	fprintf(stderr, "usage: ndi-tool send NAME WIDTH HEIGHT RATE_N RATE_D [bgra]\n"
		"       ndi-tool grab \"HOSTNAME (NAME)\" FILE.ppm\n       ndi-tool list\n");
	return 2;
}
