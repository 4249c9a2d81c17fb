/* Stand-in for Windows' mpr.dll drive mapping (WNetAddConnection2W, WNetCancelConnection2W, WNetGetConnectionW),
   built into libmpr.so for Mono. The share \\HOST\SHARE is the folder $STUBS_STATE/shares/HOST/SHARE; a file
   SHARE.login beside it ("user:password") makes it refuse other credentials. A mapped letter is the file
   $STUBS_STATE/drives/LETTER holding its UNC. The name Mono opens ("Z:\" for a letter, the UNC itself when there
   is none) becomes a link, in the working directory, to the share folder. */
#include "common.h"

typedef struct
{
    DWORD dwScope;
    DWORD dwType;
    DWORD dwDisplayType;
    DWORD dwUsage;
    WCHAR *lpLocalName;
    WCHAR *lpRemoteName;
    WCHAR *lpComment;
    WCHAR *lpProvider;
} NETRESOURCEW;

#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_MORE_DATA 234
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NOT_CONNECTED 2250

DWORD WNetAddConnection2W(const NETRESOURCEW *res, const WCHAR *password, const WCHAR *username, DWORD flags)
{
    char remote[1024], local[64], user[512], pass[512], host[1024], share[1024], dir[4096], folder[4096], path[4096], given[1100], link[1100];
    struct stat st;
    to_utf8(res->lpRemoteName, remote, sizeof remote);
    to_utf8(res->lpLocalName, local, sizeof local);
    to_utf8(username, user, sizeof user);
    to_utf8(password, pass, sizeof pass);
    if (sscanf(remote, "\\\\%1023[^\\]\\%1023[^\\]", host, share) != 2) return ERROR_BAD_NET_NAME;

    state_path(dir, sizeof dir, "shares", host);
    if (stat(dir, &st) != 0) return ERROR_BAD_NETPATH;
    snprintf(folder, sizeof folder, "%s/%s", dir, share);
    if (stat(folder, &st) != 0) return ERROR_BAD_NET_NAME;
    snprintf(path, sizeof path, "%s.login", folder);
    size_t len;
    char *login = read_all(path, &len);
    if (login)
    {
        login[strcspn(login, "\r\n")] = 0;
        snprintf(given, sizeof given, "%s:%s", user, pass);
        int match = strcmp(login, given) == 0;
        free(login);
        if (!match) return ERROR_LOGON_FAILURE;
    }

    if (*local)
    {
        state_path(path, sizeof path, "drives", local);
        if (access(path, F_OK) == 0) return ERROR_ALREADY_ASSIGNED;
        FILE *f = fopen(path, "w");
        if (!f) return ERROR_BAD_NETPATH;
        fputs(remote, f);
        fclose(f);
        snprintf(link, sizeof link, "%s\\", local);
    }
    else snprintf(link, sizeof link, "%s", remote);
    unlink(link);
    symlink(folder, link);
    return 0;
}

DWORD WNetCancelConnection2W(const WCHAR *name, DWORD flags, BOOL force)
{
    char local[1024], path[4096], link[1100];
    to_utf8(name, local, sizeof local);
    if (local[0] == '\\') return unlink(local) == 0 ? 0 : ERROR_NOT_CONNECTED;
    state_path(path, sizeof path, "drives", local);
    if (unlink(path) != 0) return ERROR_NOT_CONNECTED;
    snprintf(link, sizeof link, "%s\\", local);
    unlink(link);
    return 0;
}

DWORD WNetGetConnectionW(const WCHAR *localName, WCHAR *remoteName, DWORD *length)
{
    char local[64], path[4096];
    WCHAR remote[1024];
    size_t len;
    to_utf8(localName, local, sizeof local);
    state_path(path, sizeof path, "drives", local);
    char *unc = read_all(path, &len);
    if (!unc) return ERROR_NOT_CONNECTED;
    size_t units = to_utf16(unc, remote, 1024);
    free(unc);
    if (*length < units + 1)
    {
        *length = units + 1;
        return ERROR_MORE_DATA;
    }
    memcpy(remoteName, remote, (units + 1) * sizeof(WCHAR));
    return 0;
}
