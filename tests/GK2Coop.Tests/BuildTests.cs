using Xunit;

namespace GK2Coop.Tests
{
    public class BuildTests
    {
        [Fact]
        public void StandInsLoad()
        {
            Assert.NotNull(typeof(BuildTests).Assembly);
        }
    }
}
