/* Stand-in for advapi32.dll (Windows): CredWrite takes a well-formed credential; nothing is stored. */
#include <errno.h>
#include <stdint.h>

typedef struct
{
    uint32_t Flags, Type;
    uint16_t *TargetName, *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias, *UserName;
} Credential;

int32_t CredWrite(Credential *credential, uint32_t flags)
{
    if (!credential || !credential->TargetName || !credential->TargetName[0]
        || credential->CredentialBlobSize > 2560 || (credential->CredentialBlobSize && !credential->CredentialBlob))
    {
        errno = 87; /* ERROR_INVALID_PARAMETER, read back by Marshal.GetLastWin32Error */
        return 0;
    }
    return 1;
}
