/*
 * Checks library pieces that need no role store: each test builds its object directly, calls it,
 * and asserts on the returned value or on a file it wrote. User attributes are shown to live
 * inside the user's Comment string, so replacing Comment replaces them all. The dictionary is
 * round-tripped through XmlSerializer both on its own and nested inside Holder. The provider
 * collections are checked for their type and null guards, the error log is read back from the
 * folder named by the ErrorPath setting, and a JSON cookie string is turned into a user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CALLANIA.Enterprise.Security;
using OBBEVEX.Internal.MVC.Common;
using Xunit;

namespace Security.Tests
{
    // Jobs that need no server of their own: user attributes, the serializable dictionary, the provider
    // collections, the error log and the SSO cookie.
    public class BuildTests
    {
        [Fact]
        public void UserAttributesAreKeptAsXmlInComment()
        {
            var user = new ExtranetMembershipUser();
            user.SetUserAttribute("phone", "555-0100");
            user.SetUserAttribute("dept", "claims");
            // Setting phone a second time keeps one value, the later 555-0199.
            user.SetUserAttribute("phone", "555-0199");
            Assert.Contains("555-0199", user.Comment);
            Assert.Equal("555-0199", user.GetUserAttribute("phone"));
            Assert.Equal("claims", user.GetUserAttribute("dept"));
            // A missing key and a key differing only in case both give an empty string, not null,
            // so keys match case-sensitively.
            Assert.Equal(string.Empty, user.GetUserAttribute("absent"));
            Assert.Equal(string.Empty, user.GetUserAttribute("Phone"));

            // Comment text that is not XML drops every attribute, and the next SetUserAttribute
            // starts over from it rather than failing.
            user.Comment = "not xml";
            Assert.Equal(string.Empty, user.GetUserAttribute("phone"));
            user.SetUserAttribute("dept", "audit");
            Assert.Equal("audit", user.GetUserAttribute("dept"));
        }

        [Fact]
        public void SerializableDictionaryRoundTripsThroughXmlSerializer()
        {
            var properties = new SerializableDictionary<string, string> { { "owner", "claims" }, { "tier", "2" } };
            var serializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));
            var writer = new StringWriter();
            serializer.Serialize(writer, properties);
            var back = (SerializableDictionary<string, string>)serializer.Deserialize(new StringReader(writer.ToString()));
            // Assert.Equal compares the dictionaries entry by entry, so a round trip that lost or
            // changed a pair fails.
            Assert.Equal(properties, back);

            serializer.Serialize(writer = new StringWriter(), new SerializableDictionary<string, string>());
            // An empty dictionary must come back empty rather than throw.
            Assert.Empty((SerializableDictionary<string, string>)serializer.Deserialize(new StringReader(writer.ToString())));

            // As a member of another object, the reader must end after the dictionary's own element.
            var holderSerializer = new XmlSerializer(typeof(Holder));
            foreach (var dictionary in new[] { properties, new SerializableDictionary<string, string>() })
            {
                // After is written after Properties, so if the dictionary's reader stopped short
                // of its end element or read past it, After would not come back as "kept"; both
                // the filled and the empty dictionary are tried.
                holderSerializer.Serialize(writer = new StringWriter(), new Holder { Properties = dictionary, After = "kept" });
                var holder = (Holder)holderSerializer.Deserialize(new StringReader(writer.ToString()));
                Assert.Equal(dictionary, holder.Properties);
                Assert.Equal("kept", holder.After);
            }
        }

        /// <summary>
        /// Public fields, so XmlSerializer writes them in declaration order: Properties, then
        /// After.
        /// </summary>
        public class Holder
        {
            public SerializableDictionary<string, string> Properties;
            public string After;
        }

        [Fact]
        public void ProviderCollectionsRefuseOtherProviders()
        {
            // A role provider is none of the three collections' provider types, so each Add throws
            // ArgumentException; null gives ArgumentNullException instead.
            var wrong = new ExtranetRoleProvider();
            Assert.Throws<ArgumentException>(() => new AuthorizationProviderCollection().Add(wrong));
            Assert.Throws<ArgumentException>(() => new AuthorizationManagementProviderCollection().Add(wrong));
            Assert.Throws<ArgumentException>(() => new DelegationManagementProviderCollection().Add(wrong));
            Assert.Throws<ArgumentNullException>(() => new AuthorizationProviderCollection().Add(null));

            var provider = new ExtranetAuthorizationProvider();
            // The provider is stored under the name given to Initialize, which is how
            // collection["auth"] finds it.
            provider.Initialize("auth", new System.Collections.Specialized.NameValueCollection { { "applicationName", "PCS" } });
            var collection = new AuthorizationProviderCollection();
            collection.Add(provider);
            Assert.Same(provider, collection["auth"]);
        }

        [Fact]
        public void ErrorLogAppendsEntries()
        {
            string folder = System.Configuration.ConfigurationManager.AppSettings["ErrorPath"];
            Directory.CreateDirectory(folder);
            string log = Path.Combine(folder, "ProviderComplaintsInternalMVC.log");
            // Deleting the log first means the text read back holds only these two entries.
            File.Delete(log);
            Assert.True(ErrorLog.Write("first entry"));
            Assert.True(ErrorLog.Write("second entry", "BuildTests", "id=7"));
            string text = File.ReadAllText(log);
            Assert.Contains("Message: first entry", text);
            Assert.Contains("Called from: BuildTests", text);
            Assert.Contains("Data Values: id=7", text);
            // Entries are appended in call order.
            Assert.True(text.IndexOf("first entry") < text.IndexOf("second entry"));
        }

        [Fact]
        public void SsoCookieWithUserNameGivesThatUser()
        {
            // Cookie JSON whose user-name and key fields map onto the user's matching properties;
            // Claims is an empty array.
            string cookie = "{\"UserNameQUAVETEC\":\"qv.user7\",\"ProviderUserKeyQUAVETEC\":\"key-7\",\"Claims\":[]}";
            ExtranetMembershipUser user = FactoryMembership.GetUserByContextCookie(cookie);
            Assert.Equal("qv.user7", user.UserNameQUAVETEC);
            Assert.Equal("key-7", user.ProviderUserKeyQUAVETEC);
        }
    }
}
