/*
 * Decides whether the update server's TLS certificate is accepted. Configure installs Validate as
 * the process-wide ServicePointManager callback when a pin is given, so it must run before
 * requests are made. Without a pin it changes nothing, and default validation applies.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace HamsterClient
{
    // Certificate validation for the update host. With a pinned root the chain is built against that anchor
    // and must end at it; without one only chains the system already trusts are accepted.
    public static class TlsTrust
    {
        public static bool Validate(X509Certificate certificate, X509Chain supplied,
                                    SslPolicyErrors errors, string rootBase64)
        {
            if (string.IsNullOrEmpty(rootBase64))
            {
                // No pin: any name/chain problem fails closed.
                return errors == SslPolicyErrors.None;
            }
            // Even with a pin, a missing certificate or a host-name mismatch rejects. Chain errors
            // are ignored here because the chain is rebuilt below.
            if (certificate == null || (errors & (
                    SslPolicyErrors.RemoteCertificateNotAvailable |
                    SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
            {
                return false;
            }
            try
            {
                // Bad base64 throws FormatException and bad certificate bytes throw
                // CryptographicException; both are caught below and return false.
                using (var anchor = new X509Certificate2(Convert.FromBase64String(rootBase64)))
                using (var leaf = new X509Certificate2(certificate))
                using (var chain = new X509Chain())
                {
                    // The anchor and the server-sent certificates go into ExtraStore so the
                    // builder can reach an anchor the system store does not hold.
                    chain.ChainPolicy.ExtraStore.Add(anchor);
                    if (supplied != null)
                    {
                        foreach (var element in supplied.ChainElements)
                        {
                            chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                        }
                    }
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Revocation is skipped. The unknown-authority flag lets Build succeed on a
                    // chain ending at the untrusted anchor.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
                    if (!chain.Build(leaf) || chain.ChainElements.Count == 0)
                    {
                        return false;
                    }
                    // Only UntrustedRoot is tolerated, as expected for the anchor; any other
                    // status, such as expiry, rejects.
                    foreach (var status in chain.ChainStatus)
                    {
                        if (status.Status != X509ChainStatusFlags.NoError &&
                            status.Status != X509ChainStatusFlags.UntrustedRoot)
                        {
                            return false;
                        }
                    }
                    // The chain's top must be byte-identical to the anchor, so a chain ending at
                    // any other root fails.
                    var top = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                    return Convert.ToBase64String(top.RawData) == Convert.ToBase64String(anchor.RawData);
                }
            }
            catch (System.Security.Cryptography.CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }

        public static void Configure(string rootBase64)
        {
            if (string.IsNullOrEmpty(rootBase64))
            {
                return; // system store only
            }
            // This replaces any earlier callback for every connection in the process.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => Validate(certificate, chain, errors, rootBase64);
        }
    }
}
