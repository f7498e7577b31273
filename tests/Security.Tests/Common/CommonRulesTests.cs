using System.Security.Cryptography;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Encryption;
using Xunit;

namespace Security.Tests.Common
{
    public class CommonRulesTests
    {
        [Fact]
        public void CommandLineArgs_ParsesEveryFormCaseInsensitively()
        {
            var args = new CommandLineArgs(new[] { "-agentId=abc", "-Port:8080", "channel=beta", "-showConsole", "uninstall", "-frontUrl=https://h/x?a=b" });

            Assert.Equal("abc", args["AGENTID"]);
            Assert.Equal("8080", args["port"]);
            Assert.Equal("beta", args["channel"]);
            Assert.True(args.ContainsKey("showconsole"));
            Assert.True(args.ContainsKey("uninstall"));
            Assert.Equal("https://h/x?a=b", args["frontUrl"]);
            Assert.Null(args["missing"]);

            args.RemoveArgument("showConsole");
            args.AddKey("showUI");
            Assert.False(args.ContainsKey("showConsole"));
            Assert.Contains("-showUI", args.ToString(-1, -1));
        }

        [Fact]
        public void Aes_RoundTripsAndWrongKeyThrows()
        {
            AESKeyParams key = KeyGen.GetClientSessionKey("base", Guid.NewGuid());
            byte[] cipher = AESEncryption.EncryptStringToBytes("secret text", key);

            Assert.Equal("secret text", AESEncryption.DecryptStringFromBytes(cipher, key));
            Assert.ThrowsAny<CryptographicException>(() => AESEncryption.DecryptStringFromBytes(cipher, AESEncryption.GetTestEncryptionKey()));
        }

        [Fact]
        public void KeyGen_BothEndsDeriveTheSameKey()
        {
            Guid instance = Guid.NewGuid();
            AESKeyParams a = KeyGen.GetClientSessionKey("base", instance);
            AESKeyParams b = KeyGen.GetClientSessionKey("base", instance);

            Assert.Equal(a.Key, b.Key);
            Assert.Equal(a.IV, b.IV);
            Assert.NotEqual(a.Key, KeyGen.GetClientSessionKey("base", Guid.NewGuid()).Key);
        }
    }
}
