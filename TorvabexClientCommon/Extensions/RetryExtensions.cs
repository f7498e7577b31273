namespace Torvabex.Client.Common.Extensions
{
    public static class RetryExtensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> up to <paramref name="retries"/> times, waiting <paramref name="delayMs"/>
        /// between tries while <paramref name="shouldRetry"/> returns true; the last failure is rethrown.
        /// </summary>
        public static async Task RetryActionAsync(object caller, int retries, Func<Task> action, Func<bool> shouldRetry, int delayMs)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch (Exception) when (attempt < retries && shouldRetry())
                {
                }

                await Task.Delay(delayMs);
            }
        }
    }
}
