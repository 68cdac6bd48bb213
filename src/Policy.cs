/*
 * Holds the fixed address rules and input checks the desktop host applies. These are URL tests for
 * the shop origin, its start pages, outside https links and the browser shop-management link, plus
 * bounded JSON parsing and string field reads. ReadRelease checks an RSA SHA-256 signature over a
 * Base64 payload before reading any field, then validates version, URL, digest and size into a
 * Release, which VerifyFile later compares with a downloaded file. Receipt reduces receipt HTML to
 * a whitelist of bare tags and re-encoded text inside a fixed printable page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Elreza.ShopPC
{
    public sealed class Release
    {
        public string Version;
        public string Url;
        public string Sha256;
        public long Size;
    }

    public static class Policy
    {
        public const string Origin = "https://shop.example";
        public const string Home = "https://shop.example/login?app=shop-desktop";
        public const string ReleaseUrl = "https://shop.example/downloads/shop-pc/release.json";
        /// <summary>
        /// 25165824 bytes is 24 MiB, the largest installer size ReadRelease accepts.
        /// </summary>
        public const int MaximumInstaller = 25165824;
        /// <summary>
        /// The 200000 length limit matches Object's own check, and nesting depth is capped at 12.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 200000, RecursionLimit = 12 };

        public static bool SameOrigin(string value)
        {
            Uri uri;
            // Requires https, this exact host, port 443 and no user info, so subdomains and other
            // explicit ports fail.
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == "https" && uri.Host == "shop.example" && uri.Port == 443 && uri.UserInfo == String.Empty;
        }

        public static bool MainPage(string value)
        {
            if (!SameOrigin(value)) return false;
            string path = new Uri(value).AbsolutePath;
            // Only the path is compared; query and fragment are ignored, so
            // /login?app=shop-desktop passes.
            return path == "/login" || path == "/" || path == "/index.html";
        }

        public static bool ExternalLink(string value)
        {
            Uri address;
            // Rejects control characters or spaces anywhere, lengths of 4096 or more, non-https
            // schemes and embedded user info; any host is allowed.
            return value != null && value.Length < 4096 && !Regex.IsMatch(value, "[\\x00-\\x20]")
                && Uri.TryCreate(value, UriKind.Absolute, out address) && address.Scheme == "https" && address.UserInfo == String.Empty;
        }

        public static bool BrowserShopManagement(string value)
        {
            if (!SameOrigin(value)) return false;
            Uri address = new Uri(value);
            // Path and query must match exactly, with no fragment, so extra parameters or a
            // different order fail.
            return address.AbsolutePath == "/login" && address.Query == "?open=shopmanagement" && address.Fragment == String.Empty;
        }

        public static string Text(IDictionary<string, object> obj, string key, int limit)
        {
            object raw;
            string value = obj.TryGetValue(key, out raw) ? raw as string : null;
            // A missing key, a non-string value, a value over the limit, or a control character
            // other than tab, line feed and carriage return all throw the same exception.
            if (value == null || value.Length > limit || Regex.IsMatch(value, "[\\x00-\\x08\\x0b\\x0c\\x0e-\\x1f]"))
                throw new InvalidDataException("Invalid field");
            return value;
        }

        public static Dictionary<string, object> Object(string value)
        {
            if (value == null || value.Length > 200000) throw new InvalidDataException("Message size");
            // A JSON array or scalar deserializes to another type and is rejected here.
            Dictionary<string, object> result = Json.DeserializeObject(value) as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("Message shape");
            return result;
        }

        public static Release ReadRelease(string envelope, string publicKey)
        {
            Dictionary<string, object> value = Object(envelope);
            // Invalid Base64 throws FormatException from Convert rather than InvalidDataException.
            byte[] payload = Convert.FromBase64String(Text(value, "payload", 8000));
            byte[] signature = Convert.FromBase64String(Text(value, "signature", 1500));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // The signature is checked over the raw payload bytes before any release field is
                // read.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Update signature");
            }
            // The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
            // characters.
            Dictionary<string, object> release = Object(new UTF8Encoding(false, true).GetString(payload));
            string version = Text(release, "version", 32);
            // 1.0.16 passes, while 1.0 and 1.0.16-beta fail.
            if (!Regex.IsMatch(version, "^\\d{1,3}\\.\\d{1,3}\\.\\d{1,4}$")) throw new InvalidDataException("Update version");
            string url = Text(release, "url", 300);
            // The URL must equal the path built from the version, e.g. 1.0.16 gives
            // .../shop-pc/1.0.16/elreza-shop-setup.exe.
            if (url != "https://shop.example/downloads/shop-pc/" + version + "/elreza-shop-setup.exe")
                throw new InvalidDataException("Update origin");
            string digest = Text(release, "sha256", 64);
            if (!Regex.IsMatch(digest, "^[a-f0-9]{64}$")) throw new InvalidDataException("Update digest");
            object rawSize; long size;
            // Size may be a JSON number or a numeric string and must lie between 10000 and
            // MaximumInstaller bytes inclusive.
            if (!release.TryGetValue("size", out rawSize) || !Int64.TryParse(Convert.ToString(rawSize, System.Globalization.CultureInfo.InvariantCulture), out size) || size < 10000 || size > MaximumInstaller)
                throw new InvalidDataException("Update size");
            return new Release { Version = version, Url = url, Sha256 = digest, Size = size };
        }

        public static bool VerifyFile(string path, Release release)
        {
            // Length is compared first, so a file of the wrong size is rejected without hashing.
            if (!File.Exists(path) || new FileInfo(path).Length != release.Size) return false;
            // The digest is rendered as lowercase hex, the only form ReadRelease accepts for
            // Sha256.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant() == release.Sha256;
        }

        public static string Receipt(string html, string paper)
        {
            if (html == null || html.Length > 131072) throw new InvalidDataException("Receipt size");
            // Only the inner content of the first body element is used, matched lazily up to the
            // first closing body tag.
            Match body = Regex.Match(html, "<body(?:\\s[^>]*)?>([\\s\\S]*?)</body\\s*>", RegexOptions.IgnoreCase);
            if (!body.Success) throw new InvalidDataException("Receipt body");
            HashSet<string> allowed = new HashSet<string>(new[] { "h1", "h2", "p", "ul", "ol", "li", "b", "strong", "span", "div", "br", "small", "hr", "table", "thead", "tbody", "tr", "td", "th" });
            StringBuilder safe = new StringBuilder();
            // Tokens are tags, text runs, or a lone "<". Text is decoded and then re-encoded, so
            // existing entities are not double-escaped and a stray "<" becomes &lt;.
            foreach (Match match in Regex.Matches(body.Groups[1].Value, "<[^>]*>|[^<]+|<"))
            {
                // Kept tags lose every attribute; only the name and a leading slash survive.
                // Disallowed names such as script are dropped, while the text between them stays
                // as encoded text.
                Match tag = Regex.Match(match.Value, "^<\\s*(/?)\\s*([a-z][a-z0-9]*)\\b[^>]*>$", RegexOptions.IgnoreCase);
                // Tokens that start with "<" but don't match a named tag, such as comments, fall
                // to the text branch and show up as visible escaped text.
                if (tag.Success)
                {
                    string name = tag.Groups[2].Value.ToLowerInvariant();
                    if (allowed.Contains(name)) safe.Append("<" + tag.Groups[1].Value + name + ">");
                }
                else safe.Append(System.Net.WebUtility.HtmlEncode(System.Net.WebUtility.HtmlDecode(match.Value)));
            }
            // Paper "58" gives a 48 mm body; any other value, including null, gives 72 mm.
            int width = paper == "58" ? 48 : 72;
            // The Content-Security-Policy meta sets default-src to none and allows only inline
            // style, so scripts, images and other fetches in the page are blocked.
            return "<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\"><style>@page{size:auto;margin:2mm}body{font-family:Malgun Gothic,sans-serif;color:#000;font-size:12px;max-width:" + width + "mm;margin:0;overflow-wrap:anywhere}h1{font-size:19px;margin:0 0 8px}p{margin:5px 0}ul{list-style:none;padding:0;border-block:1px dashed #000}li{padding:6px 0;border-bottom:1px dotted #888}strong{white-space:nowrap}table{width:100%;border-collapse:collapse}td,th{text-align:left}</style></head><body>" + safe + "</body></html>";
        }
    }
}
