using System.Collections.Concurrent;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.DNS.Service.SDK.Model;

namespace Security.Tests.DnsService
{
    /// <summary>
    /// A temp folder with a block list file written as the service stores one (AES with the
    /// service's key, optionally gzip-compressed first) and a database for the manager.
    /// </summary>
    internal sealed class DnsTestFolder : IDisposable
    {
        /// <summary>
        /// The DNS tests run one after another: LiteDB's shared mapper is not safe when two
        /// databases first store the same record type at once.
        /// </summary>
        public const string Collection = "DnsService";

        public DnsTestFolder()
        {
            Path = Directory.CreateTempSubdirectory("dnssvc-").FullName;
            Db = new DBPersist(System.IO.Path.Combine(Path, "dnsPersist.db"));
        }

        public string Path { get; }

        public DBPersist Db { get; }

        public Log Log { get; } = new Log();

        /// <summary>
        /// Writes a hosts-style list and returns its info; a compressed list is read through its
        /// compressed name and URL, as the service does. An entry with columns of its own is
        /// written as given, any other behind 0.0.0.0.
        /// </summary>
        public BlockListInfo WriteBlockList(string type, bool compressed, params string[] hosts)
        {
            string file = System.IO.Path.Combine(Path, type + ".txt");
            string content = "# test list\n" + string.Join("\n", hosts.Select(h => h.Any(char.IsWhiteSpace) ? h : "0.0.0.0 " + h));
            if (compressed)
            {
                content = Torvabex.Client.Common.Extensions.StringExtensions.Compress(content);
            }
            File.WriteAllBytes(file, AESEncryption.EncryptStringToBytes(content, AESEncryption.GetTestEncryptionKey()));

            return compressed
                ? new BlockListInfo { Type = type, CompressedFileName = "hosts.gz", CompressedSourceUrl = file, Enabled = true }
                : new BlockListInfo { Type = type, FileName = "hosts", SourceUrl = file, Enabled = true };
        }

        public void Dispose()
        {
            Db.Dispose();
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    internal sealed class Log : IMessageLog
    {
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public void LogMessage(object sender, LogMessageType messageLogType, string message, Exception exception = null)
        {
            Lines.Enqueue($"{messageLogType}: {message} {exception?.Message}");
        }
    }
}
