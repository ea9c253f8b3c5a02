/*
 * Stand-in for NdisHook.dll, the user-mode side of NDIS Monitor's Windows kernel driver that hooks NDIS
 * (that driver is not in this source and cannot run here), and for kernel32's LoadLibrary.
 * Built as libNdisHook.so; it captures for real with a Linux AF_PACKET raw socket (root or CAP_NET_RAW).
 * Only the calls that NdisHookStubs.cs makes, with the memory layouts it reads.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <net/if.h>
#include <arpa/inet.h>
#include <linux/filter.h>
#include <linux/if_packet.h>
#include <linux/if_ether.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/eventfd.h>
#include <sys/socket.h>
#include <unistd.h>

#pragma pack(push, 1)
typedef struct { uint32_t lost; uint8_t remaining; } HOOK_STATS;
#pragma pack(pop)

enum { PROTOCOL_SIZE = 544, ADAPTER_SIZE = 584, HEADER = 17, MAX_FRAME = 65536 + 256 };

static int sock = -1, wake = -1;
static volatile int running;
static uint32_t serial, lost;
static unsigned char *list;

/* The handle of this library when it is the one asked for. */
void *LoadLibrary(const char *name)
{
	Dl_info info;
	if (strcasecmp(name, "NdisHook.dll") != 0 || !dladdr((void *)LoadLibrary, &info)) return NULL;
	return info.dli_fbase;
}

static void put_name(unsigned char *at, const char *name)
{
	for (; *name; name++, at += 2) { at[0] = (unsigned char)*name; at[1] = 0; }
}

/* Kernel-side filter: keep the frames of the listened adapters (interface indexes), drop the others. */
static int set_filter(const uint32_t *ords, int n)
{
	struct sock_filter code[258];
	struct sock_fprog prog;
	int i, k = 0;
	if (n > 255) n = 255;
	code[k++] = (struct sock_filter)BPF_STMT(BPF_LD | BPF_W | BPF_ABS, SKF_AD_OFF + SKF_AD_IFINDEX);
	for (i = 0; i < n; i++) code[k++] = (struct sock_filter)BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, ords[i], n - i, 0);
	code[k++] = (struct sock_filter)BPF_STMT(BPF_RET | BPF_K, 0);
	code[k++] = (struct sock_filter)BPF_STMT(BPF_RET | BPF_K, 0xFFFFFFFF);
	prog.len = (unsigned short)k; prog.filter = code;
	return setsockopt(sock, SOL_SOCKET, SO_ATTACH_FILTER, &prog, sizeof prog) == 0;
}

int Start(uint32_t backlog, uint32_t ltLoopbackIp, uint32_t ltNatIp, void **protocolList)
{
	struct if_nameindex *ifs, *i;
	unsigned char drain[64];
	int rcvbuf = (int)backlog * 2048;
	uint32_t n = 0;
	(void)ltLoopbackIp; (void)ltNatIp; /* the loopback trick: Linux captures lo directly */

	if (sock >= 0) close(sock);
	sock = socket(AF_PACKET, SOCK_RAW, htons(ETH_P_ALL));
	if (sock < 0) return 0;
	if (wake < 0) wake = eventfd(0, EFD_NONBLOCK);
	while (read(wake, drain, 8) > 0) {}
	setsockopt(sock, SOL_SOCKET, SO_RCVBUF, &rcvbuf, sizeof rcvbuf);
	set_filter(NULL, 0);
	while (recv(sock, drain, sizeof drain, MSG_DONTWAIT) >= 0) {}

	ifs = if_nameindex();
	for (i = ifs; i && i->if_index; i++) n++;
	free(list);
	list = calloc(1, 8 + PROTOCOL_SIZE + n * ADAPTER_SIZE);
	((uint32_t *)list)[0] = 1;
	((uint32_t *)list)[1] = n;
	*(uint32_t *)(list + 8) = 1;
	put_name(list + 8 + 32, "AF_PACKET");
	n = 0;
	for (i = ifs; i && i->if_index; i++, n++) {
		unsigned char *a = list + 8 + PROTOCOL_SIZE + n * ADAPTER_SIZE;
		((uint32_t *)a)[0] = i->if_index;
		((uint32_t *)a)[1] = 1;
		put_name(a + 16, i->if_name);
	}
	if (ifs) if_freenameindex(ifs);
	serial = lost = 0;
	running = 1;
	*protocolList = list;
	return 1;
}

int Listen(const uint32_t *ordinals, int count)
{
	return sock >= 0 && set_filter(ordinals, count);
}

/* Block laid out as: adapter ordinal at 0, serial at 4, data length at 12, direction at 16, frame from 17, then the stats. */
int WaitForPacket(HOOK_STATS *stats, unsigned char **packet)
{
	for (;;) {
		struct pollfd p[2] = {{sock, POLLIN, 0}, {wake, POLLIN, 0}};
		struct sockaddr_ll from;
		struct tpacket_stats ts;
		socklen_t len = sizeof from;
		unsigned char *b;
		ssize_t n;

		if (!running) return 0;
		if (poll(p, 2, -1) < 0 && errno != EINTR) return 0;
		if (!running) return 0;
		if (!(p[0].revents & POLLIN)) continue;
		b = malloc(HEADER + MAX_FRAME + sizeof(HOOK_STATS));
		n = recvfrom(sock, b + HEADER, MAX_FRAME, MSG_DONTWAIT, (struct sockaddr *)&from, &len);
		if (n < 0) { free(b); continue; }

		len = sizeof ts;
		if (getsockopt(sock, SOL_PACKET, PACKET_STATISTICS, &ts, &len) == 0) lost += ts.tp_drops;
		p[0].revents = 0;
		stats->lost = lost;
		stats->remaining = poll(p, 1, 0) > 0;

		memset(b, 0, HEADER);
		((uint32_t *)b)[0] = (uint32_t)from.sll_ifindex;
		((uint32_t *)b)[1] = ++serial;
		((uint32_t *)b)[3] = (uint32_t)n;
		b[16] = from.sll_pkttype == PACKET_OUTGOING ? 1 : 0;
		memcpy(b + HEADER + n, stats, sizeof(HOOK_STATS));
		*packet = b;
		return 1;
	}
}

void FreePacket(unsigned char *packet)
{
	free(packet);
}

void GetHookStatsFromPacket(HOOK_STATS *stats, const unsigned char *packet)
{
	memcpy(stats, packet + HEADER + ((const uint32_t *)packet)[3], sizeof(HOOK_STATS));
}

void Stop(void)
{
	uint64_t one = 1;
	running = 0;
	if (wake >= 0) write(wake, &one, sizeof one);
	if (sock >= 0) close(sock);
	sock = -1;
}
