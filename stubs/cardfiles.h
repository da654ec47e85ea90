/*
 * cardfiles.h - the virtual smart card shared by the vendor middleware stand-ins
 * (gemalto.c -> smartcardaccess32/64.dll, oberthur.c -> otsmartcardaccess32/64.dll).
 *
 * Not a stand-in by itself: this is the card, kept on disk under $SCARD_STUB_DIR as described
 * in LAYOUT.txt, so that every stand-in, test and example process sees the same device:
 *
 *   <root>/<reader>/atr              card present (hex text "3B 7D 94 ...")
 *   <root>/<reader>/serial, pin, tries
 *   <root>/<reader>/<folder>/<name>/key.pem, cert     key containers
 *   <root>/ot_version, atr_mode, enrollment_mode     middleware-wide settings
 *
 * Every function here is hidden (not exported from the libraries), so each library exports
 * exactly its vendor's entry points.
 */
#ifndef CARDFILES_H
#define CARDFILES_H

#include <stddef.h>
#include <stdint.h>

#pragma GCC visibility push(hidden)

/* Result codes, the convention the C# bindings read: 0 ok, > 0 the card refused, < 0 the
 * library failed. */
#define CF_OK               0
#define CF_WRONG_PIN        1   /* PIN verified wrong; one try less */
#define CF_PIN_BLOCKED      2   /* no tries left; even the right PIN is refused */
#define CF_NOT_FOUND        3   /* no such key container */
#define CF_NO_CERT          4   /* the container holds no certificate */
#define CF_MORE_DATA        1   /* EnumerateKeyContainers only: buffer too small, size written */

#define CF_E_ARG           -1   /* bad argument (NULL, bad name, bad option, bad key size) */
#define CF_E_NODEV         -2   /* SCARD_STUB_DIR unset or no such reader directory */
#define CF_E_NOCARD        -3   /* the reader holds no card (no atr file) */
#define CF_E_IO            -4   /* a card file could not be read or written */
#define CF_E_CRYPTO        -5   /* OpenSSL failed (key generation, request, certificate) */
#define CF_E_BUFFER        -6   /* caller's buffer too small (required size written back) */
#define CF_E_DATA          -7   /* a card or setting file holds malformed data */

#define CF_DEFAULT_TRIES    3
#define CF_PATH_MAX         4096

/* Folder names of key containers inside a reader directory. */
#define CF_CONTAINERS        "containers"
#define CF_CONTAINERS_AGILE  "containers.agile"

/* $SCARD_STUB_DIR/<name> (name may be NULL for the root itself). name must be one path
 * component. Returns CF_OK, CF_E_NODEV (variable unset) or CF_E_ARG. */
int cf_root_path(const char *name, char *out, size_t outsz);

/* $SCARD_STUB_DIR/<reader>: CF_OK when it is a directory, CF_E_NODEV otherwise, CF_E_ARG for a
 * NULL/empty name or one holding '/' or "." / "..". */
int cf_reader_path(const char *reader, char *out, size_t outsz);

/* Checks the reader exists and holds a card: CF_OK, CF_E_NOCARD, CF_E_NODEV, CF_E_ARG. */
int cf_card_present(const char *reader);

/* Whole-file read into a malloc'd NUL-terminated buffer (*len without the NUL). CF_OK,
 * CF_E_NODEV for a missing file (errno ENOENT), CF_E_IO otherwise. */
int cf_read_file(const char *path, char **data, size_t *len);

/* Reads a small text file, trims leading/trailing white space. Same codes as cf_read_file. */
int cf_read_text(const char *path, char *out, size_t outsz);

/* Writes a file atomically: a temporary beside it, then rename. CF_OK or CF_E_IO. */
int cf_write_file(const char *path, const void *data, size_t len, int mode);

/* The card's ATR, parsed from <reader>/atr hex text (spaces optional). CF_OK, CF_E_NOCARD,
 * CF_E_NODEV, CF_E_ARG, CF_E_DATA (odd digits, non-hex, empty, > 33 bytes). */
int cf_read_atr(const char *reader, uint8_t *atr, size_t atrsz, size_t *atrlen);

/* The ATR as "3B 7D 94 ..." (upper case, single spaces), the form SCardAttribs.ATRString uses,
 * into the caller's buffer: *outSz in the capacity, out the length without a NUL (CF_E_BUFFER
 * with the needed length when too small). */
int cf_read_atr_text(const char *reader, uint8_t *out, int32_t *outSz);

/* The serial number text (trimmed). CF_E_DATA when the card has no serial file or it is empty. */
int cf_read_serial(const char *reader, char *out, size_t outsz);

/* PIN check with the try counter, done under a lock on the reader directory.
 * pin NULL: count query, uses no try. Otherwise: 0 tries left -> CF_PIN_BLOCKED (even the right
 * PIN); wrong PIN -> CF_WRONG_PIN and one try less; right PIN -> CF_OK and tries reset to 3.
 * *retries (if not NULL) gets the tries left whenever the card was reached, -1 otherwise. */
int cf_check_pin(const char *reader, const char *pin, int32_t *retries);

/* The right PIN that the calls changing the card need: CF_E_ARG for a NULL PIN, otherwise as
 * cf_check_pin. */
int cf_need_pin(const char *reader, const char *pin);

/* <reader>/<folder>/<container> (container may be NULL for the folder itself). */
int cf_container_path(const char *reader, const char *folder, const char *container,
                      char *out, size_t outsz);

/* Lists the container names of a folder, sorted, NUL-separated ("A\0BC\0", size 5).
 * *respSz in: capacity of resp; out: bytes used, or the size needed with CF_MORE_DATA.
 * A missing folder is an empty list. */
int cf_list_containers(const char *reader, const char *folder, uint8_t *resp, uint32_t *respSz);

/* Deletes one container: CF_OK, CF_NOT_FOUND, errors. */
int cf_delete_container(const char *reader, const char *folder, const char *container);

/* Deletes every container of the folder: CF_OK or errors. */
int cf_delete_all(const char *reader, const char *folder);

/* Makes an RSA key of keySize bits (decimal text, e.g. "2048"; 512..8192) stored as key.pem in
 * the container (created; an old certificate there is removed as it no longer matches), and a
 * SHA-256 signed PKCS#10 request for the subject CDN ("CN=a,O=b", "CN=a, O=b", "/CN=a/O=b";
 * plain text without '=' is taken as the CN). On CF_OK *b64 is a malloc'd Base64 text of the DER
 * request, no header, no line breaks. */
int cf_create_key_pair(const char *reader, const char *folder, const char *container,
                       const char *cdn, const char *keySize, char **b64);

/* Stores certificate text (PEM or Base64 DER; checked to parse as X.509) as the container's
 * cert file, creating the container folder if needed. CF_OK, CF_E_ARG (not a certificate), ... */
int cf_import_certificate(const char *reader, const char *folder, const char *container,
                          const char *certData);

/* Reads the container's certificate: DER into cert (*certSz in capacity / out length) and the
 * subject, one line "CN=x, O=y, C=z" (the .NET X509Certificate.Subject form), into subj
 * (*subjSz in capacity / out length without NUL; a NUL is added when it fits). Too small
 * buffers -> CF_E_BUFFER with both required sizes written back. */
int cf_get_certificate(const char *reader, const char *folder, const char *container,
                       uint8_t *cert, uint32_t *certSz, uint8_t *subj, uint32_t *subjSz);

/* Checks the card's files are present and readable (atr parses, serial/pin/tries readable when
 * present, the container folders listable). CF_OK, 1 when content is invalid, errors. */
int cf_check_content(const char *reader);

/* Returns a string kept by the library for the calling thread until its next call (the managed
 * side reads it at once and never frees it). Takes ownership of s (malloc'd); NULL stays NULL. */
char *cf_keep_result(char *s);

/* Appends one line to a log file if the path is absolute and its folder exists (log paths from
 * the configuration are often Windows paths: those are ignored). */
void cf_log(const char *logPath, const char *lib, const char *fmt, ...)
    __attribute__((format(printf, 3, 4)));

#pragma GCC visibility pop

#endif /* CARDFILES_H */
