/*
 * Maps message type names to functions that rebuild the concrete message class from JSON. Message
 * classes register themselves here, usually from their static constructors. CreateObject reads the
 * text once as a base WSMessage only to learn its MessageType. It then has the matching factory
 * parse the whole text again, so the subclass fields are filled. Types with no registered factory
 * give null.
 */
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LanraVik.One.MessageLib.Messaging
{
    public class WSJSONMessageFactory
    {
        static private Dictionary<string, Func<string, WSMessage>> _factories;

        static WSJSONMessageFactory()
        {
            _factories = new Dictionary<string, Func<string, WSMessage>>();
        }

        static public List<string> GetRegisteredFactories()
        {
            return  new List<string>(_factories.Keys);
        }

        /// <summary>
        /// Removing before adding makes re-registration replace the earlier factory instead of
        /// throwing on a duplicate key.
        /// </summary>
        public static void AddMessageFactory(WSMessageType type, Func<string, WSMessage> factory)
        {
            _factories.Remove(type.ToString());
            _factories.Add(type.ToString(), factory);
        }

        public static WSMessage CreateObject(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            // JSON with no MessageType leaves it at NOT_SET from the parameterless constructor.
            // The result is then null unless NOT_SET has a factory.
            WSMessage msg = JsonConvert.DeserializeObject<WSMessage>(json);
            Func<string, WSMessage> factory;

            if (_factories.TryGetValue(msg.MessageType.ToString(), out factory))
            {
                return factory.Invoke(json);
            }
            return null;
        }

        public static WSMessage CreateObject(WSMessageType type)
        {
            Func<string, WSMessage> factory;

            if (_factories.TryGetValue(type.ToString(), out factory))
            {
                // The empty string makes a FromJSON-based factory return a default instance
                // instead of parsing.
                return factory.Invoke(string.Empty);
            }
            return null;
        }
    }
}
