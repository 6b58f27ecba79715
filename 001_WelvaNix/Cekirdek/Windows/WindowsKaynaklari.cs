/*
 * Reports the machine name as this computer's panel identity, detects Windows older than version
 * 6.2, and checks for or installs a root certificate in the local machine Root store.
 * LocalMachineEkle reads a PEM file embedded as a manifest resource and strips its armour lines.
 * It decodes the base64 body into a certificate and adds it with write access. It then searches
 * the store again by thumbprint, so its result comes from the store itself.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace WelvaNix.Cekirdek.Windows
{
    /// <summary>Bu bilgisayarın panelde tanındığı kimlik: makine adı.</summary>
    public sealed class WindowsMakineKaynagi : IMakineKaynagi
    {
        public string Kimlik { get { return Environment.MachineName; } }
    }

    /// <summary>Windows sürümü ve panelin TLS kök sertifikası (ISRG Root X1).</summary>
    public sealed class WindowsSistemBilgisi : ISistemBilgisi
    {
        private const string KokParmakIzi = "CABD2A79A1076A31F21D253635CB039D4329A5E8";

        /// <summary>Windows 8'den (6.2) eski.</summary>
        public bool EskiWindows
        {
            get
            {
                var os = Environment.OSVersion;
                // Only NT-family platforms are compared: Windows 7 reports 6.1, which is below 6.2
                // and counts as old, while 6.2 itself does not.
                return os.Platform == PlatformID.Win32NT && os.Version < new Version(6, 2);
            }
        }

        public bool KokSertifikaVar() { return LocalMachineVar(); }

        public static bool LocalMachineVar()
        {
            var depo = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                // With OpenExistingOnly, Open fails instead of creating a missing store, and the
                // finally block closes the store even if Find throws.
                depo.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                // Passing false for validOnly counts a matching certificate even if its chain
                // would not validate.
                return depo.Certificates.Find(X509FindType.FindByThumbprint, KokParmakIzi, false).Count > 0;
            }
            finally { depo.Close(); }
        }

        /// <summary>Çekirdekteki PEM'den LocalMachine\Root'a ekler (yönetici gerekir).</summary>
        public static bool LocalMachineEkle()
        {
            string pem;
            using (var s = typeof(WindowsSistemBilgisi).Assembly.GetManifestResourceStream("isrg-root-x1.pem"))
            using (var r = new StreamReader(s))
                pem = r.ReadToEnd();
            // Only the BEGIN and END lines are removed, and Convert.FromBase64String ignores the
            // line breaks left inside the body.
            string govde = pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
            var sertifika = new X509Certificate2(Convert.FromBase64String(govde.Trim()));
            var depo = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                // Opening LocalMachine Root for writing needs administrator rights, so Open throws
                // without them.
                depo.Open(OpenFlags.ReadWrite);
                depo.Add(sertifika);
            }
            finally { depo.Close(); }
            // The second search is by thumbprint, so an embedded certificate with a different
            // thumbprint gives false even after Add succeeds.
            return LocalMachineVar();
        }
    }
}
