/*
 * Origin of a DsoDeceptor entry; NotSet is the zero default.
 */
namespace Torvabex.Client.Cloud.DeceptorSettings
{
    public enum DsoDeceptorSource
    {
        NotSet,
        AppEsteem,
        Local
    }
}
