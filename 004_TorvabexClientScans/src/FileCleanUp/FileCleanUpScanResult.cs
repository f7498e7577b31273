/*
 * Pairs a cleanup scan document with the exception, if any, raised while producing it.
 */
using System;
using Torvabex.Client.Scans.Model;

namespace Torvabex.Client.Scans.FileCleanUp
{
    public class FileCleanUpScanResult
    {
        public FileCleanUpScanDocument Doc { get; set; }
        public Exception Error { get; set; }
    }
}
