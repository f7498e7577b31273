/*
 * Lists the outcomes an operation response can report; StringEnumConverter writes them as member
 * names, so renaming a member changes the JSON while reordering does not.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Torvabex.DNS.Service.SDK.Model
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OperationResult
    {
        NotSet,
        Aborted,
        Started,
        Stopped,
        Connected,
        Disconnected,
        OperationInProgress,
        IncompleteSettings,
        OperationError,
        CompletedWithErrors,
        Completed,
        Success,
        UnexpectedError,
    }
}
