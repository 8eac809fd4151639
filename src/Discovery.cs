/*
 * Checks a signed list of update sources. The signature over the raw bytes is verified first, and
 * then the JSON is parsed with tight size and nesting limits and every field is range-checked. The
 * caller passes the lowest acceptable sequence, so an older list can be refused.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace HamsterClient
{
    public sealed class Channel
    {
        public int schema { get; set; }
        public long sequence { get; set; }
        public string expires_utc { get; set; }
        public string[] sources { get; set; }
    }

    public static class Discovery
    {
        public static Channel Verify(byte[] bytes, string signature, string key, long minimum, DateTimeOffset now, bool allowExpiredSeeds = false)
        {
            Trust.VerifySignature(bytes, signature, key);
            var serializer = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 8 };
            // The strict UTF-8 decoder throws on invalid bytes instead of substituting them.
            Channel channel = serializer.Deserialize<Channel>(new UTF8Encoding(false, true).GetString(bytes));
            DateTimeOffset expires;
            // Rules: schema 1 and a sequence at least minimum. The expiry must be in the exact
            // yyyy-MM-ddTHH:mm:ssZ form, in the future unless allowExpiredSeeds is set, and at
            // most 7 days ahead. The list needs 1 to 8 sources.
            if (channel == null || channel.schema != 1 || channel.sequence < minimum
                || !DateTimeOffset.TryParseExact(channel.expires_utc, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out expires)
                || (expires <= now && !allowExpiredSeeds) || expires > now.AddDays(7) || channel.sources == null || channel.sources.Length == 0
                || channel.sources.Length > 8)
                throw new InvalidDataException("Неверный или просроченный список источников.");
            var unique = new System.Collections.Generic.HashSet<string>();
            foreach (string source in channel.sources)
            {
                Uri uri = Trust.Https(source);
                // Each source must be a bare origin: no path beyond "/", no query, and no trailing
                // slash in the text. No two sources may normalize to the same URI, for example two
                // that differ only in host case.
                if (uri.AbsolutePath != "/" || uri.Query != "" || source.EndsWith("/") || !unique.Add(uri.AbsoluteUri))
                    throw new InvalidDataException("Неверный адрес источника.");
            }
            return channel;
        }
    }
}
