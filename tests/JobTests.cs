using Xunit;

namespace TjalfesMarrow.Tests
{
    public class JobTests : PluginTest
    {
        [Fact]
        public void TheAmuletIsMade()
        {
            Load();
            Assert.Equal("Tjalfes Marrow", Shared("TjalfesMarrow").m_name);
        }
    }
}
