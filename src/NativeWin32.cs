/*
 * Wraps Windows Credential Manager and network-drive calls in small static methods. Passwords are
 * stored as generic credentials under a prefixed id and read back or deleted with the same key;
 * the drive helpers scan letters A to Z and map a UNC path after dropping any mapping already on
 * that letter. Native buffers are allocated and freed within each call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LANKeeperMini
{
    public static class NativeWin32
    {
        private const int CRED_TYPE_GENERIC = 1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_UPDATE_PROFILE = 1;
        /// <summary>
        /// Returned for a remembered mapping that is not currently connected; the remote name is
        /// still filled in.
        /// </summary>
        private const int ERROR_CONNECTION_UNAVAIL = 1201;

        /// <summary>
        /// Field order and sizes must match the native CREDENTIALW layout; LastWritten is the
        /// 8-byte time value held as a long.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        /// <summary>
        /// Declared as a class so it is passed to WNetAddConnection2 by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Saving, loading and deleting all build the target here, so one id always reaches the
        /// same entry.
        /// </summary>
        private static string CredTarget(string id)
        {
            return "LANKeeperMini:" + id;
        }

        public static bool SaveCredential(string id, string user, string pass)
        {
            // The password is stored as UTF-16 bytes, so "abc" becomes a 6-byte blob; null counts
            // as empty.
            byte[] blob = Encoding.Unicode.GetBytes(pass ?? "");
            // At least one byte is allocated so an empty password still gets a valid pointer;
            // local-machine persistence keeps the entry across logons.
            CREDENTIAL cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = CredTarget(id),
                UserName = user ?? "",
                CredentialBlobSize = blob.Length,
                CredentialBlob = Marshal.AllocHGlobal(Math.Max(1, blob.Length)),
                Persist = CRED_PERSIST_LOCAL_MACHINE
            };
            try
            {
                Marshal.Copy(blob, 0, cred.CredentialBlob, blob.Length);
                return CredWrite(ref cred, 0);
            }
            finally
            {
                // The unmanaged copy of the secret is freed whether or not CredWrite succeeds.
                Marshal.FreeHGlobal(cred.CredentialBlob);
            }
        }

        public static Tuple<string, string> LoadCredential(string id)
        {
            IntPtr ptr;
            // Returns null when no credential exists for the id or the read fails.
            if (!CredRead(CredTarget(id), CRED_TYPE_GENERIC, 0, out ptr)) return null;
            try
            {
                CREDENTIAL cred = (CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(CREDENTIAL));
                // Blob size is in bytes; halving it gives the UTF-16 character count, so a 6-byte
                // blob yields 3 characters.
                string pass = cred.CredentialBlobSize > 0 ? Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / 2) : "";
                return Tuple.Create(cred.UserName ?? "", pass);
            }
            finally
            {
                // The buffer from CredRead must go back through CredFree, which is why the strings
                // are copied out first.
                CredFree(ptr);
            }
        }

        public static bool DeleteCredential(string id)
        {
            return CredDelete(CredTarget(id), CRED_TYPE_GENERIC, 0);
        }

        public static IEnumerable<Tuple<string, string>> ListMappedDrives()
        {
            var drives = new List<Tuple<string, string>>();
            for (char d = 'A'; d <= 'Z'; d++)
            {
                string letter = d + ":";
                StringBuilder remote = new StringBuilder(1024);
                int length = remote.Capacity;
                int rc = WNetGetConnection(letter, remote, ref length);
                // Connected and remembered-but-unavailable letters are both listed, as pairs like
                // ("Z:", remote path).
                if (rc == 0 || rc == ERROR_CONNECTION_UNAVAIL) drives.Add(Tuple.Create(letter, remote.ToString()));
            }
            return drives;
        }

        public static Tuple<bool, int> MountDrive(string unc, string letter, string user, string pass)
        {
            // A blank letter means a connection without a drive letter; "Z:\" is trimmed to "Z:".
            string localName = string.IsNullOrWhiteSpace(letter) ? null : letter.Trim().TrimEnd('\\');
            // Any existing mapping on the letter is forcibly dropped first; its result is ignored,
            // so an unmapped letter simply goes on.
            if (localName != null) WNetCancelConnection2(localName, 0, true);
            NETRESOURCE res = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpLocalName = localName, lpRemoteName = unc };
            // Empty user or password become null so the provider uses its defaults; only lettered
            // mappings update the profile and so persist.
            int rc = WNetAddConnection2(res, string.IsNullOrEmpty(pass) ? null : pass, string.IsNullOrEmpty(user) ? null : user, localName != null ? CONNECT_UPDATE_PROFILE : 0);
            return Tuple.Create(rc == 0, rc);
        }
    }
}
