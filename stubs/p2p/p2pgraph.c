/* Stand-in for the Windows Peer Graphing library (p2pgraph.dll), which Mono loads as
 * libp2pgraph.so. Only the functions that Peer.Graph declares in PeerGraphNative.
 * Each open graph handle is a node: it keeps the graph's properties in its database file,
 * listens on [::1], and exchanges its id, identity, address, records and direct data with the
 * other nodes of the same graph over loopback TCP in small frames (u32 length, u32 kind, body).
 * A node joining a graph is told of its neighbor's other neighbors and connects to them too, so
 * the graph stays whole when one node leaves. Events queue per registration; a thread of this
 * library sets the registration's Mono wait handle through Mono's embedding API. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { int16_t family; uint16_t port; uint32_t flowinfo; uint8_t addr[16]; uint32_t scope_id; } SOCKADDR_IN6;
typedef struct { uint32_t dwSize; SOCKADDR_IN6 sin6; } PEER_ADDRESS;
typedef struct { uint32_t cbData; uint8_t *pbData; } PEER_DATA;
typedef struct {
	uint32_t dwSize, dwFlags, dwScope, dwMaxRecordSize;
	WCHAR *pwzGraphId, *pwzCreatorId, *pwzFriendlyName, *pwzComment;
	uint32_t ulPresenceLifetime, cPresenceMax;
} PEER_GRAPH_PROPERTIES;
typedef struct { uint32_t dwSize; int64_t ullNodeId; WCHAR *pwzPeerId; uint32_t cAddresses; PEER_ADDRESS *pAddresses; WCHAR *pwzAttributes; } PEER_NODE_INFO;
typedef struct { uint32_t dwSize, dwFlags; int64_t ullConnectionId, ullNodeId; WCHAR *pwzPeerId; PEER_ADDRESS address; } PEER_CONNECTION_INFO;
typedef struct {
	uint32_t dwSize; GUID type, id; uint32_t dwVersion, dwFlags;
	WCHAR *pwzCreatorId, *pwzModifiedById, *pwzAttributes;
	int64_t ftCreation, ftExpiration, ftLastModified;
	PEER_DATA securityData, data;
} PEER_RECORD;
typedef struct { int eventType; GUID *pRecordType; } PEER_GRAPH_EVENT_REGISTRATION;
typedef struct {
	int eventType;
	union {
		uint32_t dwStatus;
		struct { uint32_t dwSize; int64_t ullConnectionId; GUID type; PEER_DATA data; } incoming;
		struct { uint32_t dwSize; int changeType; GUID recordId, recordType; } record;
		struct { uint32_t dwSize; int status; int64_t ullConnectionId, ullNodeId; } conn;
		struct { uint32_t dwSize; int changeType; int64_t ullNodeId; WCHAR *pwzPeerName; } node;
		struct { uint32_t dwSize; GUID recordType; } sync;
	} u;
} PEER_GRAPH_EVENT_DATA;

#define E_FAIL 0x80004005u
#define E_INVALIDARG 0x80070057u
#define E_FILE_NOT_FOUND 0x80070002u
#define PEER_S_GRAPH_DATA_CREATED 0x00630001u
#define PEER_S_NO_EVENT_DATA 0x00630002u
#define PEER_E_CONNECTION_NOT_FOUND 0x80630103u
#define PEER_E_NODE_NOT_FOUND 0x80630108u
#define PEER_E_RECORD_NOT_FOUND 0x80630301u
#define PEER_E_DATABASE_ALREADY_PRESENT 0x80630305u

enum { EV_STATUS = 1, EV_RECORD = 3, EV_DIRECT = 4, EV_NEIGHBOR = 5, EV_DATA = 6, EV_NODE = 8, EV_SYNC = 9 };
enum { CONNECTED = 1, DISCONNECTED = 2, FAILED = 3 };	/* connection status and node change */
enum { ADDED = 1, UPDATED = 2, DELETED = 3 };
enum { F_HELLO = 1, F_RECORD, F_DELETE, F_SYNC, F_MEET, F_DATA };	/* frame kinds */

typedef struct Rec {
	struct Rec *next;
	struct { GUID type, id; uint32_t version, flags; int64_t created, expires, modified; } h;
	WCHAR *creator; uint32_t cb; uint8_t *pb;
} Rec;
typedef struct Conn {
	struct Conn *next; struct Graph *g;
	int64_t id, node; int fd, direct, up; uint32_t port; WCHAR *peer;
} Conn;
typedef struct Q { struct Q *next; void *ev; } Q;
typedef struct Reg { struct Reg *next; struct Graph *g; void *event; uint32_t mask; int signal; Q *head, **tail; } Reg;
typedef struct Graph {
	int open, lfd, synced; uint32_t port; int64_t node; char *path;
	WCHAR *name, *ident, *creator, *friendly, *comment;
	Rec *recs; Conn *conns;
} Graph;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
/* Takes the lock for a call on graph G; a closed graph's handle (NULL) is refused. */
#define LOCK(G) do { if (!(G)) return E_INVALIDARG; pthread_mutex_lock(&mu); } while (0)
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static Reg *regs;
static int64_t last_conn_id;

/* ---- memory handed out: blocks freed whole, with their children, by PeerGraphFreeData ---- */
typedef struct Blk { struct Blk *next; int64_t pad; } Blk;
static void adopt(void *parent, void *child)
{
	Blk *p = (Blk *)parent - 1, *c = (Blk *)child - 1, *e = c;
	while (e->next) e = e->next;
	e->next = p->next; p->next = c;
}
static void *blk(size_t n, void *parent)
{
	Blk *b = calloc(1, sizeof(Blk) + n);
	if (parent) adopt(parent, b + 1);
	return b + 1;
}
void PeerGraphFreeData(void *p)
{
	for (Blk *b = p ? (Blk *)p - 1 : NULL, *n; b; b = n) { n = b->next; free(b); }
}

/* ---- strings ---- */
static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static WCHAR *wdup(const WCHAR *s) { size_t n = (wlen(s) + 1) * 2; WCHAR *d = calloc(1, n); if (s) memcpy(d, s, n); return d; }
static WCHAR *bstr(const WCHAR *s, void *parent) { size_t n = (wlen(s) + 1) * 2; WCHAR *d = blk(n, parent); if (s) memcpy(d, s, n); return d; }
static int weq(const WCHAR *a, const WCHAR *b) { size_t n = wlen(a); return n == wlen(b) && (!n || !memcmp(a, b, n * 2)); }
static char *utf8(const WCHAR *s)
{
	char *o = malloc(wlen(s) * 3 + 1), *p = o;
	for (; s && *s; s++) {
		unsigned c = *s;
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
		else { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
	}
	*p = 0;
	return o;
}
static int64_t filetime(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return (t.tv_sec + 11644473600LL) * 10000000 + t.tv_nsec / 100; }

/* ---- frames ---- */
typedef struct { char *p; size_t n; } Buf;
typedef struct { char *p, *e; } Cur;
static void put(Buf *b, const void *s, size_t n) { b->p = realloc(b->p, b->n + n); if (n) memcpy(b->p + b->n, s, n); b->n += n; }
static void put_str(Buf *b, const WCHAR *s) { uint32_t n = wlen(s) * 2; put(b, &n, 4); put(b, s, n); }
static Buf frame(uint32_t kind) { Buf b = { 0 }; uint32_t h[2] = { 0, kind }; put(&b, h, 8); return b; }
static void sendb(int fd, Buf *b)
{
	*(uint32_t *)b->p = b->n - 8;
	for (size_t o = 0; o < b->n;) { ssize_t k = send(fd, b->p + o, b->n - o, MSG_NOSIGNAL); if (k <= 0) return; o += k; }
}
static int recvn(int fd, void *p, size_t n)
{
	for (char *q = p; n;) { ssize_t k = recv(fd, q, n, 0); if (k <= 0) return -1; q += k; n -= k; }
	return 0;
}
static void get(Cur *c, void *d, size_t n)
{
	if ((size_t)(c->e - c->p) < n) { memset(d, 0, n); c->p = c->e; return; }
	memcpy(d, c->p, n); c->p += n;
}
static WCHAR *get_str(Cur *c) { uint32_t n = 0; get(c, &n, 4); if (n > (size_t)(c->e - c->p)) n = 0; WCHAR *w = calloc(n / 2 + 1, 2); get(c, w, n & ~1u); return w; }

/* ---- events ---- */
static PEER_GRAPH_EVENT_DATA *ev(Reg *r, int type)
{
	if (!(r->mask & 1u << type)) return NULL;
	PEER_GRAPH_EVENT_DATA *e = blk(sizeof *e, NULL);
	Q *q = calloc(1, sizeof *q);
	e->eventType = type; q->ev = e;
	*r->tail = q; r->tail = &q->next;
	r->signal = 1;
	pthread_cond_signal(&cv);
	return e;
}
/* Runs its body once for each registration of graph G that takes events of type T. */
#define EACH(G, T, E) for (Reg *r_ = regs; r_; r_ = r_->next) if (r_->g == (G)) for (PEER_GRAPH_EVENT_DATA *E = ev(r_, T); E; E = NULL)

static uint32_t status(Graph *g)
{
	int n = 0;
	for (Conn *c = g->conns; c; c = c->next) n |= c->up && !c->direct;
	return (g->lfd >= 0) | n << 1 | g->synced << 2;
}
static void post_status(Graph *g) { EACH(g, EV_STATUS, e) e->u.dwStatus = status(g); }
static void post_conn(Conn *c, int st)
{
	EACH(c->g, c->direct ? EV_DIRECT : EV_NEIGHBOR, e) {
		e->u.conn.dwSize = sizeof e->u.conn; e->u.conn.status = st;
		e->u.conn.ullConnectionId = c->id; e->u.conn.ullNodeId = c->node;
	}
}
static void post_node(Conn *c, int change)
{
	EACH(c->g, EV_NODE, e) {
		e->u.node.dwSize = sizeof e->u.node; e->u.node.changeType = change;
		e->u.node.ullNodeId = c->node; e->u.node.pwzPeerName = bstr(c->peer, e);
	}
}
static void post_record(Graph *g, int change, Rec *r)
{
	EACH(g, EV_RECORD, e) {
		e->u.record.dwSize = sizeof e->u.record; e->u.record.changeType = change;
		e->u.record.recordId = r->h.id; e->u.record.recordType = r->h.type;
	}
}

/* Sets Mono wait handles from a thread of its own, attached to Mono only around the call. Its
 * thread info goes too: left registered, it hangs every later GC under hybrid suspend (seen). */
static void set_event(void *h)
{
	typedef void *(*fn)();
	static fn attach, root, detach, corlib, cls, method, invoke, info_detach;
	static void *set;
	if (!attach) {
		attach = (fn)dlsym(RTLD_DEFAULT, "mono_thread_attach"); root = (fn)dlsym(RTLD_DEFAULT, "mono_get_root_domain");
		detach = (fn)dlsym(RTLD_DEFAULT, "mono_thread_detach"); corlib = (fn)dlsym(RTLD_DEFAULT, "mono_get_corlib");
		cls = (fn)dlsym(RTLD_DEFAULT, "mono_class_from_name"); method = (fn)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
		invoke = (fn)dlsym(RTLD_DEFAULT, "mono_runtime_invoke"); info_detach = (fn)dlsym(RTLD_DEFAULT, "mono_thread_info_detach");
	}
	void *thread = attach(root());
	if (!set) set = method(cls(corlib(), "System.Threading", "NativeEventCalls"), "SetEvent_internal", 1);
	void *args[] = { &h };
	invoke(set, NULL, args, NULL);
	detach(thread);
	info_detach();
}
static void *signaler(void *unused)
{
	for (;;) {
		void *h = NULL;
		pthread_mutex_lock(&mu);
		while (!h) {
			for (Reg *r = regs; r && !h; r = r->next) if (r->signal) { r->signal = 0; h = r->event; }
			if (!h) pthread_cond_wait(&cv, &mu);
		}
		pthread_mutex_unlock(&mu);
		set_event(h);
	}
	return unused;
}
static void spawn(void *(*f)(void *), void *arg)
{
	pthread_t t;
	pthread_create(&t, NULL, f, arg);
	pthread_detach(t);
}

typedef struct { uint16_t wVersion, wHighestVersion; } PEER_VERSION_DATA;
static void start(void) { spawn(signaler, NULL); }
HRESULT PeerGraphStartup(uint16_t version, PEER_VERSION_DATA *data)
{
	static pthread_once_t once = PTHREAD_ONCE_INIT;
	pthread_once(&once, start);
	data->wVersion = data->wHighestVersion = 0x0001;
	return version >= 0x0001 ? 0 : E_INVALIDARG;
}

HRESULT PeerGraphRegisterEvent(Graph *g, void *event, uint32_t count, PEER_GRAPH_EVENT_REGISTRATION *regs_in, Reg **out)
{
	Reg *r = calloc(1, sizeof *r);
	r->g = g; r->event = event; r->tail = &r->head;
	for (uint32_t i = 0; i < count; i++) r->mask |= 1u << regs_in[i].eventType;
	LOCK(g);
	r->next = regs; regs = r;
	pthread_mutex_unlock(&mu);
	*out = r;
	return 0;
}

/* The registration stays allocated, emptied, as a late GetEventData may still name it. */
HRESULT PeerGraphUnregisterEvent(Reg *r)
{
	pthread_mutex_lock(&mu);
	r->g = NULL; r->mask = 0;
	for (Q *q = r->head, *n; q; q = n) { n = q->next; PeerGraphFreeData(q->ev); free(q); }
	r->head = NULL; r->tail = &r->head;
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphGetEventData(Reg *r, void **out)
{
	*out = NULL;
	if (!r) return E_INVALIDARG;
	pthread_mutex_lock(&mu);
	Q *q = r->head;
	if (q) { r->head = q->next; if (!r->head) r->tail = &r->head; *out = q->ev; free(q); }
	pthread_mutex_unlock(&mu);
	return q ? 0 : PEER_S_NO_EVENT_DATA;
}

/* ---- database ---- */
static char *dbpath(const WCHAR *graph, const WCHAR *ident, const WCHAR *db)
{
	if (db) return utf8(db);
	const char *dir = getenv("P2P_STUB_DIR"), *tmp = getenv("TMPDIR");
	char *p, *a = utf8(graph), *b = utf8(ident);
	if (dir) p = strdup(dir); else asprintf(&p, "%s/p2p-stub", tmp ? tmp : "/tmp");
	mkdir(p, 0777);
	char *path; asprintf(&path, "%s/%s%s.peer", p, a, b);
	free(p); free(a); free(b);
	return path;
}
static void save(Graph *g)
{
	FILE *f = fopen(g->path, "wb");
	WCHAR *s[] = { g->name, g->creator, g->friendly, g->comment };
	for (int i = 0; f && i < 4; i++) { uint32_t n = wlen(s[i]) * 2; fwrite(&n, 4, 1, f); if (n) fwrite(s[i], 1, n, f); }
	if (f) fclose(f);
}
static int load(Graph *g)
{
	FILE *f = fopen(g->path, "rb");
	WCHAR **s[] = { &g->name, &g->creator, &g->friendly, &g->comment };
	for (int i = 0; f && i < 4; i++) { uint32_t n = 0; if (fread(&n, 4, 1, f) != 1) n = 0; *s[i] = calloc(n / 2 + 1, 2); if (n && fread(*s[i], 1, n, f)) {} }
	if (f) fclose(f);
	return f != NULL;
}
static Graph *graph_new(const WCHAR *name, const WCHAR *ident, char *path)
{
	Graph *g = calloc(1, sizeof *g);
	g->lfd = -1; g->path = path;
	g->name = wdup(name); g->creator = wdup(ident); g->ident = wdup(ident);
	g->friendly = wdup(NULL); g->comment = wdup(NULL);
	return g;
}

HRESULT PeerGraphCreate(PEER_GRAPH_PROPERTIES *p, const WCHAR *db, void *security, Graph **out)
{
	char *path = dbpath(p->pwzGraphId, p->pwzCreatorId, db);
	if (access(path, F_OK) == 0) { free(path); return PEER_E_DATABASE_ALREADY_PRESENT; }
	Graph *g = graph_new(p->pwzGraphId, p->pwzCreatorId, path);
	if (p->pwzFriendlyName) { free(g->friendly); g->friendly = wdup(p->pwzFriendlyName); }
	if (p->pwzComment) { free(g->comment); g->comment = wdup(p->pwzComment); }
	save(g);
	*out = g;
	return 0;
}

HRESULT PeerGraphOpen(const WCHAR *graphId, const WCHAR *peerId, const WCHAR *db, void *security, uint32_t n, void *precedence, Graph **out)
{
	Graph *g = graph_new(graphId, peerId, dbpath(graphId, peerId, db));
	HRESULT hr = 0;
	WCHAR *keep[] = { g->name, g->creator, g->friendly, g->comment };
	if (load(g)) for (int i = 0; i < 4; i++) free(keep[i]);
	else { save(g); hr = PEER_S_GRAPH_DATA_CREATED; }
	getrandom(&g->node, sizeof g->node, 0);
	g->node &= INT64_MAX;
	g->open = 1;
	*out = g;
	return hr;
}

HRESULT PeerGraphDelete(const WCHAR *graphId, const WCHAR *peerId, const WCHAR *db)
{
	char *path = dbpath(graphId, peerId, db);
	int r = unlink(path);
	free(path);
	return r ? E_FILE_NOT_FOUND : 0;
}

/* Stops listening and closes each connection for writing; the readers end at the peer's close. */
HRESULT PeerGraphClose(Graph *g)
{
	LOCK(g);
	g->open = 0;
	if (g->lfd >= 0) shutdown(g->lfd, SHUT_RDWR);
	for (Conn *c = g->conns; c; c = c->next) if (c->fd >= 0) shutdown(c->fd, SHUT_WR);
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphGetStatus(Graph *g, uint32_t *st)
{
	LOCK(g);
	*st = status(g);
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphGetProperties(Graph *g, PEER_GRAPH_PROPERTIES **out)
{
	LOCK(g);
	PEER_GRAPH_PROPERTIES *p = blk(sizeof *p, NULL);
	p->dwSize = sizeof *p; p->dwScope = 1;
	p->pwzGraphId = bstr(g->name, p); p->pwzCreatorId = bstr(g->creator, p);
	p->pwzFriendlyName = bstr(g->friendly, p); p->pwzComment = bstr(g->comment, p);
	pthread_mutex_unlock(&mu);
	*out = p;
	return 0;
}

/* Only the friendly name and comment can change. */
HRESULT PeerGraphSetProperties(Graph *g, PEER_GRAPH_PROPERTIES *p)
{
	LOCK(g);
	free(g->friendly); g->friendly = wdup(p->pwzFriendlyName);
	free(g->comment); g->comment = wdup(p->pwzComment);
	save(g);
	pthread_mutex_unlock(&mu);
	return 0;
}

/* ---- records ---- */
static Rec *find(Graph *g, const GUID *id, Rec ***link)
{
	Rec **l = &g->recs;
	while (*l && memcmp(&(*l)->h.id, id, sizeof *id)) l = &(*l)->next;
	if (link) *link = l;
	return *l;
}
static void rec_free(Rec *r) { if (r) { free(r->creator); free(r->pb); free(r); } }
static void put_rec(Buf *b, Rec *r) { put(b, &r->h, sizeof r->h); put_str(b, r->creator); put(b, &r->cb, 4); put(b, r->pb, r->cb); }
static Rec *get_rec(Cur *c)
{
	Rec *r = calloc(1, sizeof *r);
	get(c, &r->h, sizeof r->h); r->creator = get_str(c); get(c, &r->cb, 4);
	if (r->cb > (size_t)(c->e - c->p)) r->cb = 0;
	r->pb = malloc(r->cb + 1); get(c, r->pb, r->cb);
	return r;
}
/* Sends frame B to every neighbor but FROM. */
static void flood(Graph *g, Buf *b, Conn *from)
{
	for (Conn *c = g->conns; c; c = c->next) if (c->up && !c->direct && c != from) sendb(c->fd, b);
	free(b->p);
}
/* Takes R in place of any record of its id, tells this node and floods it on. */
static void store(Graph *g, Rec *r, Conn *from)
{
	Rec **l, *old = find(g, &r->h.id, &l);
	r->next = old ? old->next : NULL;	/* in place, or last: a joining node gets them in order */
	*l = r;
	rec_free(old);
	post_record(g, old ? UPDATED : ADDED, r);
	Buf b = frame(F_RECORD);
	put_rec(&b, r);
	flood(g, &b, from);
}
static HRESULT drop(Graph *g, const GUID *id, int local, Conn *from)
{
	Rec **l, *r = find(g, id, &l);
	if (!r) return PEER_E_RECORD_NOT_FOUND;
	*l = r->next;
	post_record(g, DELETED, r);
	Buf b = frame(F_DELETE);
	put(&b, id, sizeof *id);
	if (local) free(b.p); else flood(g, &b, from);
	rec_free(r);
	return 0;
}
static Rec *rec_from(Graph *g, PEER_RECORD *p, Rec *old)
{
	Rec *r = calloc(1, sizeof *r);
	if (old) r->h = old->h;
	else { r->h.type = p->type; getrandom(&r->h.id, sizeof r->h.id, 0); r->h.created = filetime(); }
	r->h.version++; r->h.flags = p->dwFlags; r->h.expires = p->ftExpiration; r->h.modified = filetime();
	r->creator = wdup(old ? old->creator : g->ident);
	r->cb = p->data.cbData; r->pb = malloc(r->cb + 1);
	if (r->cb) memcpy(r->pb, p->data.pbData, r->cb);
	return r;
}

HRESULT PeerGraphAddRecord(Graph *g, PEER_RECORD *p, GUID *id)
{
	LOCK(g);
	Rec *r = rec_from(g, p, NULL);
	*id = r->h.id;
	store(g, r, NULL);
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphUpdateRecord(Graph *g, PEER_RECORD *p)
{
	LOCK(g);
	Rec *old = find(g, &p->id, NULL);
	if (old) store(g, rec_from(g, p, old), NULL);
	pthread_mutex_unlock(&mu);
	return old ? 0 : PEER_E_RECORD_NOT_FOUND;
}

HRESULT PeerGraphDeleteRecord(Graph *g, GUID *id, int local)
{
	LOCK(g);
	HRESULT hr = drop(g, id, local, NULL);
	pthread_mutex_unlock(&mu);
	return hr;
}

static PEER_RECORD *rec_out(Rec *r, void *parent)
{
	PEER_RECORD *p = blk(sizeof *p, parent);
	p->dwSize = sizeof *p; p->type = r->h.type; p->id = r->h.id; p->dwVersion = r->h.version; p->dwFlags = r->h.flags;
	p->pwzCreatorId = bstr(r->creator, p); p->pwzModifiedById = bstr(r->creator, p);
	p->ftCreation = r->h.created; p->ftExpiration = r->h.expires; p->ftLastModified = r->h.modified;
	p->data.cbData = r->cb; p->data.pbData = blk(r->cb, p); memcpy(p->data.pbData, r->pb, r->cb);
	return p;
}

HRESULT PeerGraphGetRecord(Graph *g, GUID *id, PEER_RECORD **out)
{
	LOCK(g);
	Rec *r = find(g, id, NULL);
	*out = r ? rec_out(r, NULL) : NULL;
	pthread_mutex_unlock(&mu);
	return r ? 0 : PEER_E_RECORD_NOT_FOUND;
}

/* ---- nodes and connections ---- */
static void address(PEER_ADDRESS *a, uint32_t port)
{
	a->dwSize = sizeof *a; a->sin6.family = AF_INET6; a->sin6.port = port;	/* the port as stored, like Peer.Graph */
	memcpy(a->sin6.addr, &in6addr_loopback, 16);
}
static PEER_NODE_INFO *node_out(int64_t node, const WCHAR *peer, uint32_t port, void *parent)
{
	PEER_NODE_INFO *n = blk(sizeof *n, parent);
	n->dwSize = sizeof *n; n->ullNodeId = node; n->pwzPeerId = bstr(peer, n);
	if (port) { n->cAddresses = 1; n->pAddresses = blk(sizeof(PEER_ADDRESS), n); address(n->pAddresses, port); }
	return n;
}
static PEER_CONNECTION_INFO *conn_out(Conn *c, void *parent)
{
	PEER_CONNECTION_INFO *i = blk(sizeof *i, parent);
	i->dwSize = sizeof *i; i->dwFlags = c->direct ? 2 : 1; i->ullConnectionId = c->id; i->ullNodeId = c->node;
	i->pwzPeerId = bstr(c->peer, i); address(&i->address, c->port);
	return i;
}

HRESULT PeerGraphGetNodeInfo(Graph *g, int64_t node, PEER_NODE_INFO **out)
{
	LOCK(g);
	*out = NULL;
	if (node == 0 || node == g->node) *out = node_out(g->node, g->ident, g->port, NULL);
	for (Conn *c = g->conns; c && !*out; c = c->next)
		if (c->up && !c->direct && c->node == node) *out = node_out(c->node, c->peer, c->port, NULL);
	pthread_mutex_unlock(&mu);
	return *out ? 0 : PEER_E_NODE_NOT_FOUND;
}

/* Adds a connection to G and runs it: FD accepted, or -1 to dial PORT on [::1]. Holds mu. */
static void *conn_run(void *);
static Conn *conn_add(Graph *g, int fd, int direct, uint32_t port)
{
	Conn *c = calloc(1, sizeof *c);
	c->g = g; c->fd = fd; c->direct = direct; c->port = port; c->id = ++last_conn_id;
	c->next = g->conns; g->conns = c;
	spawn(conn_run, c);
	return c;
}

static void send_hello(Conn *c)
{
	Graph *g = c->g;
	uint32_t direct = c->direct;
	Buf b = frame(F_HELLO);
	put(&b, &direct, 4); put(&b, &g->node, 8); put(&b, &g->port, 4); put_str(&b, g->name); put_str(&b, g->ident);
	sendb(c->fd, &b);
	free(b.p);
}

/* Handles one frame from C; nonzero ends the connection. */
static int handle(Conn *c, uint32_t kind, Cur *k)
{
	Graph *g = c->g;
	switch (kind) {
	case F_HELLO: {
		uint32_t direct, port; int64_t node;
		get(k, &direct, 4); get(k, &node, 8); get(k, &port, 4);
		WCHAR *name = get_str(k), *peer = get_str(k);
		int same = weq(name, g->name);
		free(name);
		c->port = port;
		if (c->up || !same) { free(peer); if (c->up) post_node(c, UPDATED); return !same; }	/* a neighbor's new address */
		c->up = 1; c->direct |= direct; c->node = node; c->peer = peer;
		post_conn(c, CONNECTED);
		if (direct) return 0;
		post_node(c, CONNECTED);
		for (Rec *r = g->recs; r; r = r->next) { Buf b = frame(F_RECORD); put_rec(&b, r); sendb(c->fd, &b); free(b.p); }
		for (Conn *o = g->conns; o; o = o->next) if (o != c && o->up && !o->direct && o->port) {
			Buf b = frame(F_MEET); put(&b, &o->node, 8); put(&b, &o->port, 4); sendb(c->fd, &b); free(b.p);
		}
		Buf b = frame(F_SYNC);
		sendb(c->fd, &b);
		free(b.p);
		return 0;
	}
	case F_RECORD: {
		Rec *r = get_rec(k), *old = find(g, &r->h.id, NULL);
		if (old && old->h.version >= r->h.version) rec_free(r); else store(g, r, c);
		return 0;
	}
	case F_DELETE: { GUID id; get(k, &id, sizeof id); drop(g, &id, 0, c); return 0; }
	case F_SYNC:
		g->synced = 1;
		EACH(g, EV_SYNC, e) e->u.sync.dwSize = sizeof e->u.sync;
		post_status(g);
		return 0;
	case F_MEET: {
		int64_t node; uint32_t port;
		get(k, &node, 8); get(k, &port, 4);
		Conn *o = g->conns;
		while (o && o->node != node) o = o->next;
		if (!o && node != g->node) conn_add(g, -1, 0, port)->node = node;
		return 0;
	}
	case F_DATA: {
		GUID type;
		get(k, &type, sizeof type);
		size_t n = k->e - k->p;
		EACH(g, EV_DATA, e) {
			e->u.incoming.dwSize = sizeof e->u.incoming; e->u.incoming.ullConnectionId = c->id; e->u.incoming.type = type;
			e->u.incoming.data.cbData = n; e->u.incoming.data.pbData = blk(n, e);
			memcpy(e->u.incoming.data.pbData, k->p, n);
		}
		return 0;
	}
	}
	return 0;
}

/* Runs one connection: dials it if it is outgoing (fd -1), greets, then handles frames till it ends. */
static void *conn_run(void *arg)
{
	Conn *c = arg, **l;
	Graph *g = c->g;
	int out = c->fd < 0, fd = c->fd;
	if (out) {
		struct sockaddr_in6 a = { .sin6_family = AF_INET6, .sin6_port = htons(c->port), .sin6_addr = IN6ADDR_LOOPBACK_INIT };
		fd = socket(AF_INET6, SOCK_STREAM, 0);
		if (connect(fd, (struct sockaddr *)&a, sizeof a)) { close(fd); fd = -1; }
	}
	pthread_mutex_lock(&mu);
	c->fd = fd;
	if (fd >= 0) send_hello(c);
	if (fd >= 0 && !g->open) shutdown(fd, SHUT_WR);
	pthread_mutex_unlock(&mu);
	uint32_t h[2];
	while (fd >= 0 && !recvn(fd, h, 8)) {
		char *body = malloc(h[0] + 1);
		int end = recvn(fd, body, h[0]);
		pthread_mutex_lock(&mu);
		Cur k = { body, body + h[0] };
		if (!end && g->open) end = handle(c, h[1], &k);
		pthread_mutex_unlock(&mu);
		free(body);
		if (end) break;
	}
	pthread_mutex_lock(&mu);
	for (l = &g->conns; *l != c; l = &(*l)->next);
	*l = c->next;
	if (g->open && c->up) {
		post_conn(c, DISCONNECTED);
		if (!c->direct) { post_node(c, DISCONNECTED); post_status(g); }
	} else if (g->open && out) post_conn(c, FAILED);
	pthread_mutex_unlock(&mu);
	if (fd >= 0) close(fd);
	free(c->peer); free(c);
	return NULL;
}

static HRESULT dial(Graph *g, PEER_ADDRESS *a, int direct, int64_t *id)
{
	LOCK(g);
	*id = conn_add(g, -1, direct, a->sin6.port)->id;
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphConnect(Graph *g, const WCHAR *peerId, PEER_ADDRESS *a, int64_t *id) { return dial(g, a, 0, id); }
HRESULT PeerGraphOpenDirectConnection(Graph *g, const WCHAR *peerId, PEER_ADDRESS *a, int64_t *id) { return dial(g, a, 1, id); }

static void *acceptor(void *arg)
{
	Graph *g = arg;
	int lfd = g->lfd, fd;
	while ((fd = accept(lfd, NULL, NULL)) >= 0) {
		pthread_mutex_lock(&mu);
		conn_add(g, fd, 0, 0);
		pthread_mutex_unlock(&mu);
	}
	close(lfd);
	return NULL;
}

/* Listens on [::1]; a second call while listening changes nothing. */
HRESULT PeerGraphListen(Graph *g, uint32_t scope, uint32_t scopeId, uint16_t port)
{
	LOCK(g);
	HRESULT hr = 0;
	if (g->lfd < 0) {
		struct sockaddr_in6 a = { .sin6_family = AF_INET6, .sin6_port = htons(port), .sin6_addr = IN6ADDR_LOOPBACK_INIT };
		socklen_t n = sizeof a;
		int fd = socket(AF_INET6, SOCK_STREAM, 0);
		if (bind(fd, (struct sockaddr *)&a, n) || listen(fd, 16) || getsockname(fd, (struct sockaddr *)&a, &n)) { close(fd); hr = E_FAIL; }
		else {
			g->lfd = fd; g->port = ntohs(a.sin6_port);
			spawn(acceptor, g);
			for (Conn *c = g->conns; c; c = c->next) if (c->up && !c->direct) send_hello(c);
			post_status(g);
		}
	}
	pthread_mutex_unlock(&mu);
	return hr;
}

static Conn *conn_find(Graph *g, int64_t id)
{
	Conn *c = g->conns;
	while (c && !(c->id == id && c->up)) c = c->next;
	return c;
}

HRESULT PeerGraphSendData(Graph *g, int64_t id, GUID *type, uint32_t cb, void *pb)
{
	LOCK(g);
	Conn *c = conn_find(g, id);
	if (c) { Buf b = frame(F_DATA); put(&b, type, sizeof *type); put(&b, pb, cb); sendb(c->fd, &b); free(b.p); }
	pthread_mutex_unlock(&mu);
	return c ? 0 : PEER_E_CONNECTION_NOT_FOUND;
}

HRESULT PeerGraphCloseDirectConnection(Graph *g, int64_t id)
{
	LOCK(g);
	Conn *c = conn_find(g, id);
	if (c) shutdown(c->fd, SHUT_WR);
	pthread_mutex_unlock(&mu);
	return c ? 0 : PEER_E_CONNECTION_NOT_FOUND;
}

/* ---- enumerations: a snapshot of item blocks, handed out in arrays of pointers ---- */
typedef struct { size_t n, at; void **items; } Enum;
static Enum *enum_new(void) { return calloc(1, sizeof(Enum)); }
static void enum_add(Enum *e, void *item) { e->items = realloc(e->items, ++e->n * sizeof *e->items); e->items[e->n - 1] = item; }

HRESULT PeerGraphEnumNodes(Graph *g, const WCHAR *peerId, Enum **out)
{
	LOCK(g);
	Enum *e = *out = enum_new();
	if (!peerId || weq(peerId, g->ident)) enum_add(e, node_out(g->node, g->ident, g->port, NULL));
	for (Conn *c = g->conns; c; c = c->next)
		if (c->up && !c->direct && (!peerId || weq(peerId, c->peer))) enum_add(e, node_out(c->node, c->peer, c->port, NULL));
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphEnumConnections(Graph *g, uint32_t flags, Enum **out)
{
	LOCK(g);
	Enum *e = *out = enum_new();
	for (Conn *c = g->conns; c; c = c->next)
		if (c->up && flags & (c->direct ? 2 : 1)) enum_add(e, conn_out(c, NULL));
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphEnumRecords(Graph *g, const GUID *type, const WCHAR *peerId, Enum **out)
{
	LOCK(g);
	Enum *e = *out = enum_new();
	for (Rec *r = g->recs; r; r = r->next)
		if ((!type || !memcmp(type, &r->h.type, sizeof *type)) && (!peerId || weq(peerId, r->creator))) enum_add(e, rec_out(r, NULL));
	pthread_mutex_unlock(&mu);
	return 0;
}

HRESULT PeerGraphGetNextItem(Enum *e, uint32_t *count, void ***items)
{
	size_t k = e->n - e->at < *count ? e->n - e->at : *count;
	*items = NULL;
	if (k) *items = blk(k * sizeof(void *), NULL);
	for (size_t i = 0; i < k; i++) { (*items)[i] = e->items[e->at]; adopt(*items, e->items[e->at++]); }
	*count = k;
	return 0;
}

HRESULT PeerGraphEndEnumeration(Enum *e)
{
	while (e->at < e->n) PeerGraphFreeData(e->items[e->at++]);
	free(e->items); free(e);
	return 0;
}
