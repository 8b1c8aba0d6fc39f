/* Shared by the ValvoroLib and ValvoroNET stand-ins: the MD5 of a file's bytes and the "quick" MD5
   (the whole file up to 4 MiB, else its first and last 2 MiB), through OpenSSL's libcrypto. */
#ifndef STUBS_MD5_H
#define STUBS_MD5_H
#include <openssl/evp.h>
#include <stdio.h>

/* Adds at most size bytes of f from offset to ctx; 0 when the file cannot be read there. */
static inline int md5_add(EVP_MD_CTX *ctx, FILE *f, long long offset, long long size)
{
    char buf[65536];
    if (fseeko(f, offset, SEEK_SET) != 0) return 0;
    while (size > 0) {
        size_t n = fread(buf, 1, size < (long long)sizeof buf ? (size_t)size : sizeof buf, f);
        if (n == 0) break;
        EVP_DigestUpdate(ctx, buf, n);
        size -= n;
    }
    return !ferror(f);
}

/* Lower-case hex MD5 into hex[33] of the two ranges of path (the second may be empty); the file's
   size to *fsize when fsize is not NULL. 1, or 0 when the file cannot be read. */
static inline int md5_ranges(const char *path, long long o1, long long n1, long long o2, long long n2, char *hex, long long *fsize)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return 0;
    fseeko(f, 0, SEEK_END);
    long long size = ftello(f);
    if (o1 < 0 || o1 > size) { fclose(f); return 0; }
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    unsigned char md[16];
    EVP_DigestInit_ex(ctx, EVP_md5(), NULL);
    int ok = md5_add(ctx, f, o1, n1) && (n2 <= 0 || md5_add(ctx, f, o2, n2));
    EVP_DigestFinal_ex(ctx, md, NULL);
    EVP_MD_CTX_free(ctx);
    fclose(f);
    for (int i = 0; i < 16; i++) sprintf(hex + i * 2, "%02x", md[i]);
    if (fsize) *fsize = size;
    return ok;
}

static inline int quick_md5(const char *path, char *hex, long long *fsize)
{
    const long long MB2 = 2 * 1024 * 1024;
    long long size = 0;
    if (!md5_ranges(path, 0, 0, 0, 0, hex, &size)) return 0;
    if (size <= 2 * MB2) return md5_ranges(path, 0, size, 0, 0, hex, fsize);
    return md5_ranges(path, 0, MB2, size - MB2, MB2, hex, fsize);
}
#endif
