/*
 * Lists the kinds of deceptor target, numbered implicitly from zero through three.
 */
namespace Torvabex.Client.Scans.Model.Deceptors
{
    public enum DeceptorTargetType
    {
        DeceptorScan,
        Reconciled,
        ReconcileBlocked,
        LocalAdd
    }
}
