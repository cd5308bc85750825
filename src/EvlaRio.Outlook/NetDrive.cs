/*
 * Maps the cloud folder as a Windows network drive using only built-in Windows calls. Find looks
 * for a drive letter that already points at the server. It checks the per-user network drive
 * entries in the registry first, then asks Windows for the remote path of each used letter.
 * UsedLetters gives the letters a caller must avoid. Connect stores the password in the Windows
 * credential store, adds a persistent connection and names the drive in Explorer. Connect returns
 * a German user message on failure instead of throwing, and the class keeps no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EvlaRio.Core.Api;
using Microsoft.Win32;

namespace EvlaRio.Outlook
{
    // Der Cloud-Ordner als Laufwerk, ganz ohne zusätzliche Software auf dem Rechner. Windows kennt
    // dafür von Hause aus WebDAV.
    internal static class NetDrive
    {
        /// <summary>
        /// These values are passed to the Windows networking and credential calls: a disk resource
        /// type, the flag that stores the connection in the user profile, a domain-password
        /// credential type and persistence on the local machine.
        /// </summary>
        private const int ResourceTypeDisk = 1;
        private const int ConnectUpdateProfile = 0x00000001;
        private const int CredTypeDomainPassword = 2;
        private const int CredPersistLocalMachine = 2;

        /// <summary>
        /// Adds the connection described by the resource and returns zero on success or a Win32
        /// error code, which Connect turns into a message.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NetResource resource, string password, string user, int flags);

        /// <summary>
        /// Fills remoteName with the network path behind a local name such as "Z:"; any nonzero
        /// result means no path was returned.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// SetLastError lets Connect read the Win32 error through Marshal.GetLastWin32Error when
        /// this returns false.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        /// <summary>
        /// Field order mirrors the native resource layout. Only Type, LocalName and RemoteName are
        /// set; the other fields stay zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        /// <summary>
        /// Field order mirrors the native credential layout. The password travels as an unmanaged
        /// byte blob that CredentialBlob points to, and CredentialBlobSize gives its length in
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        // Der Name, unter dem der Ordner im Explorer steht. Die Erkennung verlässt sich nicht auf ihn.
        public const string Label = "Firmen-Cloud";

        // Der Laufwerksbuchstabe, der für den Server schon verbunden ist, sonst null.
        public static char? Find(Uri server)
        {
            // Persistent mappings of the current user are subkeys of Network named after their
            // letter, each with a RemotePath value. These are checked before any connection is
            // queried.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Network"))
            {
                if (key != null)
                {
                    foreach (string name in key.GetSubKeyNames())
                    {
                        using (RegistryKey drive = key.OpenSubKey(name))
                        {
                            // Only single-character subkey names count as drive letters. A subkey
                            // that can't be opened gives a null path, and IsOurs decides what that
                            // means.
                            if (name.Length == 1
                                && CloudDrive.IsOurs(drive?.GetValue("RemotePath") as string, server))
                            {
                                return char.ToUpperInvariant(name[0]);
                            }
                        }
                    }
                }
            }

            // Fallback for connections without a registry entry: every letter in use is queried,
            // local drives included, and Remote returns null for those.
            foreach (char letter in UsedLetters())
            {
                if (CloudDrive.IsOurs(Remote(letter), server))
                {
                    return letter;
                }
            }
            return null;
        }

        /// <summary>
        /// Combines letters of mounted drives with letters of persistent mappings, all in upper
        /// case. A letter can appear twice, for example Z from DriveInfo and again from the Network
        /// key.
        /// </summary>
        public static List<char> UsedLetters()
        {
            // DriveInfo names look like "C:\", so the first character is the letter.
            List<char> letters = DriveInfo.GetDrives()
                .Select(d => char.ToUpperInvariant(d.Name[0])).ToList();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Network"))
            {
                if (key != null)
                {
                    letters.AddRange(key.GetSubKeyNames()
                        .Where(n => n.Length == 1)
                        .Select(n => char.ToUpperInvariant(n[0])));
                }
            }
            return letters;
        }

        // Liefert die Fehlermeldung bei Misserfolg, sonst null.
        public static string Connect(Uri server, char letter, string user, string password)
        {
            // The password is saved in the credential store under the bare host, persisted on the
            // local machine, before the connection is made. On failure the last Win32 error is
            // read at once, before another call can replace it.
            if (!SaveCredential(server.Host, user, password))
            {
                return "Windows hat die Zugangsdaten nicht gespeichert (Fehler "
                    + Marshal.GetLastWin32Error() + ").";
            }

            // The same UNC string is used below to derive the Explorer key for the label.
            string remoteName = CloudDrive.Unc(server);
            var resource = new NetResource
            {
                Type = ResourceTypeDisk,
                LocalName = letter + ":",
                RemoteName = remoteName
            };

            // ConnectUpdateProfile makes the mapping persistent in the user profile, and that is
            // the registry data Find reads first.
            int result = WNetAddConnection2(ref resource, password, user, ConnectUpdateProfile);
            if (result == 0)
            {
                // Der Name, unter dem das Laufwerk im Explorer erscheint.
                try
                {
                    // Explorer takes the drive name from _LabelFromReg under the share's
                    // MountPoints2 key. Errors here are ignored because the drive is already
                    // connected and Connect still reports success.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\" + CloudDrive.MountKey(remoteName)))
                    {
                        key?.SetValue("_LabelFromReg", Label);
                    }
                }
                catch (Exception)
                {
                }
                return null;
            }

            // Known Win32 results get a specific German message. Any other code appears with its
            // number, so a result of 53 yields the default text containing 53.
            switch (result)
            {
                case 67:
                    return "Windows erreicht die Firmen-Cloud nicht als Laufwerk. Meist läuft der "
                        + "Windows-Dienst „WebClient“ nicht. Bitte einmal den PC neu starten und es erneut versuchen.";
                case 5:
                case 86:
                case 1326:
                    return "Die Anmeldung am Laufwerk wurde abgelehnt. Bitte erneut versuchen.";
                case 85:
                    return "Der Laufwerksbuchstabe " + letter + ": ist schon belegt.";
                case 1219:
                    return "Windows hat schon eine Verbindung mit anderen Zugangsdaten zu diesem Server. "
                        + "Bitte vorhandene Verbindung im Explorer trennen und erneut versuchen.";
                default:
                    return "Das Laufwerk ließ sich nicht verbinden (Windows-Fehler " + result + ").";
            }
        }

        /// <summary>
        /// Returns null for local or unmapped letters and for any other failure. The 512-character
        /// capacity is passed as the in/out buffer length.
        /// </summary>
        private static string Remote(char letter)
        {
            var buffer = new StringBuilder(512);
            int length = buffer.Capacity;
            if (WNetGetConnection(letter + ":", buffer, ref length) != 0)
            {
                return null;
            }
            return buffer.ToString();
        }

        private static bool SaveCredential(string host, string user, string password)
        {
            // Encoding.Unicode gives UTF-16, two bytes per character, so a 10-character password
            // yields a 20-byte blob; the native call expects the size in bytes.
            byte[] blob = Encoding.Unicode.GetBytes(password);
            // The blob must live in unmanaged memory because the struct carries only a pointer to
            // it.
            IntPtr blobPointer = Marshal.AllocCoTaskMem(blob.Length);
            try
            {
                Marshal.Copy(blob, 0, blobPointer, blob.Length);
                var credential = new Credential
                {
                    Type = CredTypeDomainPassword,
                    TargetName = host,
                    UserName = user,
                    CredentialBlob = blobPointer,
                    CredentialBlobSize = blob.Length,
                    Persist = CredPersistLocalMachine
                };
                return CredWrite(ref credential, 0);
            }
            finally
            {
                // The unmanaged copy of the password is zeroed before it is freed. This happens
                // whether CredWrite succeeded, failed or threw.
                Marshal.Copy(new byte[blob.Length], 0, blobPointer, blob.Length);
                Marshal.FreeCoTaskMem(blobPointer);
            }
        }
    }
}
