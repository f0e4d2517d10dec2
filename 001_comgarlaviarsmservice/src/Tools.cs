/*
 * Shared helpers for stream framing, registry settings, file ACLs and the stored password.
 * Integers are framed as 4 little-endian bytes, and strings as an int length followed by UTF-8
 * bytes. Settings live under HKLM\SOFTWARE\TRIGONE\RSMS. SavePassword writes an AES-encrypted
 * SHA-512 of uid plus password to datap.bin. CheckPassword decrypts that value, hashes it again
 * with a caller-supplied seed, and compares the result with what the client sent.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace com.garlavia.rsm.service
{
    internal static class Tools
    {
        private const string PASSWORD_FILE = "datap.bin";
        /// <summary>
        /// Writes the lowest byte first; for example 0x01020304 becomes 04 03 02 01.
        /// </summary>
        internal static void WriteInt(Stream stream, int val)
        {
            byte[] bytes = new byte[4];
            bytes[3] = (byte)((val >> 24) & 0xff);
            bytes[2] = (byte)((val >> 16) & 0xff);
            bytes[1] = (byte)((val >> 8) & 0xff);
            bytes[0] = (byte)((val >> 0) & 0xff);
            stream.Write(bytes, 0, 4);
        }

        /// <summary>
        /// Reads a length-prefixed UTF-8 string; a zero or negative length gives "" without reading
        /// further.
        /// </summary>
        internal static string ReadString(Stream stream)
        {
            int size = ReadInt(stream);
            if (size <= 0)
            {
                return "";
            }
            // The buffer is capped at 8192 bytes, and the loop repeats because Read may return
            // fewer bytes; for example a length of 10000 is read as 8192 and then 1808.
            byte[] buffer = new byte[Math.Min(size, 8192)];
            using (MemoryStream data = new MemoryStream())
            {
                int pos = 0;
                while (pos < size)
                {
                    int read = stream.Read(buffer, 0, Math.Min(buffer.Length, size - pos));
                    if (read <= 0)
                    {
                        throw new IOException("Stream ended after " + pos + " of " + size + " bytes of string.");
                    }
                    data.Write(buffer, 0, read);
                    pos += read;
                }
                // GetBuffer avoids a copy; passing Length excludes the stream's unused capacity.
                return Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length);
            }
        }

        /// <summary>
        /// Mirrors WriteInt: the first byte is the lowest. Four 0xFF bytes give -1, and an early
        /// end of stream throws IOException.
        /// </summary>
        internal static int ReadInt(Stream stream)
        {
            int length = 0;
            int shift = 0;
            for (int i = 0; i < 4; i++)
            {
                int b = stream.ReadByte();
                if (b == -1)
                {
                    throw new IOException("Can't byte number " + i + " for int stream ended.");
                }
                length = (b << (shift)) | length;
                shift += 8;
            }
            return length;
        }

        internal static string GetRandomString()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Creates a 32-hex-character uid on first use and persists it; SavePassword salts the hash
        /// with it, so a new uid makes a saved password fail to match.
        /// </summary>
        internal static string GetUid()
        {
            RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS");
            string uid = (string)rk.GetValue("uid");
            if (uid == null)
            {
                uid = Guid.NewGuid().ToString("N");
                rk.SetValue("uid", uid);
            }
            rk.Close();
            return uid;
        }

        /// <summary>
        /// Stored as a string, so only the exact text "True" counts, and a missing value means
        /// false.
        /// </summary>
        internal static bool GetCanSetController()
        {
            RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS");
            Object value = rk.GetValue("CanSetController");
            rk.Close();
            if (value == null)
            {
                return false;
            }
            else
            {
                return ((string)value) == "True";
            }
        }

        internal static void SetCanSetController(bool value)
        {
            RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS");
            // A bool is stored by RegistryKey as its string form, "True" or "False", which
            // GetCanSetController reads back.
            rk.SetValue("CanSetController", value);
            rk.Close();
        }

        /// <summary>
        /// Disables inheritance without copying inherited rules, removes explicit rules, then
        /// grants Administrators full control and Authenticated Users only Delete.
        /// </summary>
        internal static void SetFileSecurity(string filePath)
        {
            FileInfo pFileInfo = new FileInfo(filePath);
            FileSecurity pFileSecurity = pFileInfo.GetAccessControl();

            // Begin modifying the security:
            pFileSecurity.SetAccessRuleProtection(true, false);  // disable inheritance
            // Remove everything
            AuthorizationRuleCollection colRules = pFileSecurity.GetAccessRules(true, true, typeof(NTAccount));
            foreach (FileSystemAccessRule rule in colRules)
                pFileSecurity.RemoveAccessRule(rule);
            // Now add what we want:
            string fullAccessRole = (new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null))
                .Translate(typeof(NTAccount)).Value; // local Administrators group
            pFileSecurity.AddAccessRule(new FileSystemAccessRule(fullAccessRole, FileSystemRights.FullControl, AccessControlType.Allow));
            //add the rights to the file to remove
            pFileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.Delete, AccessControlType.Allow));
            // Commit the changes
            File.SetAccessControl(filePath, pFileSecurity);
        }

        /// <summary>
        /// The directory holding the executing assembly, taken from its CodeBase URI.
        /// </summary>
        internal static string GetAppFolder()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        }

        /// <summary>
        /// Only checks that the file exists; IsPasswordSet also checks that it decrypts.
        /// </summary>
        internal static bool IsPasswordSaved()
        {
            string path = Path.Combine(GetAppFolder(), PASSWORD_FILE);
            return File.Exists(path);
        }

        internal static bool SavePassword(string password)
        {
            try
            {
                // Stores the lowercase 128-character hex SHA-512 of uid plus password, never the
                // plain password.
                string encryptedPassword = Sha512(GetUid()+password).ToLower();
                string path = Path.Combine(GetAppFolder(), PASSWORD_FILE);
                File.WriteAllBytes(path, AES.Encrypt(encryptedPassword));
                // A failure to set the ACL is ignored; any other failure logs and returns false.
                try
                {
                    Tools.SetFileSecurity(path);
                }
                catch (Exception)
                {
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log(exception.Message + "\n" + exception.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Returns false for null or empty input, and also when the file is missing or does not
        /// decrypt.
        /// </summary>
        internal static bool CheckPassword(String password, String seed)
        {
            if (password == null || password.Length == 0) return false;
            try
            {
                string path = Path.Combine(GetAppFolder(), PASSWORD_FILE);
                byte[] buffer = File.ReadAllBytes(path);

                // The client must send lowercase hex SHA-512 of the stored hash concatenated with
                // the seed, so matching it requires knowing uid plus password.
                string encryptedPassword = Sha512(AES.Decrypt(buffer) + seed).ToLower();

                return encryptedPassword.Equals(password);
            }
            catch (Exception exception)
            {
                Logger.Log(exception.Message + "\n" + exception.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// True only when datap.bin exists and decrypts without an exception; the decrypted value
        /// itself is unused.
        /// </summary>
        internal static bool IsPasswordSet()
        {
            try
            {
                string path = Path.Combine(GetAppFolder(), PASSWORD_FILE);
                byte[] buffer = File.ReadAllBytes(path);

                string decryptedPassword = AES.Decrypt(buffer);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log(exception.Message + "\n" + exception.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Returns uppercase hex, 128 characters for 64 bytes; callers lowercase it before storing
        /// or comparing.
        /// </summary>
        internal static string Sha512(string str)
        {
            string stbTmp = GetAppFolder();
            using (SHA512Managed sha512 = new SHA512Managed())
            {
                byte[] b = sha512.ComputeHash(Encoding.UTF8.GetBytes(str));
                StringBuilder sb = new StringBuilder(b.Length * 2);
                foreach (byte value in b)
                {
                    sb.Append(value.ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reports whether the registry still holds a "pwd" value.
        /// </summary>
        internal static bool IsPasswordFromV2Set()
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS"))
                {
                    return (rk.GetValue("pwd") != null);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void DeletePasswordFromV2()
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS"))
                {
                    // DeleteValue throws when the value is absent, and the catch ignores that.
                    rk.DeleteValue("pwd");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
