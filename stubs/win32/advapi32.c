/* Stand-in for Windows' advapi32.dll Credential Manager (CredWriteW, CredReadW, CredDeleteW, CredFree),
   built into libadvapi32.so for Mono. Each generic credential is a file $STUBS_STATE/credentials/TARGET:
   the user name in UTF-8, a newline, then the credential blob as it was given. */
#include "common.h"

typedef struct
{
    DWORD Flags;
    DWORD Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    uint64_t LastWritten;
    DWORD CredentialBlobSize;
    unsigned char *CredentialBlob;
    DWORD Persist;
    DWORD AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

#define ERROR_NOT_FOUND 1168

static void cred_path(char *out, size_t cap, const WCHAR *target)
{
    char name[1024];
    to_utf8(target, name, sizeof name);
    for (char *c = name; *c; c++) if (*c == '/') *c = '_';
    state_path(out, cap, "credentials", name);
}

BOOL CredWriteW(const CREDENTIALW *cred, DWORD flags)
{
    char path[4096], user[1024];
    cred_path(path, sizeof path, cred->TargetName);
    to_utf8(cred->UserName, user, sizeof user);
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    fprintf(f, "%s\n", user);
    fwrite(cred->CredentialBlob, 1, cred->CredentialBlobSize, f);
    fclose(f);
    return 1;
}

BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **out)
{
    char path[4096];
    size_t len;
    cred_path(path, sizeof path, target);
    char *data = read_all(path, &len);
    if (!data)
    {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    char *nl = memchr(data, '\n', len);
    size_t userLen = nl ? (size_t)(nl - data) : len;
    size_t blobLen = nl ? len - userLen - 1 : 0;
    size_t targetLen = 0;
    while (target[targetLen]) targetLen++;
    /* One block, as Windows gives it: the struct, then the target, the user name and the blob; CredFree frees it. */
    CREDENTIALW *cred = calloc(1, sizeof *cred + (targetLen + 1 + userLen + 2) * sizeof(WCHAR) + blobLen);
    cred->Type = type;
    cred->TargetName = (WCHAR *)(cred + 1);
    memcpy(cred->TargetName, target, (targetLen + 1) * sizeof(WCHAR));
    cred->UserName = cred->TargetName + targetLen + 1;
    data[userLen] = 0;
    to_utf16(data, cred->UserName, userLen + 2);
    cred->CredentialBlob = (unsigned char *)(cred->UserName + userLen + 2);
    cred->CredentialBlobSize = blobLen;
    if (nl) memcpy(cred->CredentialBlob, nl + 1, blobLen);
    free(data);
    *out = cred;
    return 1;
}

BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
    char path[4096];
    cred_path(path, sizeof path, target);
    if (unlink(path) == 0) return 1;
    errno = ERROR_NOT_FOUND;
    return 0;
}

void CredFree(void *buffer)
{
    free(buffer);
}
