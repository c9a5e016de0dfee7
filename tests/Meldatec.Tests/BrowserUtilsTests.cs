using Meldatec.Utilities;
using Xunit;

namespace Meldatec.Tests
{
    public class BrowserUtilsTests
    {
        [Fact]
        public void AddressesCarryTheIdsAndEscapeWhatTheyTakeIn()
        {
            Assert.Equal("http://albums.meldatec.com/user/42/album/7?key=p%2Fw%20d%26x",
                BrowserUtils.GetIsolatedUri(42, "p/w d&x", 7));

            // The video page opens through the session page, which signs the browser in first.
            Assert.Equal("http://albums.meldatec.com/session?cookie=a%2Bb%3D&redirect=" +
                "http%3A%2F%2Falbums.meldatec.com%2Fvideo%2Fpreview%3Falbum%3D1%26section%3D2%26image%3D3%26bgcolor%3DF3F3F3",
                BrowserUtils.GetVideoPreviewUri("a+b=", 1, 2, 3, "F3F3F3"));
            Assert.Equal("http://albums.meldatec.com/video/preview?album=1&section=2&image=3&bgcolor=F3F3F3",
                BrowserUtils.GetVideoPreviewUri(null, 1, 2, 3, "F3F3F3"));
        }
    }
}
