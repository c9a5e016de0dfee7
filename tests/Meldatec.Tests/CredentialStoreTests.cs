using System.IO;
using System.Xml.Serialization;
using Meldatec.Credentials;
using Xunit;

namespace Meldatec.Tests
{
    public class CredentialStoreTests
    {
        [Fact]
        public void FindsUsersByIdAndSurvivesXmlRoundTrip()
        {
            CredentialStore store = new CredentialStore();
            store.Users.Add(new UserCredentials(11, "a@example.com") { SessionCookie = "c1", Image = new byte[] { 1, 2, 3 } });
            store.Users.Add(new UserCredentials(22, "b@example.com"));

            XmlSerializer xs = new XmlSerializer(typeof(CredentialStore));
            StringWriter w = new StringWriter();
            xs.Serialize(w, store);
            CredentialStore back = (CredentialStore)xs.Deserialize(new StringReader(w.ToString()));

            Assert.Equal("b@example.com", back[22].EmailAddress);
            Assert.Equal("c1", back[11].SessionCookie);
            Assert.Equal(new byte[] { 1, 2, 3 }, back[11].Image);
            Assert.Null(back[33]);
        }
    }
}
