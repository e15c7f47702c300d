/* Stand-in for Almetia.Rtc.dll, the WebRTC stack that the program embeds and loads through
 * EmbeddedNativeLibrary. No WebRTC stack is had here: creating a peer yields none, so the
 * program's RtcLink falls back to the relay. The other exports exist because the program
 * resolves every one up front; with no peer they are never reached and report failure. */
#include <stddef.h>

void *ad_rtc_create(const void *stun, int viewer, int v2) { return NULL; }
void *ad_rtc_create_with_turn(const void *stun, const void *host, int port, const void *user, const void *password, int viewer, int v2) { return NULL; }
int ad_rtc_is_relayed(void *peer) { return 0; }
int ad_rtc_offer(void) { return -1; }
int ad_rtc_answer(void) { return -1; }
int ad_rtc_connect(void) { return -1; }
int ad_rtc_start_trickle(void) { return -1; }
int ad_rtc_next_signal(void) { return -1; }
int ad_rtc_set_remote_answer(void) { return -1; }
int ad_rtc_add_remote_candidate(void) { return -1; }
int ad_rtc_wait_open(void) { return -1; }
int ad_rtc_read(void) { return -1; }
int ad_rtc_write(void) { return -1; }
int ad_rtc_available(void) { return -1; }
int ad_rtc_close_channel(void) { return -1; }
void ad_rtc_close(void *peer) { }
void ad_rtc_destroy(void *peer) { }
