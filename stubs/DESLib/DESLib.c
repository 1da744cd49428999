/*
 * Stand-in for DESLib.dll, the outside native DES library that DESWrapper.Des_Go calls and that
 * can't be had here. Single DES in ECB mode over dataLen bytes in 8-byte blocks, with the first
 * 8 bytes of key; type 1 decrypts, 0 encrypts. The cipher work is OpenSSL's libcrypto.
 * Built as libDESLib.so beside the assembly that imports it, where Mono finds "DESLib.dll".
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <openssl/des.h>
#include <string.h>

void Des_Go(unsigned char *out, const unsigned char *in, int dataLen, const unsigned char *key, int keyLen, int type)
{
    DES_cblock desKey;
    DES_key_schedule schedule;
    int pos;

    (void)keyLen;
    memcpy(desKey, key, sizeof(desKey));
    DES_set_key_unchecked(&desKey, &schedule);
    for (pos = 0; pos + 8 <= dataLen; pos += 8)
    {
        DES_ecb_encrypt((const_DES_cblock *)(in + pos), (DES_cblock *)(out + pos), &schedule,
                        type == 1 ? DES_DECRYPT : DES_ENCRYPT);
    }
}
