/* Stand-in for PNRP, the Peer Name Resolution Protocol of the Windows library p2p.dll, which
 * Mono loads as libp2p.so. Only the functions that Peer.NameResolution declares.
 * Each registration is a file in a folder of this machine ($P2P_STUB_DIR/pnrp, else
 * $TMPDIR/p2p-stub/pnrp) holding the peer name, the first address and the comment; resolving
 * gives the newest registration of the name, and unregistering removes the file. */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t HRESULT;
typedef struct { int16_t family; uint16_t port; uint32_t flowinfo; uint8_t addr[16]; uint32_t scope_id; } SOCKADDR_IN6;
typedef struct { uint32_t cbData; uint8_t *pbData; } PEER_DATA;
typedef struct {
	WCHAR *pwzCloudName, *pwzPublishingIdentity;
	uint32_t cAddresses; SOCKADDR_IN6 **ppAddresses;
	uint16_t wPort; WCHAR *pwzComment; PEER_DATA payload;
} PEER_PNRP_REGISTRATION_INFO;
typedef struct { WCHAR *pwzPeerName; uint32_t cAddresses; SOCKADDR_IN6 **ppAddresses; WCHAR *pwzComment; PEER_DATA payload; } PEER_PNRP_ENDPOINT_INFO;

#define E_FAIL 0x80004005u
#define PEER_E_NOT_FOUND 0x80070490u

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* The folder, and the file name prefix of NAME: its UTF-16 code units in hex. */
static char *prefix(const WCHAR *name, char **dir)
{
	const char *d = getenv("P2P_STUB_DIR"), *tmp = getenv("TMPDIR");
	char *p = malloc(wlen(name) * 4 + 2);
	if (d) asprintf(dir, "%s/pnrp", d); else asprintf(dir, "%s/p2p-stub/pnrp", tmp ? tmp : "/tmp");
	for (size_t i = 0; i < wlen(name); i++) sprintf(p + i * 4, "%04x", name[i]);
	strcat(p, "-");
	return p;
}

HRESULT PeerPnrpStartup(uint16_t version) { return version ? 0 : E_FAIL; }

HRESULT PeerPnrpRegister(const WCHAR *name, PEER_PNRP_REGISTRATION_INFO *info, char **handle)
{
	static int count;
	struct timespec t;
	char *dir, *pre = prefix(name, &dir);
	clock_gettime(CLOCK_REALTIME, &t);
	*strrchr(dir, '/') = 0; mkdir(dir, 0777); dir[strlen(dir)] = '/'; mkdir(dir, 0777);
	asprintf(handle, "%s/%s%020lld-%d-%d", dir, pre, (long long)t.tv_sec * 1000000000 + t.tv_nsec, getpid(), ++count);
	free(dir); free(pre);
	FILE *f = fopen(*handle, "wb");
	if (!f) return E_FAIL;
	uint32_t n = wlen(info->pwzComment) * 2;
	fwrite(info->ppAddresses[0], sizeof(SOCKADDR_IN6), 1, f);
	fwrite(&n, 4, 1, f);
	if (n) fwrite(info->pwzComment, 1, n, f);
	fclose(f);
	return 0;
}

HRESULT PeerPnrpUnregister(char *handle)
{
	unlink(handle);
	free(handle);
	return 0;
}

/* One block, freed by PeerFreeData: the endpoint, its address pointer, the address, the strings. */
HRESULT PeerPnrpResolve(const WCHAR *name, const WCHAR *cloud, uint32_t *count, PEER_PNRP_ENDPOINT_INFO **out)
{
	char *dir, *pre = prefix(name, &dir), *best = NULL;
	DIR *d = opendir(dir);
	struct dirent *e;
	*out = NULL;
	while (d && (e = readdir(d)))
		if (!strncmp(e->d_name, pre, strlen(pre)) && (!best || strcmp(e->d_name, best) > 0)) { free(best); best = strdup(e->d_name); }
	if (d) closedir(d);
	char *path = NULL;
	if (best) asprintf(&path, "%s/%s", dir, best);
	FILE *f = path ? fopen(path, "rb") : NULL;
	free(dir); free(pre); free(best); free(path);
	*count = 0;
	if (!f) return PEER_E_NOT_FOUND;
	SOCKADDR_IN6 a;
	uint32_t n = 0;
	if (fread(&a, sizeof a, 1, f) != 1 || fread(&n, 4, 1, f) != 1) n = 0;
	size_t nl = (wlen(name) + 1) * 2;
	PEER_PNRP_ENDPOINT_INFO *i = calloc(1, sizeof *i + sizeof(void *) + sizeof a + nl + n + 2);
	i->ppAddresses = (SOCKADDR_IN6 **)(i + 1);
	i->ppAddresses[0] = (SOCKADDR_IN6 *)(i->ppAddresses + 1);
	*i->ppAddresses[0] = a;
	i->pwzPeerName = memcpy(i->ppAddresses[0] + 1, name, nl);
	i->pwzComment = (WCHAR *)((char *)i->pwzPeerName + nl);
	if (n && fread(i->pwzComment, 1, n, f)) {}
	fclose(f);
	i->cAddresses = 1;
	*count = 1;
	*out = i;
	return 0;
}

void PeerFreeData(void *p) { free(p); }
