// Stand-in for the Cryptolens licensing client (SKM.V3). It stands in for the licence server too,
// and that server always refuses: no signature is ever valid, no refresh succeeds, no key or
// feature is ever granted. Only the members FenraTor calls are here.
using System;
using System.IO;

namespace SKM.V3
{
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string CompanyName { get; set; }
    }

    public class LicenseKey
    {
        public int ProductId { get; set; }
        public string Key { get; set; }
        public DateTime Expires { get; set; }
        public Customer Customer { get; set; }

        // Features are only ever granted by a signed answer of the licence server, which never comes.
        public bool F5 { get; private set; }
        public bool F6 { get; private set; }

        /// <summary>Reads the key text stored by SaveToFile; null when there is no file.</summary>
        public LicenseKey LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            Key = File.ReadAllText(path).Trim();
            return this;
        }

        public void SaveToFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Key ?? "");
        }

        /// <summary>The licence server's stand-in refuses every refresh.</summary>
        public bool Refresh(string token, bool signatureCheck) => false;
    }
}

namespace SKM.V3.Methods
{
    /// <summary>
    /// The check chain: each step returns the key when it passes and null when it fails, and
    /// IsValid tells whether the chain passed. No signature is valid here, so no key has features.
    /// </summary>
    public static class Helpers
    {
        public static LicenseKey HasValidSignature(this LicenseKey licenseKey, string rsaPublicKey, int signatureExpirationInterval) => null;

        public static LicenseKey HasFeature(this LicenseKey licenseKey, int feature) =>
            licenseKey != null && ((feature == 5 && licenseKey.F5) || (feature == 6 && licenseKey.F6)) ? licenseKey : null;

        public static LicenseKey HasNotExpired(this LicenseKey licenseKey) =>
            licenseKey != null && licenseKey.Expires > DateTime.UtcNow ? licenseKey : null;

        public static bool IsValid(this LicenseKey licenseKey) => licenseKey != null;
    }
}
