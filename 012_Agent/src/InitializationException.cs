/*
 * Exception type that Program's handlers catch in order to shut the application down. Its
 * constructors pass the message and inner exception to Exception.
 */
using System;

namespace Agent
{
    public class InitializationException : Exception
    {
        public InitializationException() : base() { }
        public InitializationException(string message) : base(message) { }
        public InitializationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
