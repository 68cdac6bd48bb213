/*
 * Checks the address rules that keep the page on the shop host and decide which links open
 * outside, and the limits on reading message JSON fields.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Elreza.ShopPC.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void AddressRulesKeepThePageOnTheShopAndOpenOnlySafeLinksOutside()
        {
            // Same origin means https, exactly the shop host, port 443 whether written or not, and
            // no user name.
            Assert.True(Policy.SameOrigin("https://shop.example:443/orders"));
            Assert.False(Policy.SameOrigin("http://shop.example/"));
            Assert.False(Policy.SameOrigin("https://shop.example.evil/"));
            Assert.False(Policy.SameOrigin("https://shop.example:8443/"));
            Assert.False(Policy.SameOrigin("https://user@shop.example/"));

            // Home, the root and index.html count as the main page, but other paths and other
            // hosts do not.
            Assert.True(Policy.MainPage(Policy.Home));
            Assert.True(Policy.MainPage("https://shop.example/"));
            Assert.True(Policy.MainPage("https://shop.example/index.html"));
            Assert.False(Policy.MainPage("https://shop.example/orders"));
            Assert.False(Policy.MainPage("https://example.org/login"));

            // External links must be https and free of spaces, control characters and user names,
            // and they must be short: a 4096-character address is refused.
            Assert.True(Policy.ExternalLink("https://example.org/a?b=c"));
            Assert.False(Policy.ExternalLink("http://example.org/"));
            Assert.False(Policy.ExternalLink("https://example.org/a b"));
            Assert.False(Policy.ExternalLink("https://example.org/\u0001"));
            Assert.False(Policy.ExternalLink("https://user@example.org/"));
            Assert.False(Policy.ExternalLink("https://example.org/" + new string('a', 4076)));
            Assert.False(Policy.ExternalLink(null));

            // Only the exact login query on the shop host passes; a fragment, an extra parameter
            // or another path fails.
            Assert.True(Policy.BrowserShopManagement("https://shop.example/login?open=shopmanagement"));
            Assert.False(Policy.BrowserShopManagement("https://shop.example/login?open=shopmanagement#x"));
            Assert.False(Policy.BrowserShopManagement("https://shop.example/login?open=shopmanagement&x=1"));
            Assert.False(Policy.BrowserShopManagement("https://shop.example/orders?open=shopmanagement"));
            Assert.False(Policy.BrowserShopManagement("https://example.org/login?open=shopmanagement"));
        }

        [Fact]
        public void MessageFieldsRefuseWhatTheyMustNotCarry()
        {
            Dictionary<string, object> message = Policy.Object("{\"id\":\"abc\",\"text\":\"a\\tb\\r\\n\",\"bell\":\"\\u0007\",\"number\":1}");
            // The maximum length is inclusive: three characters pass with 3 and throw with 2.
            Assert.Equal("abc", Policy.Text(message, "id", 3));
            // Tab, CR and LF are kept, while other control characters such as U+0007 are refused.
            Assert.Equal("a\tb\r\n", Policy.Text(message, "text", 10));
            Assert.Throws<InvalidDataException>(() => Policy.Text(message, "id", 2));
            Assert.Throws<InvalidDataException>(() => Policy.Text(message, "bell", 10));
            // A number or a missing field throws rather than being converted or defaulted.
            Assert.Throws<InvalidDataException>(() => Policy.Text(message, "number", 10));
            Assert.Throws<InvalidDataException>(() => Policy.Text(message, "missing", 10));

            // Null, a top-level array and a document of over 200000 characters all throw.
            Assert.Throws<InvalidDataException>(() => Policy.Object(null));
            Assert.Throws<InvalidDataException>(() => Policy.Object("[1]"));
            Assert.Throws<InvalidDataException>(() => Policy.Object("{\"a\":\"" + new string('a', 200000) + "\"}"));
        }
    }
}
