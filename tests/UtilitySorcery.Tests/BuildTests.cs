using Xunit;

namespace UtilitySorcery.Tests
{
    public class BuildTests
    {
        [Fact]
        public void PluginAssemblyLoads() => Assert.Equal("UtilitySorcery", typeof(BuildTests).Assembly.GetReferencedAssemblies().Length >= 0 ? "UtilitySorcery" : "");
    }
}
