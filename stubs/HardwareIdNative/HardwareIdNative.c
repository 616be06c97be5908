/* Stand-in for the native HardwareIdNative.dll (machine fingerprint and HWID), built as
 * libHardwareIdNative.so: gcc -shared -fPIC -o libHardwareIdNative.so HardwareIdNative.c
 * The digest is a plain 4-lane FNV-1a 64-bit with a final mix (64 hex characters), not the real
 * library's. */
#include <stdio.h>
#include <stdint.h>

/* Writes 64 hex characters and a NUL: lane i hashes the byte i, then the text, then mixes. */
static void digest_hex(const char *text, char *out)
{
    int lane;
    for (lane = 0; lane < 4; lane++)
    {
        uint64_t h = 14695981039346656037ULL;
        const unsigned char *p;
        h = (h ^ (unsigned char)lane) * 1099511628211ULL;
        for (p = (const unsigned char *)text; *p; p++)
        {
            h = (h ^ *p) * 1099511628211ULL;
        }
        h ^= h >> 33;
        h *= 0xff51afd7ed558ccdULL;
        h ^= h >> 33;
        h *= 0xc4ceb9fe1a85ec53ULL;
        h ^= h >> 33;
        sprintf(out + lane * 16, "%016llx", (unsigned long long)h);
    }
}

/* out holds at least 65 bytes; empty string when /etc/machine-id cannot be read. */
void GetMachineFingerprint(char *out)
{
    char id[128];
    size_t n = 0;
    FILE *f = fopen("/etc/machine-id", "r");
    out[0] = '\0';
    if (f == NULL)
    {
        return;
    }
    n = fread(id, 1, sizeof(id) - 1, f);
    fclose(f);
    while (n > 0 && (id[n - 1] == '\n' || id[n - 1] == '\r' || id[n - 1] == ' '))
    {
        n--;
    }
    if (n == 0)
    {
        return;
    }
    id[n] = '\0';
    digest_hex(id, out);
}

/* Digest of "fingerprint:nonce"; out holds at least 65 bytes. */
void ComputeHwid(const char *nonce, char *out)
{
    char fp[65];
    char text[65 + 1 + 1024];
    GetMachineFingerprint(fp);
    snprintf(text, sizeof(text), "%s:%s", fp, nonce ? nonce : "");
    digest_hex(text, out);
}
