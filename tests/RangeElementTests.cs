/*
 * Tests the code tests behind IRangeElement that counting codes are built from.
 */
using Xunit;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    public class RangeElementTests
    {
        /// <summary>
        /// The range D100 to D125 takes D100 and D1259, but not D130, D099, a code with another
        /// letter, or the shorter D11.
        /// </summary>
        [Theory]
        [InlineData("D100", true)]
        [InlineData("D1259", true)]
        [InlineData("D130", false)]
        [InlineData("D099", false)]
        [InlineData("X112", false)]
        [InlineData("D11", false)]
        public void MultiValueRangeElementMatchesDCodesInTheRange(string code, bool expected)
        {
            Assert.Equal(expected, new MultiValueRangeElement("D100", "D125").Matches(code));
        }

        /// <summary>
        /// Each element trims its own values, so ' A1' in the list matches A1. The code passed in
        /// is compared as given, so ' A1' fails.
        /// </summary>
        [Theory]
        [InlineData("A1", true)]
        [InlineData(" A1", false)]
        public void ArrayAndSingleValueRangeElementsMatchTheirTrimmedValuesExactly(string code, bool expected)
        {
            Assert.Equal(expected, new ArrayRangeElement(new[] { " A1", "A2 " }).Matches(code));
            Assert.Equal(expected, new SingleValueRangeElement(" A1 ").Matches(code));
        }
    }
}
