/*
 * Operation result code with an optional message. The two-argument constructor defaults the
 * message to an empty string, while the parameterless one leaves it null.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public class ServiceOperationResult
    {
        public ServiceOperationResult()
        {

        }
        public ServiceOperationResult(OperationResult result, string message = "")
        {
            Result = result;
            Message = message;
        }

        public OperationResult Result { get; set; }

        public string Message { get; set; }
    }
}
