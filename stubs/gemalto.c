/*
 * gemalto.c - stand-in for the Gemalto middleware library smartcardaccess64.dll /
 * smartcardaccess32.dll (both built from this file), as bound by SelleMex's GemaltoSCard32Dll,
 * GemaltoSCard64Dll and GemaltoSmartCardDLLAccess.
 *
 * It works on the virtual card under $SCARD_STUB_DIR (LAYOUT.txt, cardfiles.h); key containers
 * live in <reader>/containers. Exports exactly the nine entry points the C# binds, cdecl, ANSI
 * strings; BOOL results are 32-bit ints; a returned char* stays owned by the library (valid on
 * the calling thread until its next call); text written into a caller's buffer reports its
 * length without the NUL.
 *
 * Return codes (int results): 0 ok; > 0 the card refused: 1 wrong PIN (one try less), 2 PIN
 * blocked, 3 no such container, 4 no certificate in the container; EnumerateKeyContainers: 1
 * buffer too small (required size in *respSz); < 0 library error: -1 bad argument, -2 no
 * SCARD_STUB_DIR / no such reader, -3 no card, -4 I/O, -5 OpenSSL, -6 buffer too small
 * (required sizes written back), -7 malformed card file.
 *
 * PINs: APDUValidateSmartCardPIN with pin NULL only reads the try counter. The writing calls
 * (DeleteByContainer, DeleteAll, CreateKeyPair, ImportCertificate) need the right PIN and verify
 * it like APDUValidateSmartCardPIN does (a wrong PIN costs a try); GetCertificateByContainer
 * verifies the PIN only when one is given. Log paths may be NULL; an absolute path whose folder
 * exists gets one line per call (never the PIN).
 */
#include "cardfiles.h"

#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define LIB "smartcardaccess"

EXPORT int32_t APDUValidateSmartCardPIN(const char *reader, const char *pin, int32_t *retries,
                                        const char *log)
{
    int32_t left = -1;
    int rc = cf_check_pin(reader, pin, &left);

    if (retries != NULL)
    {
        *retries = left;
    }
    cf_log(log, LIB, "APDUValidateSmartCardPIN(%s, %s) = %d, retries %d",
           reader ? reader : "(null)", pin ? "PIN" : "count", rc, left);
    return rc;
}

EXPORT char *GetSerialNumber(const char *reader, const char *log)
{
    char serial[256];
    int rc = cf_read_serial(reader, serial, sizeof serial);

    cf_log(log, LIB, "GetSerialNumber(%s) = %d", reader ? reader : "(null)", rc);
    if (rc != CF_OK)
    {
        return NULL;
    }
    return cf_keep_result(strdup(serial));
}

/* The ATR as ASCII hex text "3B 7D 94 ..." (the callers decode the buffer with
 * Encoding.ASCII.GetString(buf, 0, size) into a string). */
EXPORT int32_t GetSCardATR(const char *reader, uint8_t *atr, int32_t *atrSz, const char *log)
{
    int rc = cf_read_atr_text(reader, atr, atrSz);

    cf_log(log, LIB, "GetSCardATR(%s) = %d", reader ? reader : "(null)", rc);
    return rc;
}

EXPORT int32_t EnumerateKeyContainers(const char *reader, uint8_t *resp, uint32_t *respSz,
                                      const char *log)
{
    int rc = cf_list_containers(reader, CF_CONTAINERS, resp, respSz);

    cf_log(log, LIB, "EnumerateKeyContainers(%s) = %d", reader ? reader : "(null)", rc);
    return rc;
}

EXPORT int32_t DeleteByContainer(const char *reader, const char *pin, const char *container,
                                 const char *log)
{
    int rc = cf_card_present(reader);

    if (rc == CF_OK)
    {
        rc = cf_need_pin(reader, pin);
    }
    if (rc == CF_OK)
    {
        rc = cf_delete_container(reader, CF_CONTAINERS, container);
    }
    cf_log(log, LIB, "DeleteByContainer(%s, %s) = %d", reader ? reader : "(null)",
           container ? container : "(null)", rc);
    return rc;
}

/* BOOL: nonzero when every container is gone. */
EXPORT int32_t DeleteAll(const char *reader, const char *pin, const char *log)
{
    int rc = cf_card_present(reader);

    if (rc == CF_OK)
    {
        rc = cf_need_pin(reader, pin);
    }
    if (rc == CF_OK)
    {
        rc = cf_delete_all(reader, CF_CONTAINERS);
    }
    cf_log(log, LIB, "DeleteAll(%s) = %d", reader ? reader : "(null)", rc);
    return rc == CF_OK;
}

EXPORT int32_t GetCertificateByContainer(const char *reader, const char *container,
                                         const char *pin, uint8_t *cert, uint32_t *certSz,
                                         uint8_t *subj, uint32_t *subjSz, const char *log)
{
    int rc = cf_card_present(reader);

    if (rc == CF_OK && pin != NULL)
    {
        rc = cf_check_pin(reader, pin, NULL);
    }
    if (rc == CF_OK)
    {
        rc = cf_get_certificate(reader, CF_CONTAINERS, container, cert, certSz, subj, subjSz);
    }
    cf_log(log, LIB, "GetCertificateByContainer(%s, %s) = %d", reader ? reader : "(null)",
           container ? container : "(null)", rc);
    return rc;
}

/* Returns the Base64 PKCS#10 request (no header, no line breaks), NULL on failure. */
EXPORT char *CreateKeyPair(const char *reader, const char *CDN, const char *container,
                           const char *keySize, const char *pin, const char *log,
                           const char *certType)
{
    char *request = NULL;
    int rc = cf_card_present(reader);

    (void)certType;
    if (rc == CF_OK)
    {
        rc = cf_need_pin(reader, pin);
    }
    if (rc == CF_OK)
    {
        rc = cf_create_key_pair(reader, CF_CONTAINERS, container, CDN, keySize, &request);
    }
    cf_log(log, LIB, "CreateKeyPair(%s, %s, %s bits) = %d", reader ? reader : "(null)",
           container ? container : "(null)", keySize ? keySize : "(null)", rc);
    if (rc != CF_OK)
    {
        free(request);
        return NULL;
    }
    return cf_keep_result(request);
}

/* BOOL: nonzero when the certificate text (PEM or Base64 DER) was stored in the container. */
EXPORT int32_t ImportCertificate(const char *reader, const char *certName, const char *certData,
                                 const char *container, const char *pin, const char *log,
                                 const char *certType)
{
    int rc = cf_card_present(reader);

    (void)certName;
    (void)certType;
    if (rc == CF_OK)
    {
        rc = cf_need_pin(reader, pin);
    }
    if (rc == CF_OK)
    {
        rc = cf_import_certificate(reader, CF_CONTAINERS, container, certData);
    }
    cf_log(log, LIB, "ImportCertificate(%s, %s) = %d", reader ? reader : "(null)",
           container ? container : "(null)", rc);
    return rc == CF_OK;
}
