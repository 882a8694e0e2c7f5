using Jalvirix.IRRecognition;
using Xunit;

namespace TALTEVAN.Tests
{
    /// <summary>
    /// IR auto-learn and the saved pulse check pick the recommended RCF with applyPriorities.
    /// </summary>
    public class IRRecognizerTests
    {
        private const uint DONE = 2;
        private const uint DEFAULT = 4;

        private static processResultElement_t[] Results(params uint[] states)
        {
            processResultElement_t[] results = new processResultElement_t[states.Length];
            for (int i = 0; i < states.Length; i++)
            {
                results[i].rcfId = (ushort)(10 + i);
                results[i].pulseToAppDataResult = states[i];
            }
            return results;
        }

        [Theory]
        [InlineData(new uint[] { 7, DONE, DEFAULT, DEFAULT }, 11, 0)]   // one DONE wins over DEFAULTs
        [InlineData(new uint[] { DONE, 9, DONE }, 10, 2)]              // several DONEs: the first, err 2
        [InlineData(new uint[] { DEFAULT, DONE, DONE }, 10, 1)]        // DONEs with a DEFAULT: the DEFAULT, err 1
        [InlineData(new uint[] { 0, DEFAULT }, 11, 0)]                 // one DEFAULT
        [InlineData(new uint[] { DEFAULT, DEFAULT }, 10, 1)]           // several DEFAULTs: the first, err 1
        public void ApplyPrioritiesPicksByTheStatedRules(uint[] states, int expectedRcf, int expectedErr)
        {
            int err = -5;
            ushort rcf = 0;

            Assert.Equal(0, IRRecognizer.applyPriorities(Results(states), ref err, ref rcf));
            Assert.Equal(expectedRcf, rcf);
            Assert.Equal(expectedErr, err);
        }

        [Fact]
        public void ApplyPrioritiesWithNothingUsableLeavesTheOutputs()
        {
            int err = 7;
            ushort rcf = 9;

            Assert.Equal(-1, IRRecognizer.applyPriorities(Results(1, 3, 5), ref err, ref rcf));
            Assert.Equal(7, err);
            Assert.Equal(9, rcf);
        }
    }
}
