/*
 * Decides for each message whether it is passed on unchanged, sent without its payload, or
 * dropped, using two sets of message types built from name lists. Both sets are replaced together
 * under a lock, so FilterMessage sees either the old pair or the new one.
 */
using LanraVik.One.MessageLib.Messaging;
using System.Collections.Generic;

namespace LanraVik.One.MessageLib
{
    public class WSMessageFilter
    {
        private readonly object _lock = new object();
        private HashSet<WSMessageType> messageFilters = new HashSet<WSMessageType>();
        private HashSet<WSMessageType> payloadFilters = new HashSet<WSMessageType>();
        public WSMessageFilter(List<string> messageFilters, List<string> payloadFilters)
        {
            UpdateFilters(messageFilters, payloadFilters);
        }
        /// <summary>
        /// Null or empty lists give empty sets, which filter nothing.
        /// </summary>
        public void UpdateFilters(List<string> messageFilters, List<string> payloadFilters)
        {
            lock(_lock)
            {
                this.messageFilters = ConvertFilters(messageFilters);
                this.payloadFilters = ConvertFilters(payloadFilters);
            }
        }
        private HashSet<WSMessageType> ConvertFilters(List<string> filterNames)
        {
            if(filterNames == null || filterNames.Count == 0)
            {
                return new HashSet<WSMessageType>();
            }

            var msgTypes = new HashSet<WSMessageType>();
            foreach(var filterName in filterNames)
            {
                WSMessageType msgType;
                // Names that don't parse are skipped silently; TryParse here is case-sensitive and
                // also accepts numeric strings.
                if(System.Enum.TryParse(filterName, out msgType))
                {
                    msgTypes.Add(msgType);
                }
            }

            return msgTypes;
        }

        public WSMessage FilterMessage(WSMessage msg)
        {
            lock (_lock)
            {
                if (msg == null)
                {
                    return null;
                }

                // A type listed in both sets is dropped, since this check runs first.
                if (messageFilters.Contains(msg.MessageType))
                {
                    return null;

                }
                else if (payloadFilters.Contains(msg.MessageType))
                {
                    // The sender gets a copy without the payload, not the original message.
                    return msg.CloneWithoutPayload();
                }
                else
                {
                    return msg;
                }
            }
        }
    }
}
