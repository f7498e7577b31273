using System;

namespace Agent.Installers
{
    /// <summary>
    /// Thrown by the service install checks to wrap ElsavexServiceInstallerException.
    /// </summary>
    public class LocalInstallerException: Exception
    {
        public LocalInstallerException() : base()
        { }
        public LocalInstallerException(string message) : base(message)
        { }
        public LocalInstallerException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
