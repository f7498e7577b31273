/*
 * Base message: each instance carries a fresh Guid ID, the messaging version, its type, an
 * optional token and the sender. It serializes to a JSON string or a stream, and FromJSON is the
 * parser that subclass factories register. WSPayloadMessage adds a typed Payload, which
 * GetPayload, GetPayloadObject and CloneWithoutPayload work with. Concrete message classes
 * register their factory in a static constructor, either through AddFactory or directly with the
 * JSON factory.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LanraVik.One.Messaging.WebSocketLib;
using System;
using System.IO;
using System.Reflection;
using Torvabex.Client.Common;

namespace LanraVik.One.MessageLib.Messaging
{
    [Serializable]
    public class WSMessage: IAutogenous
    {
        private static string _messagingVersion = "1.1";

        /// <summary>
        /// Creates a throwaway instance only to read the MessageType that TYPE's constructor sets,
        /// then registers FromJSON for TYPE under that type. TYPE needs a parameterless
        /// constructor.
        /// </summary>
        protected static void AddFactory<TYPE>() where TYPE : WSMessage
        {
            Func<TYPE> func = () =>
            {
                return (TYPE)Activator.CreateInstance(typeof(TYPE));
            };

            WSJSONMessageFactory.AddMessageFactory( func().MessageType, FromJSON<TYPE>);
        }

        /// <summary>
        /// Deserialization runs through this constructor, and values present in the JSON then
        /// replace these defaults.
        /// </summary>
        public WSMessage()
        {
            MessageVersion = _messagingVersion;
            MessageID = Guid.NewGuid();
            MessageType = WSMessageType.NOT_SET;
        }

        public WSMessage(  WSMessageType type ) : this ()
        {
            MessageType = type;
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so MessageID stays Guid.Empty
        /// and MessageVersion stays null. Enum.TryParse here is case-sensitive.
        /// </summary>
        public WSMessage( string enumName )
        {
            if (string.IsNullOrEmpty(enumName))
                throw new ArgumentNullException("AOMessage(string enumName) - enum name is required");

            WSMessageType type;

            if (Enum.TryParse(enumName, out type))
            {
                MessageType = type;
            }
            else
            {
                throw new ArgumentException("AOMessage(string enumName) - No message type could be found for the enum name '" + enumName + "'.");
            }
        }

        [JsonProperty]
        public Guid MessageID { get; set; }
        [JsonProperty]
        public string MessageVersion { get; protected set; }
        /// <summary>
        /// Writes the enum name, not its number, which matches the name-based keys used by the
        /// factory.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public WSMessageType MessageType { get; protected set; }
        public string MessageToken { get; set; }
     


        public WSMessageType GetMessageType()
        {
            return MessageType;
        }

        public string MessageFrom { get; set; }

        /// <summary>
        /// Returns the payload only when this message is a WSPayloadMessage of exactly that TYPE,
        /// otherwise the default. For example, a WSTokenResponseMessage gives its payload for
        /// GetPayload&lt;TokenResponseMessagePayload&gt;() but null for GetPayload&lt;object&gt;(),
        /// because generic classes are not covariant.
        /// </summary>
        public TYPE GetPayload<TYPE>()
        {
            if ( this is WSPayloadMessage<TYPE>)
            {
                return (this as WSPayloadMessage<TYPE>).Payload;
            }
            return default( TYPE );
        }

        // for those messages that have a known payload type, the deriving message type must override this method to return the typeless
        // payload property. Derived message types need to override this method to return the typeless payload object - otherwise any subscribers
        // will not receive the payload. 
        public virtual object GetPayloadObject()
        {
            return null;
        }

        public string ToJSON()
        {
            // Properties that would loop back to an object already being written are skipped
            // instead of throwing, and the output is indented.
            JsonSerializerSettings settings = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Formatting.Indented
                
            };

            return JsonConvert.SerializeObject( this, settings );
        }

        public void ToStream(WebSocketStream stream)
        {
            // UTF-8 without a byte order mark that throws on invalid characters. The final true
            // leaves the stream open after the writer is disposed. Unlike ToJSON, this uses
            // default serializer settings.
            using( StreamWriter sw = new StreamWriter( stream, new System.Text.UTF8Encoding(false, true), 1024, true))
            {
                using( JsonWriter jwr = new JsonTextWriter( sw ))
                {
                    var serializer = JsonSerializer.Create();
                    serializer.Serialize( jwr, this );
                }
            }
        }

        public static DERIVED_TYPE FromJSON<DERIVED_TYPE>( string json ) 
        {
            DERIVED_TYPE result;
            // A null or empty string yields a fresh default instance instead of null.
            if ( string.IsNullOrEmpty( json ))
            {
                // return a zero-intiialized type for the case where we could receive messages without a payload
                try
                {
                    result = (DERIVED_TYPE)Activator.CreateInstance(typeof(DERIVED_TYPE));
                }
                catch( Exception e )
                {
                    // A type without a usable parameterless constructor ends up here, and the
                    // error names the type.
                    throw new Exception( string.Format( "Could not create instance of {0} in FromJSON(null). Make sure this object has a parameterless constructor.", typeof( DERIVED_TYPE).Name, e ), e);
                }
            }
            else
            {
                result = JsonConvert.DeserializeObject<DERIVED_TYPE>(json);
            }
            return result;
        }

        /// <summary>
        /// Shallow copy. When the runtime type has a public Payload property it is cleared on the
        /// clone only, so the original keeps its payload. All other references and the MessageID
        /// are shared with the original.
        /// </summary>
        public WSMessage CloneWithoutPayload()
        {
            PropertyInfo payloadProperty = this.GetType().GetProperty("Payload");
            if (payloadProperty != null)
            {
                WSMessage clone = (WSMessage)this.MemberwiseClone();
                payloadProperty.SetValue(clone, null);
                return clone;
            }
            else
                return (WSMessage)MemberwiseClone();
        }

        /// <summary>
        /// Shallow copy that keeps the same MessageID and shares the payload object.
        /// </summary>
        public WSMessage Clone()
        {
            return (WSMessage)this.MemberwiseClone();
        }

        /// <summary>
        /// A new random Guid string on every call.
        /// </summary>
        public static string CreateTokenString()
        {
            return Guid.NewGuid().ToString();
        }



    }

    [Serializable]
    public class WSPayloadMessage<TYPE> : WSMessage
    {
        public WSPayloadMessage()
        {

        }

        public WSPayloadMessage( WSMessageType type ) : base( type )
        {
        }

        public WSPayloadMessage( WSMessageType type, TYPE payload ) : base( type )
        {
            Payload = payload;
        }

        public TYPE Payload { get; set; }

        /// <summary>
        /// Returns the payload boxed as object, or null when none is set.
        /// </summary>
        public override object GetPayloadObject()
        {
            if (Payload == null)
                return null;
            return Payload;
        }
    }
}
