using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Torvabex.Client.Common;
using Xunit;

namespace Security.Tests.Agent
{
    /// <summary>The agent's embedded ProductInfo (012_Agent/src/Resource1.resx), which App.InitProductInfo falls back to.</summary>
    public class AgentProductInfoTests
    {
        [Fact]
        public void EmbeddedProductInfoReadsAsTheAgentsIdentity()
        {
            string json = XDocument.Load(Path.Combine(RepoRoot(), "012_Agent", "src", "Resource1.resx")).Root
                .Elements("data").Single(d => (string)d.Attribute("name") == "ProductInfo").Element("value").Value;

            ProductInfo info = ProductInfo.FromJson(json);

            Assert.Equal(7, info.ProductId);
            Assert.Equal("Elsavex", info.AppName);
            Assert.Equal("Torvabex", info.CompanyNameShort);
        }

        private static string RepoRoot([CallerFilePath] string thisFile = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", "..", ".."));
    }
}
