/*
 * Holds library-wide setup, which a static flag limits to one run, and builds indented JSON
 * samples of a message type's payload for inspection.
 */
using Torvabex.Client.Common;
using Newtonsoft.Json;
using System;

namespace LanraVik.One.MessageLib
{
    /// <summary>
    /// This must be called before using any IOT or Web Socket listeners.
    /// </summary>
    public class MeltaTiaMessageLib
    {
        private static bool _isInitialized = false;

        public MeltaTiaMessageLib()
        { }

        /// <summary>
        /// Segments the DSOMessageHub object from the host application, ensuring that all necessary library objects are ready to support communications.
        /// </summary>
        public static void InitLibrary()
        {
            // The flag is set before the init call, so later calls skip it even if
            // InitAutogenousObjects throws.
            if (!_isInitialized)
            {
                _isInitialized = true;
                Autogenous.InitAutogenousObjects();
            }
        }
        public static string GetWSPayloadMessageJsonTemplate(Messaging.WSMessageType messageType)
        {
            try
            {
                var messageObj = Messaging.WSJSONMessageFactory.CreateObject(messageType);
                if (messageObj != null)
                {
                    // The payload type is found by reflection on a property named Payload; a
                    // message type without one falls through to string.Empty.
                    var pi = messageObj.GetType().GetProperty("Payload");
                    if (pi != null)
                    {
                        var t = pi.PropertyType;
                        try
                        {
                            // Needs a public parameterless constructor; the catch below also takes
                            // serialization failures, which then get the same constructor text.
                            var inst = Activator.CreateInstance(t);
                            return JsonConvert.SerializeObject(inst, Formatting.Indented);
                        }
                        catch (Exception)
                        {
                            return $"No default constructor available. Payload is of type '{t.FullName}'";
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Failures in the factory or in the property lookup land here; the text names the
                // requested type and the exception message.
                return $"Object of type '{messageType.ToString()}' could not be created. Message: '{e.Message}'";
            }

            return string.Empty;
        }
    }
}
