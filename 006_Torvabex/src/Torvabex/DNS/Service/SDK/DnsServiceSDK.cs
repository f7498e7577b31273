/*
 * Library-wide setup and product identity helpers for the DNS service SDK, plus the small record
 * that DnsServiceClient stores for each message token.
 */
using System;
using System.Reflection;

using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.MessageLib.WS;
using LanraVik.One.Messaging.WebSocketLib;

using Torvabex.Client.Common;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;

namespace Torvabex.DNS.Service.SDK
{
    public class DnsServiceSDK
    {
        /// <summary>
        /// Calls MeltaTiaMessageLib.InitLibrary, which DnsServiceClient's static constructor also
        /// calls, and then Autogenous.InitAutogenousObjects.
        /// </summary>
        public static void InitLibrary()
        {
            MeltaTiaMessageLib.InitLibrary();
            Autogenous.InitAutogenousObjects();
        }

        /// <summary>
        /// Loads product info from the local directory and discards any load exception. When that
        /// yields null, it builds a fallback with fixed company names and a Source naming the
        /// executing assembly. The app names are overwritten in both cases.
        /// </summary>
        public static ProductInfo GetProductInfo()
        {
            System.Exception _loadInfoException = null;
            ProductInfo _productInfo = ProductInfo.FromLocalDirectory(ref _loadInfoException);
            if ( _productInfo == null )
            {
                _productInfo = new ProductInfo();

                _productInfo.CompanyFullName = "Torvabex";
                _productInfo.CompanyNameShort = "Torvabex";
                _productInfo.Source = $"{Assembly.GetExecutingAssembly().FullName} : Locally Generated";
            }

            _productInfo.AppName = "Torvabex.DNS.Service";
            _productInfo.AppNameShort = "DNS.Service";

            return _productInfo;
        }
        /// <summary>
        /// DnsServiceClient.Connect combines this with the registry instance ID to derive the
        /// session key.
        /// </summary>
        public static string BaseServiceApiKey
        {
            get { return "00000000-0000-0000-0000-000000000000"; }
        }
    }

    /// <summary>
    /// Pairs a callback with a flag that tells PreProcessReceive whether to clear the message after
    /// the callback runs.
    /// </summary>
    class TokenResponseAction
    {
        private Action<WSMessage> tokenResponseAction;


        public TokenResponseAction(Action<WSMessage> action, bool overrideMessageHandlers)
        {
            Action = action;
            OverrideMessageHandlers = overrideMessageHandlers;
        }

        public bool OverrideMessageHandlers { get; set; }

        public Action<WSMessage> Action { get; set; }
    }
}
