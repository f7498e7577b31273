namespace Torvabex.Client.Common.DHQ
{
    /// <summary>Thread helpers.</summary>
    public static class ThreadUtility
    {
        /// <summary>A named background thread, not yet started.</summary>
        public static Thread CreateBackgroundThread(ThreadStart start, string name)
        {
            return new Thread(start) { Name = name, IsBackground = true };
        }
    }
}
