/*
 * Creates and loads the service's self-signed certificate, kept as a PKCS#12 file named server.pfx
 * in the application folder. GetCertificate looks for that file, generates it through
 * GeneratePrivatePfxFile when it is absent, then opens it with the fixed password. GeneratePfx
 * builds the certificate and RSA key with the Mono.Security builders and packs both into one
 * PKCS#12 blob. The loading and creating entry points turn any exception into null or false.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Mono.Security;
using Mono.Security.X509;

namespace com.garlavia.rsm.service
{
    public class PFXTools
    {
        private const string FILENAME = "server.pfx";
        private const string CERT_NAME = "RemoteSystemMonitor";
        private const string CERT_PASSWORD = "RemoteSystemMonitor";

        /// <summary>
        /// Any failure, such as a missing file or a wrong password, yields null instead of an
        /// exception.
        /// </summary>
        internal static X509Certificate2 LoadCertificate(string path)
        {
            try
            {
                return new X509Certificate2(path, CERT_PASSWORD);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static bool CreatePrivatePfxFile(string path)
        {
            try
            {
                GeneratePrivatePfxFile(path, CERT_NAME, CERT_PASSWORD);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string GetCertificatePath()
        {
            string folder = Tools.GetAppFolder();
            return Path.Combine(folder, FILENAME);
        }

        /// <summary>
        /// The file is generated at most once; later calls reuse it, and any failure in generating
        /// or loading returns null.
        /// </summary>
        internal static X509Certificate2 GetCertificate()
        {
            try
            {
                string folder = Tools.GetAppFolder();
                folder = Path.Combine(folder, FILENAME);
                if (!File.Exists(folder))
                {
                    GeneratePrivatePfxFile(folder, CERT_NAME, CERT_PASSWORD);
                }
                return new X509Certificate2(folder, CERT_PASSWORD);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void GeneratePrivatePfxFile(string path)
        {
            GeneratePrivatePfxFile(path, CERT_NAME, CERT_PASSWORD);
        }

        /// <summary>
        /// The bytes are written before the ACL is changed, and a failure to change the ACL is
        /// ignored, so the file stays in place either way.
        /// </summary>
        internal static void GeneratePrivatePfxFile(string path, string certificateName, string password)
        {
            byte[] bytes = GeneratePfx(certificateName, password);
            File.WriteAllBytes(path, bytes);
            try
            {
                Tools.SetFileSecurity(path);
            }
            catch (Exception)
            {
            }
        }

        internal static byte[] GeneratePfx()
        {
            return GeneratePfx(CERT_NAME, CERT_PASSWORD);
        }

        /// <summary>
        /// Issuer and subject are the same name, and the certificate is signed with its own key, so
        /// it is self-signed. It is a version 3 certificate with a fresh 2048-bit RSA key and
        /// SHA256, valid from now for 200 years.
        /// </summary>
        internal static byte[] GeneratePfx(string certificateName, string password)
        {
            byte[] serialNumber = GenerateSerialNumber();
            string distinguishedName = string.Format("CN={0}", certificateName);

            DateTime issueDate = DateTime.Now;
            DateTime expirationDate = DateTime.Now.AddYears(200);

            System.Security.Cryptography.RSA rsaKey = new RSACryptoServiceProvider(2048);
            string hashAlgorithm = "SHA256";

            X509CertificateBuilder builder = new X509CertificateBuilder(3);
            builder.SerialNumber = serialNumber;
            builder.IssuerName = distinguishedName;
            builder.NotBefore = issueDate;
            builder.NotAfter = expirationDate;
            builder.SubjectName = distinguishedName;
            builder.SubjectPublicKey = rsaKey;
            builder.Hash = hashAlgorithm;

            byte[] cert = builder.Sign(rsaKey);

            PKCS12 pkcs12 = new PKCS12();
            pkcs12.Password = password;

            Hashtable attributes = GetAttributes();
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(cert), attributes);
            pkcs12.AddPkcs8ShroudedKeyBag(rsaKey, attributes);

            return pkcs12.GetBytes();
        }

        /// <summary>
        /// OID 1.2.840.113549.1.9.21 is the PKCS#9 localKeyId; giving the certificate and the key
        /// bag the same value {1,0,0,0} pairs them inside the PKCS#12.
        /// </summary>
        private static System.Collections.Hashtable GetAttributes()
        {
            System.Collections.ArrayList list = new System.Collections.ArrayList();
            list.Add(new Byte[4] { 1, 0, 0, 0 });
            Hashtable hashtable = new Hashtable(1);
            hashtable.Add("1.2.840.113549.1.9.21", list);
            return hashtable;
        }

        /// <summary>
        /// The 16 GUID bytes become the serial number. Clearing the top bit of the first byte keeps
        /// it positive as a DER integer; for example 0xC3 becomes 0x43.
        /// </summary>
        private static byte[] GenerateSerialNumber()
        {
            byte[] bytes = Guid.NewGuid().ToByteArray();
            if ((bytes[0] & 0x80) == 0x80)
                bytes[0] -= 0x80;
            return bytes;
        }

        /// <summary>
        /// Opens a PKCS#12 blob and returns the DER bytes of the certificate carrying the same
        /// localKeyId attribute.
        /// </summary>
        public static byte[] GetCertificateForBytes(byte[] pfx, string password)
        {
            PKCS12 pkcs12 = new PKCS12(pfx, password);
            Mono.Security.X509.X509Certificate x509Certificate = pkcs12.GetCertificate(GetAttributes());
            return x509Certificate.RawData;
        }
    }
}
