/*
 * cardfiles.c - the virtual smart card shared by the vendor middleware stand-ins
 * (gemalto.c -> smartcardaccess32/64.dll, oberthur.c -> otsmartcardaccess32/64.dll).
 *
 * The card lives on disk under $SCARD_STUB_DIR (layout in LAYOUT.txt and cardfiles.h) so that
 * tests, the example and every stand-in library see one device. Files are replaced atomically
 * (temporary file, then rename), and the PIN try counter is updated under an flock on the
 * reader directory, so several threads, libraries or processes can share the card.
 * Keys, certificate requests and certificates are real, made and read with OpenSSL libcrypto.
 */
#define _GNU_SOURCE
#include "cardfiles.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#include <openssl/bio.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define CF_MAX_FILE     (1024 * 1024)   /* no card file is larger */
#define CF_MIN_KEY_BITS 512
#define CF_MAX_KEY_BITS 8192

/* ------------------------------------------------------------------------------------------ */
/* Paths                                                                                      */
/* ------------------------------------------------------------------------------------------ */

/* One path component: not empty, no '/', not "." or "..". */
static int valid_component(const char *name)
{
    if (name == NULL || name[0] == '\0')
    {
        return 0;
    }
    if (strchr(name, '/') != NULL)
    {
        return 0;
    }
    if (strcmp(name, ".") == 0 || strcmp(name, "..") == 0)
    {
        return 0;
    }
    return strlen(name) < 256;
}

/* Container names additionally may not start with '.', which marks the temporary entries. */
static int valid_container(const char *name)
{
    return valid_component(name) && name[0] != '.';
}

static int join(char *out, size_t outsz, const char *a, const char *b)
{
    int n = snprintf(out, outsz, "%s/%s", a, b);
    if (n < 0 || (size_t)n >= outsz)
    {
        return CF_E_ARG;
    }
    return CF_OK;
}

int cf_root_path(const char *name, char *out, size_t outsz)
{
    const char *root = getenv("SCARD_STUB_DIR");
    size_t len;

    if (root == NULL || root[0] == '\0')
    {
        return CF_E_NODEV;
    }
    if (name == NULL)
    {
        len = strlen(root);
        if (len >= outsz)
        {
            return CF_E_ARG;
        }
        memcpy(out, root, len + 1);
        return CF_OK;
    }
    if (!valid_component(name))
    {
        return CF_E_ARG;
    }
    return join(out, outsz, root, name);
}

int cf_reader_path(const char *reader, char *out, size_t outsz)
{
    struct stat st;
    int rc;

    if (!valid_component(reader))
    {
        return CF_E_ARG;
    }
    rc = cf_root_path(reader, out, outsz);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (stat(out, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return CF_E_NODEV;
    }
    return CF_OK;
}

int cf_card_present(const char *reader)
{
    char dir[CF_PATH_MAX];
    char path[CF_PATH_MAX];
    int rc = cf_reader_path(reader, dir, sizeof dir);

    if (rc != CF_OK)
    {
        return rc;
    }
    if (join(path, sizeof path, dir, "atr") != CF_OK)
    {
        return CF_E_ARG;
    }
    if (access(path, F_OK) != 0)
    {
        return CF_E_NOCARD;
    }
    return CF_OK;
}

int cf_container_path(const char *reader, const char *folder, const char *container,
                      char *out, size_t outsz)
{
    char dir[CF_PATH_MAX];
    char sub[CF_PATH_MAX];
    int rc = cf_reader_path(reader, dir, sizeof dir);

    if (rc != CF_OK)
    {
        return rc;
    }
    if (join(sub, sizeof sub, dir, folder) != CF_OK)
    {
        return CF_E_ARG;
    }
    if (container == NULL)
    {
        if (strlen(sub) >= outsz)
        {
            return CF_E_ARG;
        }
        strcpy(out, sub);
        return CF_OK;
    }
    if (!valid_container(container))
    {
        return CF_E_ARG;
    }
    return join(out, outsz, sub, container);
}

/* ------------------------------------------------------------------------------------------ */
/* Files                                                                                      */
/* ------------------------------------------------------------------------------------------ */

int cf_read_file(const char *path, char **data, size_t *len)
{
    int fd;
    struct stat st;
    char *buf;
    size_t got = 0;

    *data = NULL;
    *len = 0;
    fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0)
    {
        return (errno == ENOENT || errno == ENOTDIR) ? CF_E_NODEV : CF_E_IO;
    }
    if (fstat(fd, &st) != 0 || !S_ISREG(st.st_mode) || st.st_size > CF_MAX_FILE)
    {
        close(fd);
        return CF_E_IO;
    }
    buf = malloc((size_t)st.st_size + 1);
    if (buf == NULL)
    {
        close(fd);
        return CF_E_IO;
    }
    while (got < (size_t)st.st_size)
    {
        ssize_t n = read(fd, buf + got, (size_t)st.st_size - got);
        if (n < 0 && errno == EINTR)
        {
            continue;
        }
        if (n <= 0)
        {
            break;
        }
        got += (size_t)n;
    }
    close(fd);
    buf[got] = '\0';
    *data = buf;
    *len = got;
    return CF_OK;
}

int cf_read_text(const char *path, char *out, size_t outsz)
{
    char *data;
    size_t len;
    size_t start = 0;
    int rc = cf_read_file(path, &data, &len);

    if (rc != CF_OK)
    {
        return rc;
    }
    /* A NUL inside the file ends the text. */
    len = strlen(data);
    while (start < len && isspace((unsigned char)data[start]))
    {
        start++;
    }
    while (len > start && isspace((unsigned char)data[len - 1]))
    {
        len--;
    }
    if (len - start >= outsz)
    {
        free(data);
        return CF_E_DATA;
    }
    memcpy(out, data + start, len - start);
    out[len - start] = '\0';
    free(data);
    return CF_OK;
}

int cf_write_file(const char *path, const void *data, size_t len, int mode)
{
    static unsigned counter;
    char tmp[CF_PATH_MAX];
    const char *slash = strrchr(path, '/');
    const char *base = slash ? slash + 1 : path;
    int dirlen = slash ? (int)(slash - path) : 0;
    size_t done = 0;
    int fd;
    int n;

    n = snprintf(tmp, sizeof tmp, "%.*s%s.%s.tmp.%ld.%ld.%u", dirlen, path, slash ? "/" : "",
                 base, (long)getpid(), (long)syscall(SYS_gettid),
                 __atomic_add_fetch(&counter, 1, __ATOMIC_RELAXED));
    if (n < 0 || (size_t)n >= sizeof tmp)
    {
        return CF_E_IO;
    }
    fd = open(tmp, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, mode);
    if (fd < 0)
    {
        return CF_E_IO;
    }
    while (done < len)
    {
        ssize_t w = write(fd, (const char *)data + done, len - done);
        if (w < 0 && errno == EINTR)
        {
            continue;
        }
        if (w <= 0)
        {
            close(fd);
            unlink(tmp);
            return CF_E_IO;
        }
        done += (size_t)w;
    }
    if (close(fd) != 0 || rename(tmp, path) != 0)
    {
        unlink(tmp);
        return CF_E_IO;
    }
    return CF_OK;
}

static int write_text(const char *path, const char *text)
{
    return cf_write_file(path, text, strlen(text), 0644);
}

/* mkdir that accepts an existing directory. */
static int ensure_dir(const char *path)
{
    struct stat st;

    if (mkdir(path, 0755) == 0)
    {
        return CF_OK;
    }
    if (errno == EEXIST && stat(path, &st) == 0 && S_ISDIR(st.st_mode))
    {
        return CF_OK;
    }
    return CF_E_IO;
}

/* Exclusive flock on the reader directory itself (no lock file is added to the device). */
static int lock_reader(const char *reader)
{
    char dir[CF_PATH_MAX];
    int fd;
    int rc = cf_reader_path(reader, dir, sizeof dir);

    if (rc != CF_OK)
    {
        return rc;
    }
    fd = open(dir, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    if (fd < 0)
    {
        return CF_E_NODEV;
    }
    while (flock(fd, LOCK_EX) != 0)
    {
        if (errno != EINTR)
        {
            close(fd);
            return CF_E_IO;
        }
    }
    return fd;
}

static void unlock_reader(int fd)
{
    if (fd >= 0)
    {
        flock(fd, LOCK_UN);
        close(fd);
    }
}

/* ------------------------------------------------------------------------------------------ */
/* ATR, serial                                                                                */
/* ------------------------------------------------------------------------------------------ */

static int hexval(int c)
{
    if (c >= '0' && c <= '9')
    {
        return c - '0';
    }
    if (c >= 'a' && c <= 'f')
    {
        return c - 'a' + 10;
    }
    if (c >= 'A' && c <= 'F')
    {
        return c - 'A' + 10;
    }
    return -1;
}

int cf_read_atr(const char *reader, uint8_t *atr, size_t atrsz, size_t *atrlen)
{
    char dir[CF_PATH_MAX];
    char path[CF_PATH_MAX];
    char *text;
    size_t len;
    size_t i;
    size_t n = 0;
    int hi = -1;
    int rc = cf_reader_path(reader, dir, sizeof dir);

    *atrlen = 0;
    if (rc != CF_OK)
    {
        return rc;
    }
    if (join(path, sizeof path, dir, "atr") != CF_OK)
    {
        return CF_E_ARG;
    }
    rc = cf_read_file(path, &text, &len);
    if (rc == CF_E_NODEV)
    {
        return CF_E_NOCARD;
    }
    if (rc != CF_OK)
    {
        return rc;
    }
    for (i = 0; i < len; i++)
    {
        int v;
        if (isspace((unsigned char)text[i]))
        {
            continue;
        }
        v = hexval((unsigned char)text[i]);
        if (v < 0)
        {
            free(text);
            return CF_E_DATA;
        }
        if (hi < 0)
        {
            hi = v;
            continue;
        }
        if (n >= atrsz)
        {
            free(text);
            return CF_E_DATA;
        }
        atr[n++] = (uint8_t)((hi << 4) | v);
        hi = -1;
    }
    free(text);
    if (hi >= 0 || n == 0)
    {
        return CF_E_DATA;
    }
    *atrlen = n;
    return CF_OK;
}

int cf_read_atr_text(const char *reader, uint8_t *out, int32_t *outSz)
{
    uint8_t atr[64];
    char text[200];
    size_t n;
    size_t i;
    size_t len;
    int rc;

    if (out == NULL || outSz == NULL)
    {
        return CF_E_ARG;
    }
    rc = cf_read_atr(reader, atr, sizeof atr, &n);
    if (rc != CF_OK)
    {
        return rc;
    }
    for (i = 0; i < n; i++)
    {
        snprintf(text + i * 3, 4, i + 1 < n ? "%02X " : "%02X", atr[i]);
    }
    len = strlen(text);
    if (*outSz < 0 || len > (size_t)*outSz)
    {
        *outSz = (int32_t)len;
        return CF_E_BUFFER;
    }
    memcpy(out, text, len);
    if (len < (size_t)*outSz)
    {
        out[len] = 0;
    }
    *outSz = (int32_t)len;
    return CF_OK;
}

int cf_read_serial(const char *reader, char *out, size_t outsz)
{
    char dir[CF_PATH_MAX];
    char path[CF_PATH_MAX];
    int rc = cf_card_present(reader);

    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_reader_path(reader, dir, sizeof dir);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (join(path, sizeof path, dir, "serial") != CF_OK)
    {
        return CF_E_ARG;
    }
    rc = cf_read_text(path, out, outsz);
    if (rc == CF_E_NODEV)
    {
        return CF_E_DATA;
    }
    if (rc == CF_OK && out[0] == '\0')
    {
        return CF_E_DATA;
    }
    return rc;
}

/* ------------------------------------------------------------------------------------------ */
/* PIN                                                                                        */
/* ------------------------------------------------------------------------------------------ */

/* Tries left from <reader>/tries (absent: 3). */
static int read_tries(const char *dir, int *tries)
{
    char path[CF_PATH_MAX];
    char text[32];
    char *end;
    long v;
    int rc;

    if (join(path, sizeof path, dir, "tries") != CF_OK)
    {
        return CF_E_ARG;
    }
    rc = cf_read_text(path, text, sizeof text);
    if (rc == CF_E_NODEV)
    {
        *tries = CF_DEFAULT_TRIES;
        return CF_OK;
    }
    if (rc != CF_OK)
    {
        return rc;
    }
    errno = 0;
    v = strtol(text, &end, 10);
    if (text[0] == '\0' || *end != '\0' || errno != 0 || v > 1000)
    {
        return CF_E_DATA;
    }
    *tries = v < 0 ? 0 : (int)v;
    return CF_OK;
}

static int write_tries(const char *dir, int tries)
{
    char path[CF_PATH_MAX];
    char text[32];

    if (join(path, sizeof path, dir, "tries") != CF_OK)
    {
        return CF_E_ARG;
    }
    snprintf(text, sizeof text, "%d\n", tries);
    return write_text(path, text);
}

int cf_need_pin(const char *reader, const char *pin)
{
    if (pin == NULL)
    {
        return CF_E_ARG;
    }
    return cf_check_pin(reader, pin, NULL);
}

int cf_check_pin(const char *reader, const char *pin, int32_t *retries)
{
    char dir[CF_PATH_MAX];
    char path[CF_PATH_MAX];
    char stored[256];
    int tries = 0;
    int lockfd;
    int rc;

    if (retries != NULL)
    {
        *retries = -1;
    }
    rc = cf_card_present(reader);
    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_reader_path(reader, dir, sizeof dir);
    if (rc != CF_OK)
    {
        return rc;
    }
    lockfd = lock_reader(reader);
    if (lockfd < 0)
    {
        return lockfd;
    }
    rc = read_tries(dir, &tries);
    if (rc != CF_OK)
    {
        goto done;
    }
    if (pin == NULL)
    {
        /* Count query: no try used. */
        if (retries != NULL)
        {
            *retries = tries;
        }
        rc = CF_OK;
        goto done;
    }
    if (tries <= 0)
    {
        if (retries != NULL)
        {
            *retries = 0;
        }
        rc = CF_PIN_BLOCKED;
        goto done;
    }
    if (join(path, sizeof path, dir, "pin") != CF_OK)
    {
        rc = CF_E_ARG;
        goto done;
    }
    rc = cf_read_text(path, stored, sizeof stored);
    if (rc != CF_OK)
    {
        /* A card without a PIN file is malformed. */
        if (rc == CF_E_NODEV)
        {
            rc = CF_E_DATA;
        }
        if (retries != NULL)
        {
            *retries = tries;
        }
        goto done;
    }
    if (strcmp(pin, stored) == 0)
    {
        if (tries != CF_DEFAULT_TRIES)
        {
            rc = write_tries(dir, CF_DEFAULT_TRIES);
            if (rc != CF_OK)
            {
                if (retries != NULL)
                {
                    *retries = tries;
                }
                goto done;
            }
        }
        if (retries != NULL)
        {
            *retries = CF_DEFAULT_TRIES;
        }
        rc = CF_OK;
    }
    else
    {
        tries--;
        rc = write_tries(dir, tries);
        if (rc == CF_OK)
        {
            rc = CF_WRONG_PIN;
        }
        else
        {
            tries++;
        }
        if (retries != NULL)
        {
            *retries = tries;
        }
    }
done:
    unlock_reader(lockfd);
    return rc;
}

/* ------------------------------------------------------------------------------------------ */
/* Containers                                                                                 */
/* ------------------------------------------------------------------------------------------ */

static int cmp_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The container names in a folder (sub-directories not starting with '.'), sorted. A missing
 * folder gives an empty list. *names is malloc'd, each name too. */
static int collect_containers(const char *folderPath, char ***names, size_t *count)
{
    DIR *d;
    struct dirent *e;
    char **list = NULL;
    size_t n = 0;
    size_t cap = 0;

    *names = NULL;
    *count = 0;
    d = opendir(folderPath);
    if (d == NULL)
    {
        return (errno == ENOENT) ? CF_OK : CF_E_IO;
    }
    while ((e = readdir(d)) != NULL)
    {
        char path[CF_PATH_MAX];
        struct stat st;

        if (e->d_name[0] == '.')
        {
            continue;
        }
        if (join(path, sizeof path, folderPath, e->d_name) != CF_OK ||
            stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        {
            continue;
        }
        if (n == cap)
        {
            size_t ncap = cap ? cap * 2 : 16;
            char **nl = realloc(list, ncap * sizeof *nl);
            if (nl == NULL)
            {
                break;
            }
            list = nl;
            cap = ncap;
        }
        list[n] = strdup(e->d_name);
        if (list[n] != NULL)
        {
            n++;
        }
    }
    closedir(d);
    if (n > 1)
    {
        qsort(list, n, sizeof *list, cmp_names);
    }
    *names = list;
    *count = n;
    return CF_OK;
}

static void free_names(char **names, size_t count)
{
    size_t i;

    for (i = 0; i < count; i++)
    {
        free(names[i]);
    }
    free(names);
}

int cf_list_containers(const char *reader, const char *folder, uint8_t *resp, uint32_t *respSz)
{
    char folderPath[CF_PATH_MAX];
    char **names;
    size_t count;
    size_t need = 0;
    size_t pos = 0;
    size_t i;
    int rc;

    if (respSz == NULL)
    {
        return CF_E_ARG;
    }
    rc = cf_card_present(reader);
    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_container_path(reader, folder, NULL, folderPath, sizeof folderPath);
    if (rc != CF_OK)
    {
        return rc;
    }
    rc = collect_containers(folderPath, &names, &count);
    if (rc != CF_OK)
    {
        return rc;
    }
    for (i = 0; i < count; i++)
    {
        need += strlen(names[i]) + 1;
    }
    if (need > *respSz || (resp == NULL && need > 0))
    {
        *respSz = (uint32_t)need;
        free_names(names, count);
        return CF_MORE_DATA;
    }
    for (i = 0; i < count; i++)
    {
        size_t l = strlen(names[i]) + 1;
        memcpy(resp + pos, names[i], l);
        pos += l;
    }
    *respSz = (uint32_t)need;
    free_names(names, count);
    return CF_OK;
}

static int rm_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st;
    (void)flag;
    (void)ftw;
    return remove(path);
}

/* Removes a container directory: renamed away first so that it disappears at once. */
static int remove_container_dir(const char *path)
{
    static unsigned counter;
    char gone[CF_PATH_MAX];
    const char *slash = strrchr(path, '/');
    int n;

    if (slash == NULL)
    {
        return CF_E_ARG;
    }
    n = snprintf(gone, sizeof gone, "%.*s/.deleted.%ld.%ld.%u", (int)(slash - path), path,
                 (long)getpid(), (long)syscall(SYS_gettid),
                 __atomic_add_fetch(&counter, 1, __ATOMIC_RELAXED));
    if (n < 0 || (size_t)n >= sizeof gone)
    {
        return CF_E_ARG;
    }
    if (rename(path, gone) != 0)
    {
        return (errno == ENOENT) ? CF_NOT_FOUND : CF_E_IO;
    }
    if (nftw(gone, rm_entry, 8, FTW_DEPTH | FTW_PHYS) != 0)
    {
        return CF_E_IO;
    }
    return CF_OK;
}

int cf_delete_container(const char *reader, const char *folder, const char *container)
{
    char path[CF_PATH_MAX];
    struct stat st;
    int rc = cf_card_present(reader);

    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_container_path(reader, folder, container, path, sizeof path);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return CF_NOT_FOUND;
    }
    return remove_container_dir(path);
}

int cf_delete_all(const char *reader, const char *folder)
{
    char folderPath[CF_PATH_MAX];
    char path[CF_PATH_MAX];
    char **names;
    size_t count;
    size_t i;
    int rc = cf_card_present(reader);

    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_container_path(reader, folder, NULL, folderPath, sizeof folderPath);
    if (rc != CF_OK)
    {
        return rc;
    }
    rc = collect_containers(folderPath, &names, &count);
    if (rc != CF_OK)
    {
        return rc;
    }
    for (i = 0; i < count && rc == CF_OK; i++)
    {
        rc = join(path, sizeof path, folderPath, names[i]);
        if (rc == CF_OK)
        {
            rc = remove_container_dir(path);
            if (rc == CF_NOT_FOUND)
            {
                rc = CF_OK;     /* removed meanwhile */
            }
        }
    }
    free_names(names, count);
    return rc;
}

/* Makes <reader>/<folder>/<container>/ (and the folder) when missing. */
static int make_container(const char *reader, const char *folder, const char *container,
                          char *path, size_t pathsz)
{
    char folderPath[CF_PATH_MAX];
    int rc = cf_container_path(reader, folder, NULL, folderPath, sizeof folderPath);

    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_container_path(reader, folder, container, path, pathsz);
    if (rc != CF_OK)
    {
        return rc;
    }
    rc = ensure_dir(folderPath);
    if (rc != CF_OK)
    {
        return rc;
    }
    return ensure_dir(path);
}

/* ------------------------------------------------------------------------------------------ */
/* Key pair and certificate request                                                           */
/* ------------------------------------------------------------------------------------------ */

static int parse_key_bits(const char *keySize, int *bits)
{
    const char *p = keySize;
    char *end;
    long v;

    if (p == NULL)
    {
        return CF_E_ARG;
    }
    while (isspace((unsigned char)*p))
    {
        p++;
    }
    if (!isdigit((unsigned char)*p))
    {
        return CF_E_ARG;
    }
    errno = 0;
    v = strtol(p, &end, 10);
    while (isspace((unsigned char)*end))
    {
        end++;
    }
    if (errno != 0 || *end != '\0' || v < CF_MIN_KEY_BITS || v > CF_MAX_KEY_BITS)
    {
        return CF_E_ARG;
    }
    *bits = (int)v;
    return CF_OK;
}

/* Attribute names the Windows/.NET X.500 string form uses that OpenSSL spells otherwise. */
static int attribute_nid(const char *name)
{
    static const struct
    {
        const char *alias;
        const char *sn;
    } aliases[] =
    {
        { "E", "emailAddress" }, { "EMAIL", "emailAddress" }, { "S", "ST" },
        { "STREET", "street" }, { "T", "title" }, { "G", "GN" }, { "GIVENNAME", "GN" },
        { "SERIALNUMBER", "serialNumber" }, { "DC", "DC" }, { "UID", "UID" },
        { "CN", "CN" }, { "O", "O" }, { "OU", "OU" }, { "C", "C" }, { "L", "L" },
        { "ST", "ST" }, { "SN", "SN" }, { "EMAILADDRESS", "emailAddress" },
    };
    size_t i;
    int nid;

    for (i = 0; i < sizeof aliases / sizeof aliases[0]; i++)
    {
        if (strcasecmp(name, aliases[i].alias) == 0)
        {
            return OBJ_sn2nid(aliases[i].sn);
        }
    }
    nid = OBJ_txt2nid(name);
    return nid;
}

static void trim_in_place(char *s)
{
    size_t len = strlen(s);
    size_t start = 0;

    while (len > 0 && isspace((unsigned char)s[len - 1]))
    {
        s[--len] = '\0';
    }
    while (isspace((unsigned char)s[start]))
    {
        start++;
    }
    if (start > 0)
    {
        memmove(s, s + start, len - start + 1);
    }
}

/* Splits a distinguished name into "type=value" parts. The comma form ("CN=a, O=b", RFC 4514 /
 * Windows order, most specific first) also takes ';' as separator, '\' escapes and "quoted"
 * values ("" inside quotes is a quote); the slash form ("/CN=a/O=b", OpenSSL order) takes '\'
 * escapes. Text without '=' is a bare common name. The resulting X509_NAME is in DER order (the
 * comma form reversed), so that printing it in RFC 2253 / .NET Subject order gives back the
 * caller's text. */
static X509_NAME *parse_dn(const char *cdn)
{
    X509_NAME *name = NULL;
    char **types = NULL;
    char **values = NULL;
    size_t count = 0;
    size_t cap = 0;
    int slashForm;
    const char *p;
    char *buf = NULL;
    size_t i;
    int ok = 0;

    if (cdn == NULL)
    {
        return NULL;
    }
    while (isspace((unsigned char)*cdn))
    {
        cdn++;
    }
    if (*cdn == '\0')
    {
        return NULL;
    }
    name = X509_NAME_new();
    if (name == NULL)
    {
        return NULL;
    }
    if (strchr(cdn, '=') == NULL)
    {
        buf = strdup(cdn);
        if (buf == NULL)
        {
            goto out;
        }
        trim_in_place(buf);
        if (X509_NAME_add_entry_by_NID(name, NID_commonName, MBSTRING_UTF8,
                                       (const unsigned char *)buf, -1, -1, 0) == 1)
        {
            ok = 1;
        }
        goto out;
    }

    slashForm = (*cdn == '/');
    p = slashForm ? cdn + 1 : cdn;
    buf = malloc(strlen(cdn) + 1);
    if (buf == NULL)
    {
        goto out;
    }
    while (*p != '\0')
    {
        size_t n = 0;
        int quoted = 0;
        char *eq;

        /* One component into buf, unescaped. */
        while (*p != '\0')
        {
            if (*p == '\\' && p[1] != '\0')
            {
                buf[n++] = p[1];
                p += 2;
                continue;
            }
            if (!slashForm && *p == '"')
            {
                if (quoted && p[1] == '"')
                {
                    buf[n++] = '"';     /* "" inside quotes: a quote */
                    p += 2;
                    continue;
                }
                quoted = !quoted;
                p++;
                continue;
            }
            if (!quoted && (slashForm ? (*p == '/') : (*p == ',' || *p == ';')))
            {
                break;
            }
            buf[n++] = *p++;
        }
        buf[n] = '\0';
        if (*p != '\0')
        {
            p++;
        }
        trim_in_place(buf);
        if (buf[0] == '\0')
        {
            continue;
        }
        eq = strchr(buf, '=');
        if (eq == NULL || eq == buf)
        {
            goto out;
        }
        *eq = '\0';
        if (count == cap)
        {
            size_t ncap = cap ? cap * 2 : 8;
            char **nt = realloc(types, ncap * sizeof *nt);
            char **nv;
            if (nt == NULL)
            {
                goto out;
            }
            types = nt;
            nv = realloc(values, ncap * sizeof *nv);
            if (nv == NULL)
            {
                goto out;
            }
            values = nv;
            cap = ncap;
        }
        types[count] = strdup(buf);
        values[count] = strdup(eq + 1);
        if (types[count] == NULL || values[count] == NULL)
        {
            free(types[count]);
            free(values[count]);
            goto out;
        }
        trim_in_place(types[count]);
        trim_in_place(values[count]);
        count++;
    }
    if (count == 0)
    {
        goto out;
    }
    for (i = 0; i < count; i++)
    {
        size_t k = slashForm ? i : count - 1 - i;
        int nid = attribute_nid(types[k]);
        if (nid == NID_undef || values[k][0] == '\0')
        {
            goto out;
        }
        if (X509_NAME_add_entry_by_NID(name, nid, MBSTRING_UTF8,
                                       (const unsigned char *)values[k], -1, -1, 0) != 1)
        {
            goto out;
        }
    }
    ok = 1;
out:
    for (i = 0; i < count; i++)
    {
        free(types[i]);
        free(values[i]);
    }
    free(types);
    free(values);
    free(buf);
    if (!ok)
    {
        X509_NAME_free(name);
        return NULL;
    }
    return name;
}

static char *base64_encode(const unsigned char *der, int len)
{
    size_t outlen = 4 * (((size_t)len + 2) / 3) + 1;
    char *out = malloc(outlen);

    if (out == NULL)
    {
        return NULL;
    }
    EVP_EncodeBlock((unsigned char *)out, der, len);
    return out;
}

int cf_create_key_pair(const char *reader, const char *folder, const char *container,
                       const char *cdn, const char *keySize, char **b64)
{
    char path[CF_PATH_MAX];
    char file[CF_PATH_MAX];
    X509_NAME *subject = NULL;
    EVP_PKEY *key = NULL;
    X509_REQ *req = NULL;
    BIO *pem = NULL;
    unsigned char *der = NULL;
    char *pemData;
    long pemLen;
    int derLen;
    int bits = 0;
    int rc;

    *b64 = NULL;
    rc = cf_card_present(reader);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (!valid_container(container) || parse_key_bits(keySize, &bits) != CF_OK)
    {
        return CF_E_ARG;
    }
    subject = parse_dn(cdn);
    if (subject == NULL)
    {
        return CF_E_ARG;
    }

    rc = CF_E_CRYPTO;
    key = EVP_RSA_gen((unsigned int)bits);
    if (key == NULL)
    {
        goto out;
    }
    req = X509_REQ_new();
    if (req == NULL ||
        X509_REQ_set_version(req, 0) != 1 ||
        X509_REQ_set_subject_name(req, subject) != 1 ||
        X509_REQ_set_pubkey(req, key) != 1 ||
        X509_REQ_sign(req, key, EVP_sha256()) <= 0)
    {
        goto out;
    }
    derLen = i2d_X509_REQ(req, &der);
    if (derLen <= 0)
    {
        goto out;
    }
    pem = BIO_new(BIO_s_mem());
    if (pem == NULL || PEM_write_bio_PrivateKey(pem, key, NULL, NULL, 0, NULL, NULL) != 1)
    {
        goto out;
    }
    pemLen = BIO_get_mem_data(pem, &pemData);
    if (pemLen <= 0)
    {
        goto out;
    }

    /* Everything made: now store the key, and drop a certificate of an earlier key. */
    rc = make_container(reader, folder, container, path, sizeof path);
    if (rc != CF_OK)
    {
        goto out;
    }
    if (join(file, sizeof file, path, "key.pem") != CF_OK)
    {
        rc = CF_E_ARG;
        goto out;
    }
    rc = cf_write_file(file, pemData, (size_t)pemLen, 0600);
    if (rc != CF_OK)
    {
        goto out;
    }
    if (join(file, sizeof file, path, "cert") == CF_OK && unlink(file) != 0 && errno != ENOENT)
    {
        rc = CF_E_IO;
        goto out;
    }
    *b64 = base64_encode(der, derLen);
    rc = (*b64 != NULL) ? CF_OK : CF_E_IO;
out:
    OPENSSL_free(der);
    BIO_free(pem);
    X509_REQ_free(req);
    EVP_PKEY_free(key);
    X509_NAME_free(subject);
    return rc;
}

/* ------------------------------------------------------------------------------------------ */
/* Certificates                                                                               */
/* ------------------------------------------------------------------------------------------ */

/* The subject in the one-line form .NET's X509Certificate.Subject shows (Windows CertNameToStr
 * X.500 form, as Mono prints it too): attributes in reverse DER order joined by ", ", short names
 * CN, OU, O, C, L, S, E, STREET, T, G, SN, SERIALNUMBER, DC, UID, I (others OID.<dotted>),
 * the members of a multi-valued RDN joined by " + ", values holding , + = " \ < > # ; or a
 * line break, or starting/ending with a space, in double quotes with quotes doubled. E.g. "CN=Cert User, OU="Unit, Two", O=Acme, C=US". malloc'd. */
static char *format_subject(X509_NAME *name)
{
    static const struct
    {
        int nid;
        const char *label;
    } labels[] =
    {
        { NID_commonName, "CN" }, { NID_organizationalUnitName, "OU" },
        { NID_organizationName, "O" }, { NID_countryName, "C" }, { NID_localityName, "L" },
        { NID_stateOrProvinceName, "S" }, { NID_pkcs9_emailAddress, "E" },
        { NID_streetAddress, "STREET" }, { NID_title, "T" }, { NID_givenName, "G" },
        { NID_surname, "SN" }, { NID_serialNumber, "SERIALNUMBER" },
        { NID_domainComponent, "DC" }, { NID_userId, "UID" }, { NID_initials, "I" },
    };
    BIO *bio = BIO_new(BIO_s_mem());
    char *out = NULL;
    char *data;
    long len;
    int count = X509_NAME_entry_count(name);
    int *order = NULL;
    int n = 0;
    int idx;
    int i;
    int j;

    if (bio == NULL)
    {
        return NULL;
    }
    /* Entries in print order: RDNs last to first, the members of one RDN in their order. */
    order = malloc(sizeof *order * (size_t)(count > 0 ? count : 1));
    if (order == NULL)
    {
        goto fail;
    }
    for (i = count - 1; i >= 0; i--)
    {
        int first = i;
        while (first > 0 && X509_NAME_ENTRY_set(X509_NAME_get_entry(name, first - 1)) ==
                            X509_NAME_ENTRY_set(X509_NAME_get_entry(name, i)))
        {
            first--;
        }
        for (j = first; j <= i; j++)
        {
            order[n++] = j;
        }
        i = first;
    }
    for (idx = 0; idx < n; idx++)
    {
        X509_NAME_ENTRY *e = X509_NAME_get_entry(name, order[idx]);
        ASN1_OBJECT *obj = X509_NAME_ENTRY_get_object(e);
        unsigned char *value = NULL;
        int vlen = ASN1_STRING_to_UTF8(&value, X509_NAME_ENTRY_get_data(e));
        int nid = OBJ_obj2nid(obj);
        const char *label = NULL;
        char oid[128];
        int quote = 0;
        size_t k;

        if (vlen < 0)
        {
            goto fail;
        }
        for (k = 0; k < sizeof labels / sizeof labels[0]; k++)
        {
            if (labels[k].nid == nid)
            {
                label = labels[k].label;
            }
        }
        if (label == NULL)
        {
            memcpy(oid, "OID.", 4);
            if (OBJ_obj2txt(oid + 4, (int)sizeof oid - 4, obj, 1) <= 0)
            {
                OPENSSL_free(value);
                goto fail;
            }
            label = oid;
        }
        quote = (vlen == 0 || value[0] == ' ' || value[vlen - 1] == ' ');
        for (j = 0; j < vlen && !quote; j++)
        {
            quote = (strchr(",+=\"\\<>#;\r\n", value[j]) != NULL);
        }
        BIO_printf(bio, "%s%s=%s", idx == 0 ? "" :
                   (X509_NAME_ENTRY_set(e) == X509_NAME_ENTRY_set(
                        X509_NAME_get_entry(name, order[idx - 1])) ? " + " : ", "),
                   label, quote ? "\"" : "");
        for (j = 0; j < vlen; j++)
        {
            if (quote && value[j] == '"')
            {
                BIO_write(bio, "\"", 1);
            }
            BIO_write(bio, value + j, 1);
        }
        if (quote)
        {
            BIO_write(bio, "\"", 1);
        }
        OPENSSL_free(value);
    }
    len = BIO_get_mem_data(bio, &data);
    if (len >= 0)
    {
        out = malloc((size_t)len + 1);
        if (out != NULL)
        {
            memcpy(out, data, (size_t)len);
            out[len] = '\0';
        }
    }
fail:
    free(order);
    BIO_free(bio);
    return out;
}

/* A certificate from PEM text or Base64 DER text (white space allowed), NULL otherwise. */
static X509 *parse_cert_text(const char *text)
{
    X509 *cert = NULL;

    if (text == NULL)
    {
        return NULL;
    }
    if (strstr(text, "-----BEGIN") != NULL)
    {
        BIO *bio = BIO_new_mem_buf(text, -1);
        if (bio != NULL)
        {
            cert = PEM_read_bio_X509(bio, NULL, NULL, NULL);
            BIO_free(bio);
        }
        return cert;
    }
    else
    {
        size_t len = strlen(text);
        char *clean = malloc(len + 1);
        unsigned char *der;
        const unsigned char *p;
        size_t n = 0;
        size_t i;
        int decoded;

        if (clean == NULL)
        {
            return NULL;
        }
        for (i = 0; i < len; i++)
        {
            unsigned char c = (unsigned char)text[i];
            if (isspace(c))
            {
                continue;
            }
            if (!(isalnum(c) || c == '+' || c == '/' || c == '='))
            {
                free(clean);
                return NULL;
            }
            clean[n++] = (char)c;
        }
        clean[n] = '\0';
        if (n == 0 || n % 4 != 0)
        {
            free(clean);
            return NULL;
        }
        der = malloc(n / 4 * 3 + 1);
        if (der == NULL)
        {
            free(clean);
            return NULL;
        }
        decoded = EVP_DecodeBlock(der, (const unsigned char *)clean, (int)n);
        if (decoded > 0)
        {
            /* EVP_DecodeBlock counts the padding as zero bytes. */
            if (clean[n - 1] == '=')
            {
                decoded--;
            }
            if (clean[n - 2] == '=')
            {
                decoded--;
            }
            p = der;
            cert = d2i_X509(NULL, &p, decoded);
        }
        free(der);
        free(clean);
        return cert;
    }
}

int cf_import_certificate(const char *reader, const char *folder, const char *container,
                          const char *certData)
{
    char path[CF_PATH_MAX];
    char file[CF_PATH_MAX];
    X509 *cert;
    int rc = cf_card_present(reader);

    if (rc != CF_OK)
    {
        return rc;
    }
    if (!valid_container(container))
    {
        return CF_E_ARG;
    }
    cert = parse_cert_text(certData);
    if (cert == NULL)
    {
        return CF_E_ARG;
    }
    X509_free(cert);
    rc = make_container(reader, folder, container, path, sizeof path);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (join(file, sizeof file, path, "cert") != CF_OK)
    {
        return CF_E_ARG;
    }
    return cf_write_file(file, certData, strlen(certData), 0644);
}

int cf_get_certificate(const char *reader, const char *folder, const char *container,
                       uint8_t *cert, uint32_t *certSz, uint8_t *subj, uint32_t *subjSz)
{
    char path[CF_PATH_MAX];
    char file[CF_PATH_MAX];
    struct stat st;
    char *text = NULL;
    size_t textLen;
    X509 *x = NULL;
    unsigned char *der = NULL;
    int derLen;
    char *name = NULL;
    long nameLen;
    int rc;

    if (cert == NULL || certSz == NULL || subj == NULL || subjSz == NULL)
    {
        return CF_E_ARG;
    }
    rc = cf_card_present(reader);
    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_container_path(reader, folder, container, path, sizeof path);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return CF_NOT_FOUND;
    }
    if (join(file, sizeof file, path, "cert") != CF_OK)
    {
        return CF_E_ARG;
    }
    rc = cf_read_file(file, &text, &textLen);
    if (rc == CF_E_NODEV)
    {
        return CF_NO_CERT;
    }
    if (rc != CF_OK)
    {
        return rc;
    }
    x = parse_cert_text(text);
    free(text);
    if (x == NULL)
    {
        return CF_E_DATA;
    }
    rc = CF_E_CRYPTO;
    derLen = i2d_X509(x, &der);
    if (derLen <= 0)
    {
        goto out;
    }
    name = format_subject(X509_get_subject_name(x));
    if (name == NULL)
    {
        goto out;
    }
    nameLen = (long)strlen(name);
    if ((uint32_t)derLen > *certSz || (uint32_t)nameLen > *subjSz)
    {
        *certSz = (uint32_t)derLen;
        *subjSz = (uint32_t)nameLen;
        rc = CF_E_BUFFER;
        goto out;
    }
    memcpy(cert, der, (size_t)derLen);
    memcpy(subj, name, (size_t)nameLen);
    if ((uint32_t)nameLen < *subjSz)
    {
        subj[nameLen] = '\0';
    }
    *certSz = (uint32_t)derLen;
    *subjSz = (uint32_t)nameLen;
    rc = CF_OK;
out:
    free(name);
    OPENSSL_free(der);
    X509_free(x);
    return rc;
}

/* ------------------------------------------------------------------------------------------ */
/* Content check, results, log                                                                */
/* ------------------------------------------------------------------------------------------ */

static int readable_if_present(const char *dir, const char *name)
{
    char path[CF_PATH_MAX];
    char text[256];
    int rc;

    if (join(path, sizeof path, dir, name) != CF_OK)
    {
        return 0;
    }
    rc = cf_read_text(path, text, sizeof text);
    return rc == CF_OK || rc == CF_E_NODEV;
}

static int listable_if_present(const char *dir, const char *name)
{
    char path[CF_PATH_MAX];
    struct stat st;
    DIR *d;

    if (join(path, sizeof path, dir, name) != CF_OK)
    {
        return 0;
    }
    if (stat(path, &st) != 0)
    {
        return errno == ENOENT;
    }
    if (!S_ISDIR(st.st_mode))
    {
        return 0;
    }
    d = opendir(path);
    if (d == NULL)
    {
        return 0;
    }
    closedir(d);
    return 1;
}

int cf_check_content(const char *reader)
{
    char dir[CF_PATH_MAX];
    uint8_t atr[64];
    size_t atrLen;
    int tries;
    int rc = cf_read_atr(reader, atr, sizeof atr, &atrLen);

    if (rc == CF_E_DATA || rc == CF_E_IO)
    {
        return 1;
    }
    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_reader_path(reader, dir, sizeof dir);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (!readable_if_present(dir, "serial") || !readable_if_present(dir, "pin") ||
        read_tries(dir, &tries) != CF_OK ||
        !listable_if_present(dir, CF_CONTAINERS) || !listable_if_present(dir, CF_CONTAINERS_AGILE))
    {
        return 1;
    }
    return CF_OK;
}

char *cf_keep_result(char *s)
{
    static __thread char *kept;

    free(kept);
    kept = s;
    return s;
}

void cf_log(const char *logPath, const char *lib, const char *fmt, ...)
{
    char dir[CF_PATH_MAX];
    const char *slash;
    struct stat st;
    FILE *f;
    va_list ap;
    time_t now;
    struct tm tmv;
    char stamp[32];

    if (logPath == NULL || logPath[0] != '/' || strlen(logPath) >= sizeof dir)
    {
        return;
    }
    slash = strrchr(logPath, '/');
    snprintf(dir, sizeof dir, "%.*s", slash == logPath ? 1 : (int)(slash - logPath), logPath);
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return;
    }
    f = fopen(logPath, "a");
    if (f == NULL)
    {
        return;
    }
    now = time(NULL);
    localtime_r(&now, &tmv);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &tmv);
    fprintf(f, "%s [%s] ", stamp, lib);
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}
