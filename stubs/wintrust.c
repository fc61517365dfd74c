/* Stand-in for Windows' WinVerifyTrust (wintrust.dll), for running the signature check on Linux
 * under Mono. It answers 0 when the PE file carries an Authenticode signature (a non-empty
 * certificate table, data directory 4) and TRUST_E_NOSIGNATURE otherwise. It checks no chain of
 * trust and no hash. Built with: gcc -shared -fPIC -o wintrust.dll wintrust.c */
#include <stdint.h>
#include <stdio.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

typedef struct {
    uint32_t cbStruct;
    const char *pcwszFilePath; /* Mono passes the path as UTF-8 */
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

static int read_u32(FILE *file, long offset, uint32_t *value)
{
    unsigned char b[4];
    if (fseek(file, offset, SEEK_SET) != 0 || fread(b, 1, 4, file) != 4)
        return 0;
    *value = b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24;
    return 1;
}

int32_t WinVerifyTrust(void *hwnd, const void *pgActionID, WINTRUST_DATA *pWVTData)
{
    FILE *file = fopen(pWVTData->pFile->pcwszFilePath, "rb");
    uint32_t peOffset, signature, magic, certificateTableSize;
    int signed_ = 0;
    if (file == NULL)
        return TRUST_E_NOSIGNATURE;
    if (read_u32(file, 0x3C, &peOffset) && read_u32(file, peOffset, &signature) && signature == 0x4550
        && read_u32(file, peOffset + 24, &magic)) {
        /* Data directories start 96 bytes into a PE32 optional header, 112 into a PE32+ one. */
        long directories = peOffset + 24 + ((magic & 0xFFFF) == 0x20B ? 112 : 96);
        signed_ = read_u32(file, directories + 4 * 8 + 4, &certificateTableSize) && certificateTableSize > 0;
    }
    fclose(file);
    return signed_ ? 0 : TRUST_E_NOSIGNATURE;
}
