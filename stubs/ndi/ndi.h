/* Stand-in for the NDI runtime: the structs of the public NDI C ABI, for ndi.c and ndi-tool.c. */
#include <stdbool.h>
#include <stdint.h>

typedef struct { const char *p_ndi_name, *p_url_address; } source_t;
typedef struct { bool show_local_sources; const char *p_groups, *p_extra_ips; } find_create_t;
typedef struct { source_t source_to_connect_to; int color_format, bandwidth; bool allow_video_fields; const char *p_ndi_recv_name; } recv_create_t;
typedef struct { const char *p_ndi_name, *p_groups; bool clock_video, clock_audio; } send_create_t;
typedef struct {
	int xres, yres, FourCC, frame_rate_N, frame_rate_D; float picture_aspect_ratio; int frame_format_type;
	int64_t timecode; uint8_t *p_data; int line_stride_in_bytes; const char *p_metadata; int64_t timestamp;
} video_t;
typedef struct {
	int sample_rate, no_channels, no_samples; int64_t timecode; float *p_data;
	int channel_stride_in_bytes; const char *p_metadata; int64_t timestamp;
} audio_t;
