/* Stand-in for Remoto.Video.dll, the video component (Media Foundation, DXGI and Direct3D
 * capture, encoding, decoding and presentation) that the program embeds and loads through
 * EmbeddedNativeLibrary. None of those Windows services exist here: every create call answers
 * that the capability is unavailable, with an error text, so the program keeps to its own
 * JPEG/PNG path on the CPU. The other calls are never reached without an instance. */
#include <stddef.h>

#define UNAVAILABLE ((int)0x80004001) /* E_NOTIMPL */

typedef void *handle;
static const unsigned short message[] = { 'N','o',' ','W','i','n','d','o','w','s',' ','v','i','d','e','o',' ',
    's','e','r','v','i','c','e','s',' ','o','n',' ','t','h','i','s',' ','s','y','s','t','e','m', 0 };

const unsigned short *ad_video_error(void) { return message; }

static int refuse(handle *instance) { *instance = NULL; return UNAVAILABLE; }
int ad_encoder_create_auto(int w, int h, int bitrate, int hw, handle *encoder, int *hardware) { *hardware = 0; return refuse(encoder); }
int ad_encoder_create_codec(int w, int h, int bitrate, int codec, int hw, handle *encoder, int *hardware) { *hardware = 0; return refuse(encoder); }
int ad_decoder_create(int w, int h, int hw, handle *decoder, int *hardware) { *hardware = 0; return refuse(decoder); }
int ad_decoder_create_codec(int w, int h, int codec, int hw, handle *decoder, int *hardware) { *hardware = 0; return refuse(decoder); }
int ad_capture_create(const void *display, handle *capture, int *width, int *height) { *width = *height = 0; return refuse(capture); }
int ad_capture_encoder_create(handle capture, int w, int h, int bitrate, handle *encoder) { return refuse(encoder); }
int ad_capture_encoder_create_codec(handle capture, int w, int h, int bitrate, int codec, handle *encoder) { return refuse(encoder); }
int ad_presenter_create(handle surface, handle window, handle *presenter) { return refuse(presenter); }
int ad_presenter_create_bgra(handle window, handle *presenter) { return refuse(presenter); }

void ad_encoder_destroy(handle instance) { }
void ad_decoder_destroy(handle instance) { }
void ad_capture_destroy(handle instance) { }
void ad_surface_destroy(handle instance) { }
void ad_presenter_destroy(handle instance) { }
int ad_encoder_encode(void) { return UNAVAILABLE; }
int ad_encoder_encode_capture(void) { return UNAVAILABLE; }
int ad_decoder_decode(void) { return UNAVAILABLE; }
int ad_decoder_decode_surface(void) { return UNAVAILABLE; }
int ad_capture_read(void) { return UNAVAILABLE; }
int ad_capture_readback(void) { return UNAVAILABLE; }
int ad_capture_readback_rect(void) { return UNAVAILABLE; }
int ad_capture_acquire_timed(void) { return UNAVAILABLE; }
int ad_capture_cursor_embedded(void) { return UNAVAILABLE; }
int ad_capture_dirty_rects(void) { return UNAVAILABLE; }
int ad_presenter_present(void) { return UNAVAILABLE; }
int ad_presenter_present_bgra(void) { return UNAVAILABLE; }
