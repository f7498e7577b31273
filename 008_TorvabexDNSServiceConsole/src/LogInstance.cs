using Torvabex.Client.Common.Logging;
using System;

namespace Torvabex.DNS.ServiceConsole
{
	internal class LogInstance : IMessageLog
	{
		/// <summary>
		/// Every message reaches the console regardless of sender or type.
		/// </summary>
		public void LogMessage(
			object sender,
			LogMessageType messageLogType,
			string message,
			Exception exception = null)
		{
			// Filter as you wish (by source, by message type, etc.) here if needed.  We just send all to the console.

			Console.WriteLine($"{messageLogType}: {message}");

			// The exception is optional; when present, its full text follows the message line.
			if (exception != null)
			{
				Console.WriteLine("\r\nException follows...");
				Console.WriteLine(exception.ToString());
			}
		}
	}
}
