/* Stands in for the vendor HSSCardCrypto32.dll / HSSCardCrypto64.dll (the PIV signing extension that signs hashes
 * with a smart card's key): the nine exports CPPSCardCryptoAPIContract maps, over the simulated devices folder named by
 * the environment variable SimulatedDevicesFolder. A card is readers/<reader>/card.json, a key container's private key
 * readers/<reader>/<container>.key.pem and its certificate readers/<reader>/<container>.cer (PEM). Signatures are
 * RSASSA-PKCS1-v1_5 over the given hash (OpenSSL libcrypto). The user PIN is verified as the card does: a wrong PIN
 * takes a try off userPinTriesLeft, none left = blocked, a right PIN resets the tries to userPinMaxTries.
 * Built as HSSCardCrypto.dll.so; Mono dllmaps both names. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define NTE_BAD_HASH        0x80090002u
#define NTE_BAD_ALGID       0x80090008u
#define NTE_BAD_KEYSET      0x80090016u
#define NTE_FAIL            0x80090020u
#define E_INVALIDARG        0x80070057u
#define SCARD_E_NO_SMARTCARD 0x8010000Cu
#define SCARD_W_WRONG_CHV   0x8010006Bu
#define SCARD_W_CHV_BLOCKED 0x8010006Cu

/* card.json fields (format at the top of stubs/HSSmartCardAPI/AgnosticSmartCard.cs) */
#define PIN_KEY "userPin"
#define PIN_TRIES_KEY "userPinTriesLeft"
#define PIN_MAX_KEY "userPinMaxTries"

static int g_initialised;

typedef struct { char reader[512]; char pin[128]; } session_t;

/* PCCERT_CONTEXT as wincrypt.h lays it out: only the encoded certificate is read */
typedef struct { unsigned int encodingType; unsigned char *encoded; unsigned int encodedSize; } cert_context_t;

static int reader_path(char *out, size_t n, const char *reader, const char *file)
{
    const char *root = getenv("SimulatedDevicesFolder");
    if (!root || !*root || !reader || strchr(reader, '/')) return 0;
    return snprintf(out, n, "%s/readers/%s/%s", root, reader, file) < (int)n;
}

static char *read_text(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END); long n = ftell(f); fseek(f, 0, SEEK_SET);
    char *buf = malloc(n + 1);
    if (buf && fread(buf, 1, n, f) != (size_t)n) { free(buf); buf = NULL; }
    if (buf) buf[n] = 0;
    fclose(f);
    return buf;
}

/* Value of "key": "text" or "key": number in a flat JSON text, copied into out. */
static int json_value(const char *json, const char *key, char *out, size_t n)
{
    char pat[128];
    snprintf(pat, sizeof pat, "\"%s\"", key);
    const char *p = strstr(json, pat);
    if (!p) return 0;
    p = strchr(p + strlen(pat), ':');
    if (!p) return 0;
    while (*++p == ' ' || *p == '\t' || *p == '\r' || *p == '\n');
    size_t i = 0;
    if (*p == '"') { p++; while (*p && *p != '"' && i + 1 < n) out[i++] = *p++; }
    else { while (*p && *p != ',' && *p != '}' && *p != ' ' && *p != '\n' && i + 1 < n) out[i++] = *p++; }
    out[i] = 0;
    return 1;
}

/* Writes the number after "key": in the card text back to the file. */
static void json_set_number(const char *path, char *json, const char *key, int number)
{
    char pat[128];
    snprintf(pat, sizeof pat, "\"%s\"", key);
    char *p = strstr(json, pat);
    if (!p || !(p = strchr(p + strlen(pat), ':'))) return;
    p++;
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    char *end = p;
    while (*end == '-' || (*end >= '0' && *end <= '9')) end++;
    FILE *f = fopen(path, "wb");
    if (!f) return;
    fwrite(json, 1, p - json, f);
    fprintf(f, "%d%s", number, end);
    fclose(f);
}

/* The card must be in the reader, its user PIN not blocked and the PIN must be it. */
static unsigned int check_card(const char *reader, const char *pin)
{
    char path[1024], value[128];
    if (!reader_path(path, sizeof path, reader, "card.json")) return E_INVALIDARG;
    char *card = read_text(path);
    if (!card) return SCARD_E_NO_SMARTCARD;
    unsigned int rc = 0;
    int tries = json_value(card, PIN_TRIES_KEY, value, sizeof value) ? atoi(value) : -1;
    int max = json_value(card, PIN_MAX_KEY, value, sizeof value) ? atoi(value) : 3;
    if (tries == 0) rc = SCARD_W_CHV_BLOCKED;
    else if (!pin || !json_value(card, PIN_KEY, value, sizeof value) || strcmp(value, pin) != 0) {
        rc = tries == 1 ? SCARD_W_CHV_BLOCKED : SCARD_W_WRONG_CHV;
        if (tries > 0) json_set_number(path, card, PIN_TRIES_KEY, tries - 1);
    }
    else if (tries >= 0 && tries != max) json_set_number(path, card, PIN_TRIES_KEY, max);
    free(card);
    return rc;
}

static const EVP_MD *md_for(unsigned int calg)
{
    switch (calg) {
    case 0x8004: return EVP_sha1();
    case 0x800C: return EVP_sha256();
    case 0x800D: return EVP_sha384();
    case 0x800E: return EVP_sha512();
    default: return NULL;
    }
}

static unsigned int sign_with(const char *reader, const char *container, unsigned int calg,
                              const unsigned char *hash, unsigned int hashSz, unsigned char **out, unsigned int *outSz)
{
    char path[1024], file[600];
    const EVP_MD *md = md_for(calg);
    if (!md) return NTE_BAD_ALGID;
    if (!hash || (int)hashSz != EVP_MD_get_size(md)) return NTE_BAD_HASH;
    if (!container || strchr(container, '/') || snprintf(file, sizeof file, "%s.key.pem", container) >= (int)sizeof file
        || !reader_path(path, sizeof path, reader, file)) return E_INVALIDARG;
    FILE *f = fopen(path, "r");
    if (!f) return NTE_BAD_KEYSET;
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    if (!key) return NTE_BAD_KEYSET;
    unsigned int rc = NTE_FAIL;
    size_t len = 0;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    if (ctx && EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
        && EVP_PKEY_CTX_set_signature_md(ctx, md) > 0 && EVP_PKEY_sign(ctx, NULL, &len, hash, hashSz) > 0) {
        *out = malloc(len);
        if (*out && EVP_PKEY_sign(ctx, *out, &len, hash, hashSz) > 0) { *outSz = (unsigned int)len; rc = 0; }
        else { free(*out); *out = NULL; }
    }
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(key);
    return rc;
}

/* The container of the reader whose certificate is the given DER certificate. */
static int container_of(const char *reader, const unsigned char *der, unsigned int derSz, char *out, size_t n)
{
    char dirpath[1024], path[1600];
    if (!reader_path(dirpath, sizeof dirpath, reader, "")) return 0;
    DIR *d = opendir(dirpath);
    if (!d) return 0;
    struct dirent *e;
    int found = 0;
    while (!found && (e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l < 5 || strcmp(e->d_name + l - 4, ".cer") != 0) continue;
        snprintf(path, sizeof path, "%s%s", dirpath, e->d_name);
        FILE *f = fopen(path, "r");
        X509 *x = f ? PEM_read_X509(f, NULL, NULL, NULL) : NULL;
        if (f) fclose(f);
        unsigned char *buf = NULL;
        int len = x ? i2d_X509(x, &buf) : 0;
        if (len > 0 && (unsigned int)len == derSz && memcmp(buf, der, derSz) == 0 && l - 4 < n) {
            memcpy(out, e->d_name, l - 4); out[l - 4] = 0; found = 1;
        }
        OPENSSL_free(buf);
        X509_free(x);
    }
    closedir(d);
    return found;
}

int InitSigningEnvironment(unsigned int options)
{
    (void)options;
    g_initialised = 1;
    return 0;
}

int UninitSigningEnvironment(void)
{
    g_initialised = 0;
    return 0;
}

int PIV3SExtensionRunningStatus(void)
{
    return g_initialised;
}

int SignHashGeneratingPKCS1v1_5ByteArrayEx(const char *reader, const char *keyContainer, const char *pin, int options,
                                           unsigned int calg, const unsigned char *hash, unsigned int hashSz,
                                           unsigned char **outSig, unsigned int *outSigSz)
{
    (void)options;
    if (!outSig || !outSigSz) return (int)E_INVALIDARG;
    unsigned int rc = check_card(reader, pin);
    if (rc == 0) rc = sign_with(reader, keyContainer, calg, hash, hashSz, outSig, outSigSz);
    return (int)rc;
}

void FreeDigitalSignatureResult(unsigned char **sig)
{
    if (sig && *sig) { free(*sig); *sig = NULL; }
}

/* A simulated card verifies the PIN on every call: none needs the PIV PIN cache. */
int SmartCardRequiresPIVPinCaching(const char *reader)
{
    (void)reader;
    return 0;
}

int InitSigningSession(const char *reader, const char *pin, const void *certContext, int options, void **outSession)
{
    (void)certContext; (void)options;
    if (!outSession || !reader || !pin || strlen(reader) >= 512 || strlen(pin) >= 128) return (int)E_INVALIDARG;
    unsigned int rc = check_card(reader, pin);
    if (rc != 0) return (int)rc;
    session_t *s = calloc(1, sizeof *s);
    if (!s) return (int)NTE_FAIL;
    strcpy(s->reader, reader);
    strcpy(s->pin, pin);
    *outSession = s;
    return 0;
}

int UninitSigningSession(void **session)
{
    if (!session || !*session) return (int)E_INVALIDARG;
    free(*session);
    *session = NULL;
    return 0;
}

int SigningSession_SignHashGeneratingPKCS1v1_5ByteArray(void *session, const cert_context_t *certContext, int options,
                                                        unsigned int calg, const unsigned char *hash, unsigned int hashSz,
                                                        unsigned char **outSig, unsigned int *outSigSz)
{
    (void)options;
    session_t *s = session;
    char container[256];
    if (!s || !certContext || !outSig || !outSigSz) return (int)E_INVALIDARG;
    unsigned int rc = check_card(s->reader, s->pin);
    if (rc != 0) return (int)rc;
    if (!container_of(s->reader, certContext->encoded, certContext->encodedSize, container, sizeof container))
        return (int)NTE_BAD_KEYSET;
    return (int)sign_with(s->reader, container, calg, hash, hashSz, outSig, outSigSz);
}
