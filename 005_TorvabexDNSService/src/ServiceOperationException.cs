/*
 * Exception that can carry an OperationResult alongside the usual message and optional inner
 * exception.
 */
using Torvabex.DNS.Service.SDK.Model;

namespace Torvabex.DNS.Service
{ 
  internal class ServiceOperationException : Exception
  {
    public ServiceOperationException() { }
    public ServiceOperationException(string message) : base(message) { }
    public ServiceOperationException(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// None of the constructors sets this property, so it stays null until a caller assigns it.
    /// </summary>
    public OperationResult? ErrorResult { get; set; }
  }
}
