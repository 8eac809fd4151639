/*
 * Holds the update client's fixed settings: the manifest address (overridable through the
 * environment), an RSA public key in XML form, an optional base64 root certificate for TLS
 * pinning, and a minimum sequence value.
 */
using System;

namespace HamsterClient
{
    internal static class BuildConfig
    {
        /// <summary>
        /// HAMSTER_MANIFEST_URL, when set, replaces the built-in address; it is read each time.
        /// </summary>
        internal static string ManifestUrl { get { return Environment.GetEnvironmentVariable("HAMSTER_MANIFEST_URL") ?? "https://203.0.113.45/stable/release.json"; } }
        /// <summary>
        /// XML key-value form holding base64 modulus and exponent, the format RSA.FromXmlString
        /// reads.
        /// </summary>
        internal const string PublicKey = "<RSAKeyValue><Modulus>tstKh44agQBF4uyfqONBLBzA+CeAZ5KKotc92iv1NovM98yBodk3D75l0TZOeg0Ut0r2nTt21M78I+r1cIYvN6hizlRGWv9mKf6OiZPisfWIMOZRf1ycvmCE6fv2qVdqLk7UwXMI34ad6AjcCJgFuMbcjG9XAq9b/7P1jYC5bOahFbdXT5dGeoI4DRRp5RRoAzMZSZu0KGdPZlOntp8lrjJQW9hQlg8n1PinGtY8B5ZWMpRQ3eXSGT9FS6/iOEToll3aFp/3igbMlDX/6v1LWtdTnDCOuyOZABxdI9qgJP8fFPKAnJwhqdUJPhG5pn5Kuvcm9g+vNGI0v2kSbsW7C5OlhzttC3JUhsFufmWNPodVbXbECN47LRyvQb9+qZA+a/PGKKyNJQvSKBwqVIYBl9ox1TFZYM3YsjWyY9rMpO94c2x1B0ZHR/SqNkRTBfrL7/wB75lNopyDpn7hCoDgeoKTKe2GcVuAAcC8BVBgAanZtY7CrPGbXW8SAn2QhVGF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Base64 certificate bytes; TlsTrust treats null or empty as "no pin".
        /// </summary>
        internal const string RootCertificate = "";
        internal const long MinimumSequence = 1L;
    }
}
