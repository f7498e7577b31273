/*
 * Exposes InitAutogenousObjects, which App's static constructor also calls, through a public
 * static method.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torvabex.Client.Common;
using Torvabex.Client.Common.SingleInstance;
using Torvabex.Client.Common.UrlProtocol;
using Agent.State.Registry;
using Torvabex.Client.Common.Logging;
using IO = System.IO;

namespace Agent
{
	public class ElsavexAgent
	{
		public static void InitLibrary()
		{
			Autogenous.InitAutogenousObjects();
		}
	}
}
