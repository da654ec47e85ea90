/*
 * oberthur.c - stand-in for the Oberthur middleware library otsmartcardaccess64.dll /
 * otsmartcardaccess32.dll (both built from this file), as bound by SelleMex's
 * OberthurSCard32Dll, OberthurSCard64Dll and OberthurSmartCardDLLAccess.
 *
 * It works on the virtual card under $SCARD_STUB_DIR (LAYOUT.txt, cardfiles.h). Middleware-wide
 * settings are root files: ot_version ("MAJOR.MINOR.BUILD", absent: not installed), atr_mode
 * (PIVMINIDRIVER | GEMSAFE, absent: PIVMINIDRIVER) and enrollment_mode (AGILE | COMPATIBILITY,
 * absent: COMPATIBILITY). Key containers live in <reader>/containers in COMPATIBILITY mode and
 * in <reader>/containers.agile in AGILE mode, the mode read at each call.
 *
 * Exports exactly the seventeen entry points the C# binds, cdecl, ANSI strings; BOOL results
 * are 32-bit ints; a returned char* stays owned by the library (valid on the calling thread
 * until its next call); text written into a caller's buffer reports its length without the NUL.
 *
 * Return codes (int results): 0 ok; > 0 the card refused: 1 wrong PIN (one try less), 2 PIN
 * blocked, 3 no such container, 4 no certificate in the container; EnumerateKeyContainers: 1
 * buffer too small (required size in *respSz); < 0 library error: -1 bad argument or option,
 * -2 no SCARD_STUB_DIR / no such reader, -3 no card, -4 I/O, -5 OpenSSL, -6 buffer too small
 * (required sizes written back), -7 malformed card or setting file.
 * OTMiddlewareDetection has its own: 0 ok, -1 bad option, 1 error.
 *
 * PINs: ValidateSmartCardPIN option 1 only reads the try counter (the PIN is ignored), option 2
 * verifies the PIN. The writing calls (DeleteByContainer, DeleteAll, CreateKeyPair,
 * sCardImportCertificate) need the right PIN and verify it the same way (a wrong PIN costs a
 * try); GetCertificateByContainer verifies the PIN only when one is given.
 *
 * OTCheckCardContentValidity: 0 when the card is present and its files are readable (atr parses,
 * serial/pin/tries readable when present, tries a number, the container folders listable);
 * 1 when some of them are not; < 0 when there is no reader or no card.
 * OTCheckCardContentAndCacheClear: the same check, then the PIN is verified (NULL: -1; wrong: 1,
 * blocked: 2, as ValidateSmartCardPIN); after a right PIN the cache is cleared and 0 returned.
 * The stand-in keeps no cache (all state is on disk), so clearing is a no-op.
 *
 * Log paths may be NULL; an absolute path whose folder exists gets one line per call (never
 * the PIN).
 */
#include "cardfiles.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define LIB "otsmartcardaccess"

#define ATR_MODE_OT       "PIVMINIDRIVER"
#define ATR_MODE_GEM      "GEMSAFE"
#define ENROLL_AGILE      "AGILE"
#define ENROLL_COMPAT     "COMPATIBILITY"

/* Option values of SelleMex.OTMiddlewareDetection (SmartCardMiddlewareEnums.cs), UNKNOWN
 * (-99) excluded: OT520SR5, OT520SR1, ALL_MAX/ANY, OT64_520SR1, OT64_520SR5, OT64_520SR5_ADMIN,
 * OT32_520SR5, OT32_520SR5_ADMIN. */
static const uint32_t validMwOptions[] = { 1, 2, 0x400, 2001, 3001, 3002, 3003, 3004 };

static const char *nz(const char *s)
{
    return s ? s : "(null)";
}

/* Reads a root setting: absent -> dflt; must be one of the two values. */
static int read_setting(const char *file, const char *dflt, const char *v1, const char *v2,
                        char *out, size_t outsz)
{
    char path[CF_PATH_MAX];
    int rc = cf_root_path(file, path, sizeof path);

    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_read_text(path, out, outsz);
    if (rc == CF_E_NODEV)
    {
        if (strlen(dflt) >= outsz)
        {
            return CF_E_ARG;
        }
        strcpy(out, dflt);
        return CF_OK;
    }
    if (rc != CF_OK)
    {
        return rc;
    }
    if (strcmp(out, v1) != 0 && strcmp(out, v2) != 0)
    {
        return CF_E_DATA;
    }
    return CF_OK;
}

static int write_setting(const char *file, const char *value, const char *v1, const char *v2)
{
    char path[CF_PATH_MAX];
    int rc;

    if (value == NULL || (strcmp(value, v1) != 0 && strcmp(value, v2) != 0))
    {
        return CF_E_ARG;
    }
    rc = cf_root_path(file, path, sizeof path);
    if (rc != CF_OK)
    {
        return rc;
    }
    return cf_write_file(path, value, strlen(value), 0644);
}

/* Copies a setting into a caller's buffer, length without the NUL. */
static int copy_out(const char *text, uint8_t *resp, uint32_t *respSz)
{
    size_t len = strlen(text);

    if (resp == NULL || respSz == NULL)
    {
        return CF_E_ARG;
    }
    if (len > *respSz)
    {
        *respSz = (uint32_t)len;
        return CF_E_BUFFER;
    }
    memcpy(resp, text, len);
    if (len < *respSz)
    {
        resp[len] = 0;
    }
    *respSz = (uint32_t)len;
    return CF_OK;
}

/* The container folder of the current enrollment mode. */
static int active_folder(const char **folder)
{
    char mode[64];
    int rc = read_setting("enrollment_mode", ENROLL_COMPAT, ENROLL_AGILE, ENROLL_COMPAT,
                          mode, sizeof mode);

    if (rc != CF_OK)
    {
        return rc;
    }
    *folder = strcmp(mode, ENROLL_AGILE) == 0 ? CF_CONTAINERS_AGILE : CF_CONTAINERS;
    return CF_OK;
}

/* ot_version "MAJOR.MINOR.BUILD": CF_OK, CF_E_NODEV (absent / no root), CF_E_DATA, CF_E_IO. */
static int read_ot_version(int *major, int *minor, int *build)
{
    char path[CF_PATH_MAX];
    char text[64];
    char extra;
    int rc = cf_root_path("ot_version", path, sizeof path);

    if (rc != CF_OK)
    {
        return rc;
    }
    rc = cf_read_text(path, text, sizeof text);
    if (rc != CF_OK)
    {
        return rc;
    }
    if (sscanf(text, "%d.%d.%d%c", major, minor, build, &extra) != 3 ||
        *major < 0 || *minor < 0 || *build < 0)
    {
        return CF_E_DATA;
    }
    return CF_OK;
}

/* What every call that changes the card needs first: the card, the container folder of the
 * current enrollment mode, and the right PIN. */
static int open_for_write(const char *reader, const char *pin, const char **folder)
{
    int rc = cf_card_present(reader);

    if (rc == CF_OK)
    {
        rc = active_folder(folder);
    }
    if (rc == CF_OK)
    {
        rc = cf_need_pin(reader, pin);
    }
    return rc;
}

EXPORT int32_t ValidateSmartCardPIN(const char *reader, uint32_t options, const char *pin,
                                    int32_t *retries, const char *log)
{
    int32_t left = -1;
    int rc;

    if (options == 1)
    {
        rc = cf_check_pin(reader, NULL, &left);
    }
    else if (options == 2 && pin != NULL)
    {
        rc = cf_check_pin(reader, pin, &left);
    }
    else
    {
        rc = CF_E_ARG;
    }
    if (retries != NULL)
    {
        *retries = left;
    }
    cf_log(log, LIB, "ValidateSmartCardPIN(%s, option %u) = %d, retries %d", nz(reader),
           options, rc, left);
    return rc;
}

/* BOOL: the series-8 ATR mode text, "PIVMINIDRIVER" or "GEMSAFE". */
EXPORT int32_t GetATRMiddlewareDetection(uint8_t *resp, uint32_t *respSz, const char *log)
{
    char mode[64];
    int rc = read_setting("atr_mode", ATR_MODE_OT, ATR_MODE_OT, ATR_MODE_GEM, mode, sizeof mode);

    if (rc == CF_OK)
    {
        rc = copy_out(mode, resp, respSz);
    }
    cf_log(log, LIB, "GetATRMiddlewareDetection() = %d", rc);
    return rc == CF_OK;
}

EXPORT char *sCardGetSerialNumber(const char *reader, const char *log)
{
    char serial[256];
    int rc = cf_read_serial(reader, serial, sizeof serial);

    cf_log(log, LIB, "sCardGetSerialNumber(%s) = %d", nz(reader), rc);
    if (rc != CF_OK)
    {
        return NULL;
    }
    return cf_keep_result(strdup(serial));
}

/* 0 ok: the enrollment mode text, "AGILE" or "COMPATIBILITY". */
EXPORT int32_t GetEnrollmentMode(uint8_t *resp, uint32_t *respSz, const char *log)
{
    char mode[64];
    int rc = read_setting("enrollment_mode", ENROLL_COMPAT, ENROLL_AGILE, ENROLL_COMPAT,
                          mode, sizeof mode);

    if (rc == CF_OK)
    {
        rc = copy_out(mode, resp, respSz);
    }
    cf_log(log, LIB, "GetEnrollmentMode() = %d", rc);
    return rc;
}

/* BOOL: writes <root>/enrollment_mode; only "AGILE" and "COMPATIBILITY" are accepted. */
EXPORT int32_t SwitchEnrollmentMode(const char *mode, const char *log)
{
    int rc = write_setting("enrollment_mode", mode, ENROLL_AGILE, ENROLL_COMPAT);

    cf_log(log, LIB, "SwitchEnrollmentMode(%s) = %d", nz(mode), rc);
    return rc == CF_OK;
}

/* BOOL: writes <root>/atr_mode; only "PIVMINIDRIVER" and "GEMSAFE" are accepted. */
EXPORT int32_t SetATRMiddlewareDetection(const char *atrMode, const char *log)
{
    int rc = write_setting("atr_mode", atrMode, ATR_MODE_OT, ATR_MODE_GEM);

    cf_log(log, LIB, "SetATRMiddlewareDetection(%s) = %d", nz(atrMode), rc);
    return rc == CF_OK;
}

/* The middleware option check: -1 for an option the C# enum does not define; otherwise 0 when
 * the middleware is installed (ot_version parses) and its ATR mode setting is valid, 1 when not
 * (not installed, malformed settings, no SCARD_STUB_DIR). */
EXPORT int32_t OTMiddlewareDetection(uint32_t mwOptions, const char *log)
{
    char mode[64];
    int major;
    int minor;
    int build;
    int rc = -1;
    size_t i;

    for (i = 0; i < sizeof validMwOptions / sizeof validMwOptions[0]; i++)
    {
        if (validMwOptions[i] == mwOptions)
        {
            rc = 0;
        }
    }
    if (rc == 0)
    {
        if (read_ot_version(&major, &minor, &build) != CF_OK ||
            read_setting("atr_mode", ATR_MODE_OT, ATR_MODE_OT, ATR_MODE_GEM, mode,
                         sizeof mode) != CF_OK)
        {
            rc = 1;
        }
    }
    cf_log(log, LIB, "OTMiddlewareDetection(%u) = %d", mwOptions, rc);
    return rc;
}

/* {"OTMiddleware":{"Detected":"true","VersionMajor":5,"VersionMinor":2,"BuildNo":N}} from
 * <root>/ot_version; {"OTMiddleware":{"Detected":"false"}} when it is absent; "false" with an
 * "Exception" text when it cannot be read. No NUL counted; *jsonSz in capacity / out length.
 * Returns 0, or -1 (NULL arguments) / -6 (buffer too small, required size written back). */
EXPORT int32_t OTJSONMiddlewareDetection(uint8_t *json, int32_t *jsonSz)
{
    char text[256];
    int major = 0;
    int minor = 0;
    int build = 0;
    size_t len;
    int rc;

    if (json == NULL || jsonSz == NULL)
    {
        return CF_E_ARG;
    }
    rc = read_ot_version(&major, &minor, &build);
    if (rc == CF_OK)
    {
        snprintf(text, sizeof text,
                 "{\"OTMiddleware\":{\"Detected\":\"true\",\"VersionMajor\":%d,"
                 "\"VersionMinor\":%d,\"BuildNo\":%d}}", major, minor, build);
    }
    else if (rc == CF_E_NODEV && getenv("SCARD_STUB_DIR") != NULL &&
             getenv("SCARD_STUB_DIR")[0] != '\0')
    {
        snprintf(text, sizeof text, "{\"OTMiddleware\":{\"Detected\":\"false\"}}");
    }
    else
    {
        snprintf(text, sizeof text,
                 "{\"OTMiddleware\":{\"Detected\":\"false\",\"Exception\":\"%s\"}}",
                 rc == CF_E_NODEV ? "SCARD_STUB_DIR is not set" :
                 rc == CF_E_DATA ? "Malformed middleware version" :
                                   "Cannot read the middleware version");
    }
    len = strlen(text);
    if (*jsonSz < 0 || len > (size_t)*jsonSz)
    {
        *jsonSz = (int32_t)len;
        return CF_E_BUFFER;
    }
    memcpy(json, text, len);
    if (len < (size_t)*jsonSz)
    {
        json[len] = 0;
    }
    *jsonSz = (int32_t)len;
    return CF_OK;
}

/* The ATR as ASCII hex text "3B 7D 94 ..." (the callers decode the buffer with
 * Encoding.ASCII.GetString(buf, 0, size) into a string). */
EXPORT int32_t GetSCardATR(const char *reader, uint8_t *atr, int32_t *atrSz, const char *log)
{
    int rc = cf_read_atr_text(reader, atr, atrSz);

    cf_log(log, LIB, "GetSCardATR(%s) = %d", nz(reader), rc);
    return rc;
}

EXPORT int32_t EnumerateKeyContainers(const char *reader, uint8_t *resp, uint32_t *respSz,
                                      const char *log)
{
    const char *folder = NULL;
    int rc = active_folder(&folder);

    if (rc == CF_OK)
    {
        rc = cf_list_containers(reader, folder, resp, respSz);
    }
    cf_log(log, LIB, "EnumerateKeyContainers(%s) = %d", nz(reader), rc);
    return rc;
}

EXPORT int32_t DeleteByContainer(const char *reader, const char *pin, const char *container,
                                 const char *log)
{
    const char *folder = NULL;
    int rc = open_for_write(reader, pin, &folder);

    if (rc == CF_OK)
    {
        rc = cf_delete_container(reader, folder, container);
    }
    cf_log(log, LIB, "DeleteByContainer(%s, %s) = %d", nz(reader), nz(container), rc);
    return rc;
}

/* BOOL: nonzero when every container of the current enrollment mode is gone. */
EXPORT int32_t DeleteAll(const char *reader, const char *pin, const char *log)
{
    const char *folder = NULL;
    int rc = open_for_write(reader, pin, &folder);

    if (rc == CF_OK)
    {
        rc = cf_delete_all(reader, folder);
    }
    cf_log(log, LIB, "DeleteAll(%s) = %d", nz(reader), rc);
    return rc == CF_OK;
}

EXPORT int32_t GetCertificateByContainer(const char *reader, const char *container,
                                         const char *pin, uint8_t *cert, uint32_t *certSz,
                                         uint8_t *subj, uint32_t *subjSz, const char *log)
{
    const char *folder = NULL;
    int rc = cf_card_present(reader);

    if (rc == CF_OK)
    {
        rc = active_folder(&folder);
    }
    if (rc == CF_OK && pin != NULL)
    {
        rc = cf_check_pin(reader, pin, NULL);
    }
    if (rc == CF_OK)
    {
        rc = cf_get_certificate(reader, folder, container, cert, certSz, subj, subjSz);
    }
    cf_log(log, LIB, "GetCertificateByContainer(%s, %s) = %d", nz(reader), nz(container), rc);
    return rc;
}

/* Returns the Base64 PKCS#10 request (no header, no line breaks), NULL on failure. Note the
 * argument order: certType before the log path. */
EXPORT char *CreateKeyPair(const char *reader, const char *CDN, const char *container,
                           const char *keySize, const char *pin, const char *certType,
                           const char *log)
{
    const char *folder = NULL;
    char *request = NULL;
    int rc = open_for_write(reader, pin, &folder);

    (void)certType;
    if (rc == CF_OK)
    {
        rc = cf_create_key_pair(reader, folder, container, CDN, keySize, &request);
    }
    cf_log(log, LIB, "CreateKeyPair(%s, %s, %s bits) = %d", nz(reader), nz(container),
           nz(keySize), rc);
    if (rc != CF_OK)
    {
        free(request);
        return NULL;
    }
    return cf_keep_result(request);
}

/* BOOL: nonzero when the certificate text (PEM or Base64 DER) was stored in the container. */
EXPORT int32_t sCardImportCertificate(const char *reader, const char *certName,
                                      const char *certData, const char *container,
                                      const char *pin, const char *log, const char *certType)
{
    const char *folder = NULL;
    int rc = open_for_write(reader, pin, &folder);

    (void)certName;
    (void)certType;
    if (rc == CF_OK)
    {
        rc = cf_import_certificate(reader, folder, container, certData);
    }
    cf_log(log, LIB, "sCardImportCertificate(%s, %s) = %d", nz(reader), nz(container), rc);
    return rc == CF_OK;
}

EXPORT int32_t OTCheckCardContentValidity(const char *reader, const char *log)
{
    int rc = cf_check_content(reader);

    cf_log(log, LIB, "OTCheckCardContentValidity(%s) = %d", nz(reader), rc);
    return rc;
}

EXPORT int32_t OTCheckCardContentAndCacheClear(const char *reader, const char *pin,
                                               const char *log)
{
    int rc = cf_check_content(reader);

    if (rc == CF_OK)
    {
        rc = cf_need_pin(reader, pin);
    }
    /* After a right PIN the (empty) cache is cleared: nothing to do, the card is on disk. */
    cf_log(log, LIB, "OTCheckCardContentAndCacheClear(%s) = %d", nz(reader), rc);
    return rc;
}
