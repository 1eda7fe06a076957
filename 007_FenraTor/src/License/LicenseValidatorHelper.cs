/*
 * Keeps one shared LicenseKey, loaded from a license file in the user's application data folder,
 * and decides whether it is usable. IsValid first checks the stored copy's signature against the
 * embedded RSA public key. Only if that check fails does it refresh the key from the server with
 * the access token and save the result. On either path, feature 1 must be set and not expired.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SKM.V3;
using SKM.V3.Methods;

namespace FenraTor.License
{
    public sealed class LicenseValidatorHelper
    {
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Matches four groups of five word characters joined by hyphens, so a complete key is 23
        /// characters long.
        /// </summary>
        public static Regex KeyRegex = new Regex("^\\w{5}-\\w{5}-\\w{5}-\\w{5}$");
        public static readonly string LicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenraTor",
            "license.lic");

        private const int ProductId = 0;
        private const string Token =
            "YOUR_CRYPTOLENS_ACCESS_TOKEN";
        private const string PublicKey =
            "<RSAKeyValue><Modulus>1I2/k3OXb7AS2aruC0B7OqPNQGPy4zCsBydPbifTJjcSj4nW/9JFjKO1d2ESAJRHHKW53Us86IWK/N9WJMGaGizblSohYH4ZotyLK3Afn5gTGqxovUvNuRPYeeeNmvtsUI4LAExfdYd2w/qN/Qv0ifzoebrD5OpcYzQ1pc/GGIp7o5qk82RhFS7R6thsbe7MJb+reTNDmzm6YrZ7UsxPvo97XCtQB844IqK1AV8UKMX2zvDJDEDGkVgLv6C2+mer/Nr3mkDk5vpSXPaWshlFUtMXscGHDpMvGJDdFV6eVryewIK6At88e2U1XcVVb30CJ1WQflJYoM8TZgR6M/I3RQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private static volatile LicenseValidatorHelper instance;

        /// <summary>
        /// Private, so Instance is the only way in; when loading the file returns null, an empty
        /// key carrying the product id is used instead.
        /// </summary>
        private LicenseValidatorHelper()
        {
            License = new LicenseKey().LoadFromFile(LicensePath);
            if (License == null)
            {
                License = new LicenseKey();
                License.ProductId = ProductId;
            }
        }

        public LicenseKey License { get; }

        public static LicenseValidatorHelper Instance
        {
            get
            {
                // Double-checked locking: the volatile field lets the unlocked read skip the lock
                // once the instance exists, and the second check inside the lock stops two threads
                // from both constructing it.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new LicenseValidatorHelper();
                    }
                }

                return instance;
            }
        }

        public static Version AppVersion
        {
            get
            {
                var assembly = typeof(LicenseValidatorHelper).Assembly;
                // Prefers the file version attribute; when it is absent or cannot be parsed, the
                // assembly version is used.
                return Version.TryParse(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out var version)
                    ? version
                    : assembly.GetName().Version;
            }
        }

        public bool IsValid(bool saveToLicFile = false)
        {
            if (License.HasValidSignature(PublicKey, 90).IsValid())
            {
                return License.HasFeature(1).HasNotExpired().IsValid();
            }

            if (License.Refresh(Token, true))
            {
                SaveToFile();

                return License.HasFeature(1).HasNotExpired().IsValid();
            }

            return false;
        }

        public void SaveToFile()
        {
            License.SaveToFile(LicensePath);
        }
    }
}
