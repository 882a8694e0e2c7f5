using Jalvirix.IRRecognition;
using Xunit;

namespace TALTEVAN.Tests
{
    public class IRRecognizerTests
    {
        [Fact]
        public void Smoke()
        {
            int err = 7;
            ushort rcf = 9;
            Assert.Equal(-1, IRRecognizer.applyPriorities(new processResultElement_t[0], ref err, ref rcf));
        }
    }
}
