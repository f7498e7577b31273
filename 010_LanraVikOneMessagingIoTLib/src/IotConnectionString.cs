using System;

namespace LanraVik.One.Messaging.IoTLib
{
    public class IotConnectionString
    {
        public IotConnectionString() { }
        public IotConnectionString(string connectionString) => ConnectionString = connectionString;

        public string HubUri => FindTag("HostName=", ConnectionString);

        public string ConnectionString { get; set; }

        /// <summary>
        /// Returns the text between tagName and the next ';', or empty when the string is null or
        /// empty, or the tag is absent; the last entry ends at the string's end. For "HostName=h;Key=k" with tag
        /// "HostName=", the value starts at 9 and ends at 10, giving "h".
        /// </summary>
        public static string FindTag(string tagName, string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return string.Empty;
            }

            try
            {
                // Find TagName
                int startPos = connectionString.IndexOf(tagName);
                if (startPos > -1)
                {
                    // Calculate start of value
                    startPos += tagName.Length;

                    // Get position of next ';'
                    int endPos = (connectionString + ";").IndexOf(';', startPos);

                    if (endPos > -1)
                    {
                        return connectionString.Substring(startPos, endPos - startPos);
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                return string.Empty;
            }
            return string.Empty;
        }

        public override string ToString() => ConnectionString;
    }
}
