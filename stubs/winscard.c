/*
 * winscard.c - stand-in for the Windows PC/SC API, WINSCARD.DLL.
 *
 * It simulates smart card readers and cards from the directory named by the environment
 * variable SCARD_STUB_DIR (layout: stubs/LAYOUT.txt), so that the tests and the example can
 * run the managed code on machines without Windows (Mono on Linux). Each subdirectory of
 * $SCARD_STUB_DIR is a reader named like the directory; a file "atr" in it holding the card's
 * answer-to-reset as hex text ("3B 7D 94 ..." or "3B7D94...") means a card is inserted. Tests
 * insert, swap and remove cards and add and remove readers by changing those files while the
 * code runs. Names starting with '.' are never readers (room for temporary directories).
 *
 * Built into bin/WINSCARD.DLL, the exact file name the C# DllImports load. It follows the
 * Windows ABI, not pcsc-lite's: DWORD and LONG are 32-bit, SCARDCONTEXT and SCARDHANDLE are
 * pointer-sized, strings are 1-byte (Mono marshals CharSet.Auto/Ansi that way on Linux), and
 * the results are the Windows SCARD_* codes. Only the ten functions the managed code calls are
 * exported:
 *   SCardEstablishContext, SCardReleaseContext, SCardListReaders, SCardFreeMemory,
 *   SCardGetStatusChange, SCardConnect, SCardDisconnect, SCardGetAttrib,
 *   SCardGetDeviceTypeId, SCardGetReaderDeviceInstanceId.
 *
 * Behaviour worth knowing:
 *  - SCARD_STUB_DIR unset, empty or missing: a system with no readers (contexts still work).
 *  - A card is present iff <reader>/atr exists and holds 2..33 bytes of hex (whitespace and
 *    ':' '-' ',' separators allowed). Anything else reads as an empty reader.
 *  - Reader states: EMPTY 0x10, PRESENT 0x20, a reader that is gone UNKNOWN|IGNORE (0x5), CHANGED
 *    0x2 added when the state differs from the caller's. The upper 16 bits of dwEventState carry
 *    a per-reader event counter (1..0xFFFF), bumped whenever the card changes. A caller that
 *    feeds that counter back is told about a card swapped between two calls (same state bits,
 *    new counter) by one EMPTY|CHANGED report, then PRESENT|CHANGED on the next call, just as a
 *    physical remove and insert would look. A zero counter in the caller's state is ignored.
 *  - Card handles remember the card they were connected to; once it is removed or swapped,
 *    SCardGetAttrib answers SCARD_W_REMOVED_CARD.
 *  - Set SCARD_STUB_TRACE=1 to trace each call on stderr.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* ---- Windows types ------------------------------------------------------------------------ */

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uint8_t BYTE;
typedef uintptr_t SCARDCONTEXT;
typedef uintptr_t SCARDHANDLE;

#define EXPORT __attribute__((visibility("default")))

/* ---- Windows result codes ----------------------------------------------------------------- */

#define SCARD_S_SUCCESS                 ((LONG)0x00000000)
#define SCARD_E_CANCELLED               ((LONG)0x80100002)
#define SCARD_E_INVALID_HANDLE          ((LONG)0x80100003)
#define SCARD_E_INVALID_PARAMETER       ((LONG)0x80100004)
#define SCARD_E_NO_MEMORY               ((LONG)0x80100006)
#define SCARD_E_INSUFFICIENT_BUFFER     ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER          ((LONG)0x80100009)
#define SCARD_E_TIMEOUT                 ((LONG)0x8010000A)
#define SCARD_E_NO_SMARTCARD            ((LONG)0x8010000C)
#define SCARD_E_PROTO_MISMATCH          ((LONG)0x8010000F)
#define SCARD_E_INVALID_VALUE           ((LONG)0x80100011)
#define SCARD_E_UNSUPPORTED_FEATURE     ((LONG)0x80100022)
#define SCARD_E_NO_READERS_AVAILABLE    ((LONG)0x8010002E)
#define SCARD_W_REMOVED_CARD            ((LONG)0x80100069)

/* ---- Constants ---------------------------------------------------------------------------- */

#define SCARD_AUTOALLOCATE              0xFFFFFFFFu
#define INFINITE                        0xFFFFFFFFu

#define SCARD_SCOPE_USER                0
#define SCARD_SCOPE_TERMINAL            1
#define SCARD_SCOPE_SYSTEM              2

#define SCARD_SHARE_SHARED              2

#define SCARD_LEAVE_CARD                0
#define SCARD_EJECT_CARD                3

#define SCARD_PROTOCOL_UNDEFINED        0x0
#define SCARD_PROTOCOL_T0               0x1
#define SCARD_PROTOCOL_T1               0x2
#define SCARD_PROTOCOL_RAW              0x4

/* Reader states, as the C# SCardState enum (WinSCardHelper.cs) has them. */
#define SCARD_STATE_UNAWARE             0x0000
#define SCARD_STATE_IGNORE              0x0001
#define SCARD_STATE_CHANGED             0x0002
#define SCARD_STATE_UNKNOWN             0x0004
#define SCARD_STATE_UNAVAILABLE         0x0008
#define SCARD_STATE_EMPTY               0x0010
#define SCARD_STATE_PRESENT             0x0020

#define MAXIMUM_SMARTCARD_READERS       10
#define MAX_ATR_SIZE                    33      /* TS + 32 bytes (ISO/IEC 7816-3) */
#define RS_ATR_SIZE                     32      /* rgbAtr as the managed struct marshals it */

#define SCARD_READER_TYPE_USB           0x0020
#define SCARD_READER_TYPE_UICC          0x0200


/* Attribute identifiers (class << 16 | tag). */
#define SCARD_ATTR_VENDOR_NAME              0x00010100
#define SCARD_ATTR_VENDOR_IFD_TYPE          0x00010101
#define SCARD_ATTR_VENDOR_IFD_VERSION       0x00010102
#define SCARD_ATTR_VENDOR_IFD_SERIAL_NO     0x00010103
#define SCARD_ATTR_CHANNEL_ID               0x00020110
#define SCARD_ATTR_PROTOCOL_TYPES           0x00030120
#define SCARD_ATTR_DEFAULT_CLK              0x00030121
#define SCARD_ATTR_MAX_CLK                  0x00030122
#define SCARD_ATTR_DEFAULT_DATA_RATE        0x00030123
#define SCARD_ATTR_MAX_DATA_RATE            0x00030124
#define SCARD_ATTR_MAX_IFSD                 0x00030125
#define SCARD_ATTR_POWER_MGMT_SUPPORT       0x00040131
#define SCARD_ATTR_CHARACTERISTICS          0x00060150
#define SCARD_ATTR_CURRENT_PROTOCOL_TYPE    0x00080201
#define SCARD_ATTR_CURRENT_CLK              0x00080202
#define SCARD_ATTR_CURRENT_F                0x00080203
#define SCARD_ATTR_CURRENT_D                0x00080204
#define SCARD_ATTR_CURRENT_N                0x00080205
#define SCARD_ATTR_CURRENT_W                0x00080206
#define SCARD_ATTR_CURRENT_IFSC             0x00080207
#define SCARD_ATTR_CURRENT_IFSD             0x00080208
#define SCARD_ATTR_CURRENT_BWT              0x00080209
#define SCARD_ATTR_CURRENT_CWT              0x0008020A
#define SCARD_ATTR_CURRENT_EBC_ENCODING     0x0008020B
#define SCARD_ATTR_ICC_PRESENCE             0x00090300
#define SCARD_ATTR_ICC_INTERFACE_STATUS     0x00090301
#define SCARD_ATTR_ATR_STRING               0x00090303
#define SCARD_ATTR_ICC_TYPE_PER_ATR         0x00090304
#define SCARD_ATTR_DEVICE_UNIT              0x7FFF0001
#define SCARD_ATTR_DEVICE_FRIENDLY_NAME_A   0x7FFF0003
#define SCARD_ATTR_DEVICE_SYSTEM_NAME_A     0x7FFF0004

/* The device's own fixed properties. */
#define DEV_VENDOR_NAME         "Virtual Smart Card Devices"
#define DEV_IFD_TYPE            "Virtual USB Smart Card Reader"
#define DEV_IFD_VERSION         0x01000001u     /* 1.0.1 as 0xMMmmbbbb */
#define DEV_USB_VID_PID         "VID_1209&PID_5CA7"
#define DEV_CHANNEL_ID          0x00200000u     /* USB (0x0020 << 16), channel number 0 */
#define DEV_CHARACTERISTICS     0u              /* SCARD_M_NOSPECCHAR */
#define DEV_PROTOCOL_TYPES      (SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1)
#define DEV_DEFAULT_CLK         4000u           /* kHz */
#define DEV_MAX_CLK             12000u          /* kHz */
#define DEV_DEFAULT_DATA_RATE   10752u          /* bps: 4 MHz / 372 */
#define DEV_MAX_DATA_RATE       344086u         /* bps */
#define DEV_MAX_IFSD            254u
#define DEV_POWER_MGMT          1u
#define DEV_UNIT                0u

/* ---- The managed SCARD_READERSTATE as Mono marshals it ------------------------------------- */

/* WinSCardHelper.cs: string szReader; IntPtr pvUserData; uint dwCurrentState; uint dwEventState;
 * uint cbAtr; [MarshalAs(ByValArray, SizeConst = 32)] byte[] rgbAtr; default sequential layout.
 * 64 bytes on 64-bit (60 + padding), 52 on 32-bit. Windows' own struct has 36 ATR bytes. */
typedef struct
{
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    BYTE rgbAtr[RS_ATR_SIZE];
} SCARD_READERSTATE_A;

_Static_assert(offsetof(SCARD_READERSTATE_A, dwCurrentState) == 2 * sizeof(void *), "layout");
_Static_assert(offsetof(SCARD_READERSTATE_A, rgbAtr) == 2 * sizeof(void *) + 12, "layout");

/* ---- Trace -------------------------------------------------------------------------------- */

static int trace_on(void)
{
    static int cached = -1;
    if (cached < 0)
    {
        const char *t = getenv("SCARD_STUB_TRACE");
        cached = (t != NULL && *t != '\0' && strcmp(t, "0") != 0) ? 1 : 0;
    }
    return cached;
}

static void trace(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
static void trace(const char *fmt, ...)
{
    if (!trace_on())
        return;
    va_list ap;
    va_start(ap, fmt);
    fputs("[WINSCARD stub] ", stderr);
    vfprintf(stderr, fmt, ap);
    fputc('\n', stderr);
    va_end(ap);
}

/* ---- The virtual device on disk ----------------------------------------------------------- */

/* What identifies one inserted card: a new atr file (written and renamed in) is a new card. */
typedef struct
{
    int present;
    dev_t dev;
    ino_t ino;
    off_t size;
    struct timespec mtim;
    struct timespec ctim;
} card_ident;

typedef struct
{
    int exists;             /* the reader directory is there */
    card_ident ident;       /* ident.present: a card whose ATR parses */
    BYTE atr[MAX_ATR_SIZE];
    size_t atr_len;
} reader_probe;

static int ident_equal(const card_ident *a, const card_ident *b)
{
    if (a->present != b->present)
        return 0;
    if (!a->present)
        return 1;
    return a->dev == b->dev && a->ino == b->ino && a->size == b->size &&
           a->mtim.tv_sec == b->mtim.tv_sec && a->mtim.tv_nsec == b->mtim.tv_nsec &&
           a->ctim.tv_sec == b->ctim.tv_sec && a->ctim.tv_nsec == b->ctim.tv_nsec;
}

/* Copies $SCARD_STUB_DIR into buf. Returns 0 when it is unset or empty. */
static int stub_root(char *buf, size_t cap)
{
    const char *r = getenv("SCARD_STUB_DIR");
    if (r == NULL || *r == '\0' || strlen(r) >= cap)
        return 0;
    strcpy(buf, r);
    return 1;
}

/* A name that can be a reader directory: not empty, no '/', not hidden, not "." or "..". */
static int valid_reader_name(const char *name)
{
    if (name == NULL || name[0] == '\0' || name[0] == '.')
        return 0;
    if (strchr(name, '/') != NULL)
        return 0;
    return strlen(name) < 256;
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    c = tolower(c);
    if (c >= 'a' && c <= 'f')
        return c - 'a' + 10;
    return -1;
}

/* Hex text, with or without separators, to bytes. Returns the byte count, 0 when invalid. */
static size_t parse_atr_text(const char *text, size_t n, BYTE *out)
{
    size_t len = 0;
    int hi = -1;

    for (size_t i = 0; i < n; i++)
    {
        int c = (unsigned char)text[i];
        int v = hexval(c);
        if (v >= 0)
        {
            if (hi < 0)
            {
                hi = v;
            }
            else
            {
                if (len >= MAX_ATR_SIZE)
                    return 0;
                out[len++] = (BYTE)((hi << 4) | v);
                hi = -1;
            }
        }
        else if (isspace(c) || c == ':' || c == '-' || c == ',' || c == '\0')
        {
            if (hi >= 0)        /* a lone nibble ("3 B") is not an ATR */
                return 0;
        }
        else
        {
            return 0;
        }
    }
    if (hi >= 0 || len < 2)
        return 0;
    return len;
}

/* Looks at <root>/<name>: does the reader exist, is a card in it, its ATR. No lock needed. */
static void probe_reader(const char *root, const char *name, reader_probe *out)
{
    char path[4096];
    struct stat st;

    memset(out, 0, sizeof(*out));
    if (root == NULL || !valid_reader_name(name))
        return;

    if ((size_t)snprintf(path, sizeof(path), "%s/%s", root, name) >= sizeof(path))
        return;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return;
    out->exists = 1;

    if ((size_t)snprintf(path, sizeof(path), "%s/%s/atr", root, name) >= sizeof(path))
        return;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0)
        return;

    char text[4096];
    size_t got = 0;
    if (fstat(fd, &st) == 0 && S_ISREG(st.st_mode))
    {
        for (;;)
        {
            ssize_t r = read(fd, text + got, sizeof(text) - got);
            if (r < 0 && errno == EINTR)
                continue;
            if (r <= 0)
                break;
            got += (size_t)r;
            if (got == sizeof(text))
            {
                got = 0;        /* far too long for an ATR: not a card */
                break;
            }
        }
        out->atr_len = parse_atr_text(text, got, out->atr);
    }
    close(fd);

    if (out->atr_len > 0)
    {
        out->ident.present = 1;
        out->ident.dev = st.st_dev;
        out->ident.ino = st.st_ino;
        out->ident.size = st.st_size;
        out->ident.mtim = st.st_mtim;
        out->ident.ctim = st.st_ctim;
    }
}

static int cmp_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static void free_names(char **names, size_t n)
{
    for (size_t i = 0; i < n; i++)
        free(names[i]);
    free(names);
}

/* The readers now present, sorted by name. Returns 0 on success, -1 when out of memory. */
static int list_reader_dirs(char ***names_out, size_t *count_out)
{
    char root[4096];
    char **names = NULL;
    size_t n = 0, cap = 0;

    *names_out = NULL;
    *count_out = 0;
    if (!stub_root(root, sizeof(root)))
        return 0;

    DIR *d = opendir(root);
    if (d == NULL)
        return 0;

    struct dirent *e;
    while ((e = readdir(d)) != NULL)
    {
        if (!valid_reader_name(e->d_name))
            continue;

        char path[4096];
        struct stat st;
        if ((size_t)snprintf(path, sizeof(path), "%s/%s", root, e->d_name) >= sizeof(path))
            continue;
        if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
            continue;

        if (n == cap)
        {
            size_t ncap = cap ? cap * 2 : 8;
            char **nn = realloc(names, ncap * sizeof(*nn));
            if (nn == NULL)
            {
                closedir(d);
                free_names(names, n);
                return -1;
            }
            names = nn;
            cap = ncap;
        }
        names[n] = strdup(e->d_name);
        if (names[n] == NULL)
        {
            closedir(d);
            free_names(names, n);
            return -1;
        }
        n++;
    }
    closedir(d);

    if (n > 1)
        qsort(names, n, sizeof(*names), cmp_names);
    *names_out = names;
    *count_out = n;
    return 0;
}

/* ---- ATR decoding ------------------------------------------------------------------------- */

typedef struct
{
    DWORD offered;          /* protocols the card offers (T=0 bit 1, T=1 bit 2) */
    DWORD first;            /* the first offered protocol */
    DWORD fi, di;           /* from TA1 */
    DWORD n;                /* TC1 extra guard time */
    DWORD wi;               /* TC2 work waiting integer (T=0) */
    DWORD ifsc;             /* first TA for T=1 */
    DWORD bwi, cwi;         /* first TB for T=1 */
    DWORD ebc;              /* first TC for T=1, bit 0: 1 = CRC */
} atr_info;

static void decode_atr(const BYTE *atr, size_t len, atr_info *ai)
{
    static const DWORD fi_table[16] = { 372, 372, 558, 744, 1116, 1488, 1860, 0,
                                        0, 512, 768, 1024, 1536, 2048, 0, 0 };
    static const DWORD di_table[16] = { 0, 1, 2, 4, 8, 16, 32, 64, 12, 20, 0, 0, 0, 0, 0, 0 };

    memset(ai, 0, sizeof(*ai));
    ai->fi = 372;
    ai->di = 1;
    ai->wi = 10;
    ai->ifsc = 32;
    ai->bwi = 4;
    ai->cwi = 13;

    if (len < 2)
    {
        ai->offered = ai->first = SCARD_PROTOCOL_T0;
        return;
    }

    size_t pos = 2;
    BYTE y = (BYTE)(atr[1] >> 4);
    int level = 1;          /* interface byte group i: TAi TBi TCi TDi */
    int group_t = -1;       /* protocol the current group (i >= 2) belongs to */
    int t1_seen = 0;        /* the first T=1 specific group has been read */

    while (pos <= len)
    {
        int ta = -1, tb = -1, tc = -1, td = -1;
        if ((y & 1) && pos < len) ta = atr[pos++];
        if ((y & 2) && pos < len) tb = atr[pos++];
        if ((y & 4) && pos < len) tc = atr[pos++];
        if ((y & 8) && pos < len) td = atr[pos++];

        if (level == 1)
        {
            if (ta >= 0)
            {
                DWORD f = fi_table[(ta >> 4) & 0xF], d = di_table[ta & 0xF];
                if (f != 0 && d != 0)
                {
                    ai->fi = f;
                    ai->di = d;
                }
            }
            if (tc >= 0)
                ai->n = (DWORD)tc;
        }
        else if (level == 2)
        {
            if (tc >= 0 && tc != 0)
                ai->wi = (DWORD)tc;
        }
        if (level >= 3 && group_t == 1 && !t1_seen)
        {
            if (ta >= 0x01 && ta <= 0xFE)
                ai->ifsc = (DWORD)ta;
            if (tb >= 0)
            {
                ai->bwi = (DWORD)(tb >> 4) & 0xF;
                ai->cwi = (DWORD)tb & 0xF;
            }
            if (tc >= 0)
                ai->ebc = (DWORD)tc & 1;
            t1_seen = 1;
        }

        if (td < 0)
            break;
        int t = td & 0xF;
        if (t == 0 || t == 1)
        {
            DWORD bit = (t == 0) ? SCARD_PROTOCOL_T0 : SCARD_PROTOCOL_T1;
            if (ai->first == 0)
                ai->first = bit;
            ai->offered |= bit;
        }
        group_t = t;
        y = (BYTE)(td >> 4);
        level++;
    }

    if (ai->first == 0)
        ai->first = ai->offered = SCARD_PROTOCOL_T0;
}

/* ---- Shared tables (all under g_lock) ----------------------------------------------------- */

typedef struct
{
    uintptr_t id;
    uintptr_t ctx;
    char *reader;
    card_ident ident;
    BYTE atr[MAX_ATR_SIZE];
    size_t atr_len;
    DWORD protocol;
} card_entry;

typedef struct
{
    void *p;
    uintptr_t ctx;          /* owning context (0: allocated without one) */
} alloc_entry;

typedef struct
{
    char *name;
    card_ident ident;
    DWORD count;            /* 1..0xFFFF, reported in the upper 16 bits of dwEventState */
} seen_entry;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static uintptr_t g_next_id = 0x5C0001;

static uintptr_t *g_ctx;
static size_t g_nctx, g_capctx;
static card_entry *g_cards;
static size_t g_ncards, g_capcards;
static alloc_entry *g_allocs;
static size_t g_nallocs, g_capallocs;
static seen_entry *g_seen;
static size_t g_nseen, g_capseen;

static int grow(void **arr, size_t *cap, size_t need, size_t elem)
{
    if (need <= *cap)
        return 0;
    size_t ncap = *cap ? *cap * 2 : 16;
    while (ncap < need)
        ncap *= 2;
    void *p = realloc(*arr, ncap * elem);
    if (p == NULL)
        return -1;
    *arr = p;
    *cap = ncap;
    return 0;
}

static uintptr_t new_id_locked(void)
{
    uintptr_t id = g_next_id++;
    if (g_next_id == 0)
        g_next_id = 0x5C0001;
    return id;
}

static int ctx_valid_locked(uintptr_t ctx)
{
    for (size_t i = 0; i < g_nctx; i++)
        if (g_ctx[i] == ctx)
            return 1;
    return 0;
}

static int ctx_valid(uintptr_t ctx)
{
    pthread_mutex_lock(&g_lock);
    int ok = ctx_valid_locked(ctx);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

static card_entry *card_find_locked(uintptr_t h)
{
    for (size_t i = 0; i < g_ncards; i++)
        if (g_cards[i].id == h)
            return &g_cards[i];
    return NULL;
}

static void card_remove_locked(size_t i)
{
    free(g_cards[i].reader);
    g_cards[i] = g_cards[g_ncards - 1];
    g_ncards--;
}

/* Records a library allocation so that SCardFreeMemory can tell it from foreign pointers. */
static int alloc_register_locked(void *p, uintptr_t ctx)
{
    if (grow((void **)&g_allocs, &g_capallocs, g_nallocs + 1, sizeof(*g_allocs)) != 0)
        return -1;
    g_allocs[g_nallocs].p = p;
    g_allocs[g_nallocs].ctx = ctx;
    g_nallocs++;
    return 0;
}

/* Notes what a reader shows now and returns its event counter, bumped on every card change. */
static DWORD observe_reader(const char *name, const reader_probe *pr)
{
    DWORD count = 1;

    pthread_mutex_lock(&g_lock);
    size_t i;
    for (i = 0; i < g_nseen; i++)
        if (strcmp(g_seen[i].name, name) == 0)
            break;
    if (i < g_nseen)
    {
        if (!ident_equal(&g_seen[i].ident, &pr->ident))
        {
            g_seen[i].ident = pr->ident;
            g_seen[i].count = (g_seen[i].count % 0xFFFF) + 1;
        }
        count = g_seen[i].count;
    }
    else if (grow((void **)&g_seen, &g_capseen, g_nseen + 1, sizeof(*g_seen)) == 0)
    {
        char *dup = strdup(name);
        if (dup != NULL)
        {
            g_seen[g_nseen].name = dup;
            g_seen[g_nseen].ident = pr->ident;
            g_seen[g_nseen].count = 1;
            g_nseen++;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return count;
}

/* ---- Small helpers ------------------------------------------------------------------------ */

static uint32_t fnv1a(const char *s)
{
    uint32_t h = 2166136261u;
    for (; *s; s++)
    {
        h ^= (unsigned char)*s;
        h *= 16777619u;
    }
    return h;
}

static int is_uicc_reader(const char *name)
{
    return strcasestr(name, "UICC") != NULL;
}

static void reader_serial(const char *name, char *buf, size_t cap)
{
    snprintf(buf, cap, "VSC%08X", (unsigned)fnv1a(name));
}

static void reader_instance_id(const char *name, char *buf, size_t cap)
{
    char serial[32];
    reader_serial(name, serial, sizeof(serial));
    if (is_uicc_reader(name))
        snprintf(buf, cap, "SWD\\UICCISO\\%s", serial);
    else
        snprintf(buf, cap, "USB\\" DEV_USB_VID_PID "\\%s", serial);
}

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void sleep_ms(int64_t ms)
{
    if (ms <= 0)
        return;
    struct timespec ts = { (time_t)(ms / 1000), (long)(ms % 1000) * 1000000L };
    while (nanosleep(&ts, &ts) != 0 && errno == EINTR)
    {
    }
}

static int reader_exists(const char *name)
{
    char root[4096];
    reader_probe pr;
    if (!stub_root(root, sizeof(root)))
        return 0;
    probe_reader(root, name, &pr);
    return pr.exists;
}

/* ---- SCardEstablishContext / SCardReleaseContext ------------------------------------------ */

EXPORT LONG SCardEstablishContext(DWORD dwScope, const void *pvReserved1, const void *pvReserved2,
                                  SCARDCONTEXT *phContext)
{
    (void)pvReserved1;
    (void)pvReserved2;

    if (phContext == NULL)
        return SCARD_E_INVALID_PARAMETER;
    *phContext = 0;
    if (dwScope != SCARD_SCOPE_USER && dwScope != SCARD_SCOPE_TERMINAL && dwScope != SCARD_SCOPE_SYSTEM)
        return SCARD_E_INVALID_VALUE;

    pthread_mutex_lock(&g_lock);
    if (grow((void **)&g_ctx, &g_capctx, g_nctx + 1, sizeof(*g_ctx)) != 0)
    {
        pthread_mutex_unlock(&g_lock);
        return SCARD_E_NO_MEMORY;
    }
    uintptr_t id = new_id_locked();
    g_ctx[g_nctx++] = id;
    pthread_mutex_unlock(&g_lock);

    *phContext = id;
    trace("SCardEstablishContext(scope %u) -> 0x%lx", (unsigned)dwScope, (unsigned long)id);
    return SCARD_S_SUCCESS;
}

/* Ends the context, the card handles connected through it and the memory it still holds. */
EXPORT LONG SCardReleaseContext(SCARDCONTEXT hContext)
{
    pthread_mutex_lock(&g_lock);
    size_t i;
    for (i = 0; i < g_nctx; i++)
        if (g_ctx[i] == hContext)
            break;
    if (i == g_nctx)
    {
        pthread_mutex_unlock(&g_lock);
        trace("SCardReleaseContext(0x%lx) -> invalid handle", (unsigned long)hContext);
        return SCARD_E_INVALID_HANDLE;
    }
    g_ctx[i] = g_ctx[--g_nctx];

    for (size_t c = 0; c < g_ncards;)
    {
        if (g_cards[c].ctx == hContext)
            card_remove_locked(c);
        else
            c++;
    }
    for (size_t a = 0; a < g_nallocs;)
    {
        if (g_allocs[a].ctx == hContext)
        {
            free(g_allocs[a].p);
            g_allocs[a] = g_allocs[--g_nallocs];
        }
        else
        {
            a++;
        }
    }
    pthread_mutex_unlock(&g_lock);

    trace("SCardReleaseContext(0x%lx)", (unsigned long)hContext);
    return SCARD_S_SUCCESS;
}

/* ---- SCardListReaders --------------------------------------------------------------------- */

EXPORT LONG SCardListReaders(SCARDCONTEXT hContext, const char *mszGroups, char *mszReaders,
                             DWORD *pcchReaders)
{
    (void)mszGroups;        /* every reader is in every group */

    if (pcchReaders == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (hContext != 0 && !ctx_valid(hContext))
        return SCARD_E_INVALID_HANDLE;

    int autoalloc = (*pcchReaders == SCARD_AUTOALLOCATE);
    if (autoalloc && mszReaders == NULL)
        return SCARD_E_INVALID_PARAMETER;

    char **names;
    size_t n;
    if (list_reader_dirs(&names, &n) != 0)
        return SCARD_E_NO_MEMORY;
    if (n == 0)
    {
        if (autoalloc)
            *(char **)mszReaders = NULL;
        trace("SCardListReaders -> no readers");
        return SCARD_E_NO_READERS_AVAILABLE;
    }

    size_t total = 1;
    for (size_t i = 0; i < n; i++)
        total += strlen(names[i]) + 1;

    char *buf;
    if (autoalloc)
    {
        buf = malloc(total);
        if (buf == NULL)
        {
            free_names(names, n);
            return SCARD_E_NO_MEMORY;
        }
    }
    else if (mszReaders == NULL)
    {
        free_names(names, n);
        *pcchReaders = (DWORD)total;
        return SCARD_S_SUCCESS;
    }
    else if (*pcchReaders < total)
    {
        free_names(names, n);
        *pcchReaders = (DWORD)total;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    else
    {
        buf = mszReaders;
    }

    char *p = buf;
    for (size_t i = 0; i < n; i++)
    {
        size_t l = strlen(names[i]) + 1;
        memcpy(p, names[i], l);
        p += l;
    }
    *p = '\0';
    free_names(names, n);

    if (autoalloc)
    {
        pthread_mutex_lock(&g_lock);
        int bad = (hContext != 0 && !ctx_valid_locked(hContext)) || alloc_register_locked(buf, hContext) != 0;
        pthread_mutex_unlock(&g_lock);
        if (bad)
        {
            free(buf);
            *(char **)mszReaders = NULL;
            return SCARD_E_NO_MEMORY;
        }
        *(char **)mszReaders = buf;
    }
    *pcchReaders = (DWORD)total;
    trace("SCardListReaders -> %zu reader(s), %zu chars", n, total);
    return SCARD_S_SUCCESS;
}

/* ---- SCardFreeMemory ---------------------------------------------------------------------- */

/* hContext may be a context, a card handle (whose context then counts) or 0. Only pointers this
 * library handed out are freed; any other pointer is refused with SCARD_E_INVALID_PARAMETER. */
EXPORT LONG SCardFreeMemory(SCARDCONTEXT hContext, const void *pvMem)
{
    LONG rc = SCARD_S_SUCCESS;

    pthread_mutex_lock(&g_lock);
    if (hContext != 0 && !ctx_valid_locked(hContext) && card_find_locked(hContext) == NULL)
    {
        rc = SCARD_E_INVALID_HANDLE;
    }
    else if (pvMem != NULL)
    {
        size_t i;
        for (i = 0; i < g_nallocs; i++)
            if (g_allocs[i].p == pvMem)
                break;
        if (i == g_nallocs)
        {
            rc = SCARD_E_INVALID_PARAMETER;
        }
        else
        {
            free(g_allocs[i].p);
            g_allocs[i] = g_allocs[--g_nallocs];
        }
    }
    pthread_mutex_unlock(&g_lock);

    trace("SCardFreeMemory(0x%lx, %p) -> 0x%08X", (unsigned long)hContext, pvMem, (unsigned)rc);
    return rc;
}

/* ---- SCardGetStatusChange ----------------------------------------------------------------- */

typedef struct
{
    int changed;
    DWORD event;
    DWORD cbAtr;
    BYTE atr[RS_ATR_SIZE];
} rs_result;

/* Works out one reader-state entry against what the reader shows now. */
static void evaluate_state(const char *root, const SCARD_READERSTATE_A *rs, rs_result *out)
{
    DWORD cur = rs->dwCurrentState;

    memset(out, 0, sizeof(*out));

    reader_probe pr;
    probe_reader(root, rs->szReader, &pr);
    DWORD count = observe_reader(rs->szReader, &pr);

    DWORD state;
    if (!pr.exists)
        state = SCARD_STATE_UNKNOWN | SCARD_STATE_IGNORE;
    else if (pr.ident.present)
        state = SCARD_STATE_PRESENT;
    else
        state = SCARD_STATE_EMPTY;

    DWORD report = state;
    DWORD cur_bits = cur & 0xFFFF & ~(DWORD)SCARD_STATE_CHANGED;
    DWORD cur_count = cur >> 16;

    if (cur == SCARD_STATE_UNAWARE || cur_bits != state)
    {
        out->changed = 1;
    }
    else if (cur_count != 0 && cur_count != count)
    {
        /* Same state but the card changed since the caller looked. For a swapped card, report
         * the removal of the old one first; the insertion follows on the next call. */
        out->changed = 1;
        if (state == SCARD_STATE_PRESENT)
            report = SCARD_STATE_EMPTY;
    }

    out->event = report | (count << 16) | (out->changed ? SCARD_STATE_CHANGED : 0);
    if (report == SCARD_STATE_PRESENT)
    {
        size_t n = pr.atr_len < RS_ATR_SIZE ? pr.atr_len : RS_ATR_SIZE;
        memcpy(out->atr, pr.atr, n);
        out->cbAtr = (DWORD)n;
    }
}

EXPORT LONG SCardGetStatusChange(SCARDCONTEXT hContext, DWORD dwTimeout,
                                 SCARD_READERSTATE_A *rgReaderStates, DWORD cReaders)
{
    if (!ctx_valid(hContext))
        return SCARD_E_INVALID_HANDLE;
    if (cReaders > MAXIMUM_SMARTCARD_READERS)
        return SCARD_E_INVALID_VALUE;
    if (cReaders == 0)
        return SCARD_S_SUCCESS;
    if (rgReaderStates == NULL)
        return SCARD_E_INVALID_PARAMETER;

    for (DWORD i = 0; i < cReaders; i++)
    {
        if (rgReaderStates[i].szReader == NULL)
            return SCARD_E_INVALID_VALUE;
    }

    trace("SCardGetStatusChange(timeout %u, %u reader(s), first '%s' current 0x%X)",
          (unsigned)dwTimeout, (unsigned)cReaders, rgReaderStates[0].szReader,
          (unsigned)rgReaderStates[0].dwCurrentState);

    int64_t deadline = (dwTimeout == INFINITE) ? -1 : now_ms() + (int64_t)dwTimeout;
    rs_result res[MAXIMUM_SMARTCARD_READERS];

    for (;;)
    {
        char root[4096];
        int have_root = stub_root(root, sizeof(root));

        int any = 0;
        for (DWORD i = 0; i < cReaders; i++)
        {
            evaluate_state(have_root ? root : NULL, &rgReaderStates[i], &res[i]);
            any |= res[i].changed;
        }

        if (any)
        {
            for (DWORD i = 0; i < cReaders; i++)
            {
                rgReaderStates[i].dwEventState = res[i].event;
                rgReaderStates[i].cbAtr = res[i].cbAtr;
                if (res[i].cbAtr > 0)
                    memcpy(rgReaderStates[i].rgbAtr, res[i].atr, res[i].cbAtr);
            }
            trace("SCardGetStatusChange -> '%s' event 0x%X", rgReaderStates[0].szReader,
                  (unsigned)rgReaderStates[0].dwEventState);
            return SCARD_S_SUCCESS;
        }

        int64_t wait = 50;
        if (deadline >= 0)
        {
            int64_t left = deadline - now_ms();
            if (left <= 0)
                return SCARD_E_TIMEOUT;
            if (left < wait)
                wait = left;
        }
        if (!ctx_valid(hContext))
            return SCARD_E_CANCELLED;
        sleep_ms(wait);
        if (!ctx_valid(hContext))
            return SCARD_E_CANCELLED;
    }
}

/* ---- SCardConnect / SCardDisconnect ------------------------------------------------------- */

EXPORT LONG SCardConnect(SCARDCONTEXT hContext, const char *szReader, DWORD dwShareMode,
                         DWORD dwPreferredProtocols, SCARDHANDLE *phCard, DWORD *pdwActiveProtocol)
{
    if (phCard != NULL)
        *phCard = 0;
    if (!ctx_valid(hContext))
        return SCARD_E_INVALID_HANDLE;
    if (szReader == NULL || phCard == NULL || pdwActiveProtocol == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (dwShareMode != SCARD_SHARE_SHARED)
        return SCARD_E_INVALID_VALUE;

    char root[4096];
    reader_probe pr;
    if (!stub_root(root, sizeof(root)))
        memset(&pr, 0, sizeof(pr));
    else
        probe_reader(root, szReader, &pr);
    if (!pr.exists)
    {
        trace("SCardConnect('%s') -> unknown reader", szReader);
        return SCARD_E_UNKNOWN_READER;
    }
    observe_reader(szReader, &pr);

    DWORD protocol = SCARD_PROTOCOL_UNDEFINED;
    if (pr.ident.present)
    {
        atr_info ai;
        decode_atr(pr.atr, pr.atr_len, &ai);
        if (dwPreferredProtocols & ai.first)
            protocol = ai.first;
        else if (dwPreferredProtocols & ai.offered & SCARD_PROTOCOL_T0)
            protocol = SCARD_PROTOCOL_T0;
        else if (dwPreferredProtocols & ai.offered & SCARD_PROTOCOL_T1)
            protocol = SCARD_PROTOCOL_T1;
        else
            return SCARD_E_PROTO_MISMATCH;
    }
    else
    {
        trace("SCardConnect('%s') -> no card", szReader);
        return SCARD_W_REMOVED_CARD;
    }

    char *dup = strdup(szReader);
    if (dup == NULL)
        return SCARD_E_NO_MEMORY;

    pthread_mutex_lock(&g_lock);
    if (!ctx_valid_locked(hContext))
    {
        pthread_mutex_unlock(&g_lock);
        free(dup);
        return SCARD_E_INVALID_HANDLE;
    }
    if (grow((void **)&g_cards, &g_capcards, g_ncards + 1, sizeof(*g_cards)) != 0)
    {
        pthread_mutex_unlock(&g_lock);
        free(dup);
        return SCARD_E_NO_MEMORY;
    }
    card_entry *c = &g_cards[g_ncards++];
    memset(c, 0, sizeof(*c));
    c->id = new_id_locked();
    c->ctx = hContext;
    c->reader = dup;
    c->ident = pr.ident;
    memcpy(c->atr, pr.atr, pr.atr_len);
    c->atr_len = pr.atr_len;
    c->protocol = protocol;
    uintptr_t id = c->id;
    pthread_mutex_unlock(&g_lock);

    *phCard = id;
    *pdwActiveProtocol = protocol;      /* a 4-byte DWORD, as Windows writes it */
    trace("SCardConnect('%s') -> handle 0x%lx, protocol %u", szReader, (unsigned long)id,
          (unsigned)protocol);
    return SCARD_S_SUCCESS;
}

/* Every disposition leaves the virtual card as it is (nothing on disk changes). */
EXPORT LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition)
{
    if (dwDisposition > SCARD_EJECT_CARD)
        return SCARD_E_INVALID_VALUE;

    pthread_mutex_lock(&g_lock);
    LONG rc = SCARD_E_INVALID_HANDLE;
    for (size_t i = 0; i < g_ncards; i++)
    {
        if (g_cards[i].id == hCard)
        {
            card_remove_locked(i);
            rc = SCARD_S_SUCCESS;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);

    trace("SCardDisconnect(0x%lx) -> 0x%08X", (unsigned long)hCard, (unsigned)rc);
    return rc;
}

/* ---- SCardGetAttrib ----------------------------------------------------------------------- */

static size_t put_dword(BYTE *v, DWORD d)
{
    memcpy(v, &d, sizeof(d));   /* little-endian, as on Windows */
    return sizeof(d);
}

static size_t put_byte(BYTE *v, BYTE b)
{
    v[0] = b;
    return 1;
}

static size_t put_string(BYTE *v, size_t cap, const char *s)
{
    size_t n = strlen(s);
    if (n + 1 > cap)
        n = cap - 1;
    memcpy(v, s, n);
    v[n] = '\0';
    return n + 1;               /* the NUL is counted: never empty */
}

EXPORT LONG SCardGetAttrib(SCARDHANDLE hCard, DWORD dwAttrId, BYTE *pbAttr, DWORD *pcbAttrLen)
{
    card_entry c;

    pthread_mutex_lock(&g_lock);
    card_entry *cp = card_find_locked(hCard);
    if (cp != NULL)
    {
        c = *cp;
        c.reader = strdup(cp->reader);
    }
    pthread_mutex_unlock(&g_lock);

    if (cp == NULL)
    {
        trace("SCardGetAttrib(0x%lx, 0x%08X) -> invalid handle", (unsigned long)hCard, (unsigned)dwAttrId);
        return SCARD_E_INVALID_HANDLE;
    }
    if (c.reader == NULL)
        return SCARD_E_NO_MEMORY;
    if (pcbAttrLen == NULL)
    {
        free(c.reader);
        return SCARD_E_INVALID_PARAMETER;
    }

    /* The card this handle was connected to must still be the one in the reader. */
    char root[4096];
    reader_probe pr;
    if (!stub_root(root, sizeof(root)))
        memset(&pr, 0, sizeof(pr));
    else
        probe_reader(root, c.reader, &pr);
    observe_reader(c.reader, &pr);
    if (!pr.exists || !ident_equal(&pr.ident, &c.ident))
    {
        trace("SCardGetAttrib('%s', 0x%08X) -> removed card", c.reader, (unsigned)dwAttrId);
        free(c.reader);
        return SCARD_W_REMOVED_CARD;
    }

    const BYTE *atr = c.atr;
    size_t atr_len = c.atr_len;
    atr_info ai;
    decode_atr(atr, atr_len, &ai);
    int t1 = (c.protocol == SCARD_PROTOCOL_T1);
    int t0 = (c.protocol == SCARD_PROTOCOL_T0);

    BYTE v[512];
    size_t n = 0;
    char text[300];
    LONG rc = SCARD_S_SUCCESS;

    switch (dwAttrId)
    {
        case SCARD_ATTR_VENDOR_NAME:          n = put_string(v, sizeof(v), DEV_VENDOR_NAME); break;
        case SCARD_ATTR_VENDOR_IFD_TYPE:      n = put_string(v, sizeof(v), DEV_IFD_TYPE); break;
        case SCARD_ATTR_VENDOR_IFD_VERSION:   n = put_dword(v, DEV_IFD_VERSION); break;
        case SCARD_ATTR_VENDOR_IFD_SERIAL_NO:
            reader_serial(c.reader, text, sizeof(text));
            n = put_string(v, sizeof(v), text);
            break;
        case SCARD_ATTR_CHANNEL_ID:           n = put_dword(v, DEV_CHANNEL_ID); break;
        case SCARD_ATTR_PROTOCOL_TYPES:       n = put_dword(v, DEV_PROTOCOL_TYPES); break;
        case SCARD_ATTR_DEFAULT_CLK:          n = put_dword(v, DEV_DEFAULT_CLK); break;
        case SCARD_ATTR_MAX_CLK:              n = put_dword(v, DEV_MAX_CLK); break;
        case SCARD_ATTR_DEFAULT_DATA_RATE:    n = put_dword(v, DEV_DEFAULT_DATA_RATE); break;
        case SCARD_ATTR_MAX_DATA_RATE:        n = put_dword(v, DEV_MAX_DATA_RATE); break;
        case SCARD_ATTR_MAX_IFSD:             n = put_dword(v, DEV_MAX_IFSD); break;
        case SCARD_ATTR_POWER_MGMT_SUPPORT:   n = put_dword(v, DEV_POWER_MGMT); break;
        case SCARD_ATTR_CHARACTERISTICS:      n = put_dword(v, DEV_CHARACTERISTICS); break;
        case SCARD_ATTR_CURRENT_PROTOCOL_TYPE: n = put_dword(v, c.protocol); break;
        case SCARD_ATTR_CURRENT_CLK:          n = put_dword(v, c.protocol ? DEV_DEFAULT_CLK : 0); break;
        case SCARD_ATTR_CURRENT_F:            n = put_dword(v, c.protocol ? ai.fi : 0); break;
        case SCARD_ATTR_CURRENT_D:            n = put_dword(v, c.protocol ? ai.di : 0); break;
        case SCARD_ATTR_CURRENT_N:            n = put_dword(v, c.protocol ? ai.n : 0); break;
        case SCARD_ATTR_CURRENT_W:            n = put_dword(v, t0 ? ai.wi : 0); break;
        case SCARD_ATTR_CURRENT_IFSC:         n = put_dword(v, t1 ? ai.ifsc : 0); break;
        case SCARD_ATTR_CURRENT_IFSD:         n = put_dword(v, t1 ? DEV_MAX_IFSD : 0); break;
        case SCARD_ATTR_CURRENT_BWT:          n = put_dword(v, t1 ? ai.bwi : 0); break;
        case SCARD_ATTR_CURRENT_CWT:          n = put_dword(v, t1 ? ai.cwi : 0); break;
        case SCARD_ATTR_CURRENT_EBC_ENCODING: n = put_dword(v, t1 ? ai.ebc : 0); break;
        case SCARD_ATTR_ICC_PRESENCE:         n = put_byte(v, atr_len ? 2 : 0); break;       /* SCARD_P_PRESENT */
        case SCARD_ATTR_ICC_INTERFACE_STATUS: n = put_byte(v, atr_len ? 1 : 0); break;       /* contacts active */
        case SCARD_ATTR_ICC_TYPE_PER_ATR:     n = put_byte(v, atr_len ? 1 : 0); break;       /* ISO 7816 async */
        case SCARD_ATTR_ATR_STRING:
            if (atr_len == 0)
                rc = SCARD_E_NO_SMARTCARD;
            memcpy(v, atr, atr_len);
            n = atr_len;
            break;
        case SCARD_ATTR_DEVICE_UNIT:          n = put_dword(v, DEV_UNIT); break;
        case SCARD_ATTR_DEVICE_FRIENDLY_NAME_A:
            n = put_string(v, sizeof(v), c.reader);
            break;
        case SCARD_ATTR_DEVICE_SYSTEM_NAME_A:
            reader_instance_id(c.reader, text, sizeof(text));
            n = put_string(v, sizeof(v), text);
            break;
        default:
            rc = SCARD_E_UNSUPPORTED_FEATURE;
            break;
    }

    if (rc == SCARD_S_SUCCESS)
    {
        if (*pcbAttrLen == SCARD_AUTOALLOCATE)
        {
            BYTE *buf = malloc(n ? n : 1);
            if (pbAttr == NULL)
            {
                free(buf);
                rc = SCARD_E_INVALID_PARAMETER;
            }
            else if (buf == NULL)
            {
                rc = SCARD_E_NO_MEMORY;
            }
            else
            {
                memcpy(buf, v, n);
                pthread_mutex_lock(&g_lock);
                int bad = alloc_register_locked(buf, c.ctx);
                pthread_mutex_unlock(&g_lock);
                if (bad)
                {
                    free(buf);
                    rc = SCARD_E_NO_MEMORY;
                }
                else
                {
                    *(BYTE **)pbAttr = buf;
                    *pcbAttrLen = (DWORD)n;
                }
            }
        }
        else if (pbAttr == NULL)
        {
            *pcbAttrLen = (DWORD)n;         /* size query */
        }
        else if (*pcbAttrLen < n)
        {
            *pcbAttrLen = (DWORD)n;
            rc = SCARD_E_INSUFFICIENT_BUFFER;
        }
        else
        {
            memcpy(pbAttr, v, n);
            *pcbAttrLen = (DWORD)n;
        }
    }

    trace("SCardGetAttrib('%s', 0x%08X) -> 0x%08X, %zu byte(s)", c.reader, (unsigned)dwAttrId,
          (unsigned)rc, n);
    free(c.reader);
    return rc;
}

/* ---- SCardGetDeviceTypeId / SCardGetReaderDeviceInstanceId -------------------------------- */

EXPORT LONG SCardGetDeviceTypeId(SCARDCONTEXT hContext, const char *szReaderName,
                                 DWORD *pdwDeviceTypeId)
{
    if (!ctx_valid(hContext))
        return SCARD_E_INVALID_HANDLE;
    if (szReaderName == NULL || pdwDeviceTypeId == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (!reader_exists(szReaderName))
        return SCARD_E_UNKNOWN_READER;

    *pdwDeviceTypeId = is_uicc_reader(szReaderName) ? SCARD_READER_TYPE_UICC : SCARD_READER_TYPE_USB;
    trace("SCardGetDeviceTypeId('%s') -> 0x%X", szReaderName, (unsigned)*pdwDeviceTypeId);
    return SCARD_S_SUCCESS;
}

/* ASCII into the caller's buffer; *pcch comes back as strlen + 1. A NULL buffer asks for the
 * size, SCARD_AUTOALLOCATE gets a buffer to free with SCardFreeMemory. */
EXPORT LONG SCardGetReaderDeviceInstanceId(SCARDCONTEXT hContext, const char *szReaderName,
                                           char *szDeviceInstanceId, DWORD *pcchDeviceInstanceId)
{
    if (!ctx_valid(hContext))
        return SCARD_E_INVALID_HANDLE;
    if (szReaderName == NULL || pcchDeviceInstanceId == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (!reader_exists(szReaderName))
        return SCARD_E_UNKNOWN_READER;

    char id[300];
    reader_instance_id(szReaderName, id, sizeof(id));
    DWORD need = (DWORD)strlen(id) + 1;

    if (*pcchDeviceInstanceId == SCARD_AUTOALLOCATE)
    {
        if (szDeviceInstanceId == NULL)
            return SCARD_E_INVALID_PARAMETER;
        char *buf = strdup(id);
        if (buf == NULL)
            return SCARD_E_NO_MEMORY;
        pthread_mutex_lock(&g_lock);
        int bad = !ctx_valid_locked(hContext) || alloc_register_locked(buf, hContext) != 0;
        pthread_mutex_unlock(&g_lock);
        if (bad)
        {
            free(buf);
            return SCARD_E_NO_MEMORY;
        }
        *(char **)szDeviceInstanceId = buf;
    }
    else if (szDeviceInstanceId != NULL)
    {
        if (*pcchDeviceInstanceId < need)
        {
            *pcchDeviceInstanceId = need;
            return SCARD_E_INSUFFICIENT_BUFFER;
        }
        memcpy(szDeviceInstanceId, id, need);
    }
    *pcchDeviceInstanceId = need;
    trace("SCardGetReaderDeviceInstanceId('%s') -> '%s'", szReaderName, id);
    return SCARD_S_SUCCESS;
}
