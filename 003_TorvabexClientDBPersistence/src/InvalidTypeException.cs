using System;

namespace Torvabex.Client.DB.Persistence
{
    /// <summary>
    /// Wraps a message and inner cause for a type that cannot be handled.
    /// </summary>
    public class InvalidTypeException : Exception
    {
        // Parameterless constructor
        public InvalidTypeException() { }

        // Constructor that accepts a message and an inner exception
        public InvalidTypeException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
