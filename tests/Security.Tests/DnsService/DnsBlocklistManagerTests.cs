using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.Logging;
using Torvabex.DNS.Service.SDK.Model;
using Xunit;

namespace Security.Tests.DnsService
{
    /// <summary>
    /// The block-list manager's own jobs: list state, enabling lists, QueryBlock's rules, the URL
    /// gate and restoring the lists on a restart.
    /// </summary>
    [Collection(DnsTestFolder.Collection)]
    public class DnsBlocklistManagerTests
    {
        [Fact]
        public async Task BlockListState_DisableAndEnableAList()
        {
            using var folder = new DnsTestFolder();
            var ads = folder.WriteBlockList("ads", false, "ads.example");
            var manager = new DnsBlocklistManager(folder.Db, folder.Log, new DnsBlockReporter(folder.Db, folder.Log));
            await manager.Initialize(new DnsSettings { EnableBlocks = true, BlockListInfos = [ads] });

            var state = manager.GetBlockListState();
            Assert.Equal("ads", Assert.Single(state.BlockListInfo).Type);
            Assert.Empty(state.BlockListErrors);
            Assert.Equal("ads", manager.QueryBlock("ADS.example.").BlockReason);

            manager.EnableBlockList("ads", false);
            var disabled = manager.QueryBlock("ads.example");
            Assert.False(disabled.IsBlocked);
            Assert.True(disabled.BlockListDisabled);
            Assert.Equal("ads", disabled.BlockListName);
            Assert.Equal(["ads"], manager.GetBlockListState().DisabledBlockLists);

            manager.EnableAllBlockLists();
            Assert.True(manager.QueryBlock("ads.example").IsBlocked);
            Assert.Empty(manager.GetBlockListState().DisabledBlockLists);
        }

        [Fact]
        public async Task HostsFileFromAFileUri_TabSeparatedAndCommentedLinesBlock()
        {
            using var folder = new DnsTestFolder();
            var ads = folder.WriteBlockList("ads", false, "0.0.0.0\ttabbed.example", "0.0.0.0 commented.example # tracker");
            ads.SourceUrl = new Uri(ads.SourceUrl).AbsoluteUri;
            var manager = new DnsBlocklistManager(folder.Db, folder.Log, new DnsBlockReporter(folder.Db, folder.Log));
            await manager.Initialize(new DnsSettings { EnableBlocks = true, BlockListInfos = [ads] });

            Assert.Empty(manager.GetBlockListState().BlockListErrors);
            Assert.Equal("ads", manager.QueryBlock("tabbed.example").BlockReason);
            Assert.Equal("ads", manager.QueryBlock("commented.example").BlockReason);
        }

        [Fact]
        public async Task QueryBlock_NeverBlockWhiteListAndUrlGateBeatBlackListAndLists()
        {
            using var folder = new DnsTestFolder();
            var ads = folder.WriteBlockList("ads", false, "ads.example", "gated.example");
            var manager = new DnsBlocklistManager(folder.Db, folder.Log, new DnsBlockReporter(folder.Db, folder.Log));
            await manager.Initialize(new DnsSettings { EnableBlocks = true, BlockListInfos = [ads], NeverBlock = ["never.example"] });

            manager.UpdateDomainBlackList("black.example", true);
            manager.UpdateDomainBlackList("never.example", true);
            var black = manager.QueryBlock("black.example");
            Assert.True(black.IsBlocked);
            Assert.Equal("blacklist", black.BlockReason);
            Assert.False(manager.QueryBlock("never.example").IsBlocked);

            manager.UpdateDomainWhiteList("black.example", true);
            manager.UpdateDomainWhiteList("ads.example", true);
            Assert.False(manager.QueryBlock("black.example").IsBlocked);
            Assert.True(manager.QueryBlock("ads.example").IsWhitelisted);
            Assert.False(manager.QueryBlock("ads.example").IsBlocked);

            manager.SetOpenUrlGate(["https://www.gated.example/page"]);
            Assert.Equal(["gated.example"], manager.UrlGateInfo.UrlDomains);
            var gated = manager.QueryBlock("www.gated.example");
            Assert.True(gated.IsUrlGateOpen);
            Assert.False(gated.IsBlocked);

            manager.ClearDomainWhiteList();
            manager.ClearDomainBlackList();
            Assert.True(manager.QueryBlock("ads.example").IsBlocked);
            Assert.False(manager.QueryBlock("black.example").IsBlocked);
        }

        [Fact]
        public async Task Restart_RestoresCompressedListAndLocalOverrides()
        {
            using var folder = new DnsTestFolder();
            var malware = folder.WriteBlockList("malware", true, "bad.example");
            var reporter = new DnsBlockReporter(folder.Db, folder.Log);
            var first = new DnsBlocklistManager(folder.Db, folder.Log, reporter);
            await first.Initialize(new DnsSettings { EnableBlocks = true, BlockListInfos = [malware] });
            Assert.True(first.QueryBlock("bad.example").IsBlocked);
            first.UpdateDomainBlackList("black.example", true);

            // A restart: the saved list is read back from its local (still compressed) copy.
            var second = new DnsBlocklistManager(folder.Db, folder.Log, reporter);
            await second.Initialize(new DnsSettings { EnableBlocks = true });

            Assert.Empty(second.GetBlockListState().BlockListErrors);
            Assert.Equal("malware", second.QueryBlock("bad.example").BlockReason);
            Assert.True(second.QueryBlock("black.example").IsBlocked);
        }
    }
}
