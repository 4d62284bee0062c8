/*
 * Callback signature that receives a name resolution subscription and its result arguments.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public delegate void NameResolvedDelegate(INameResolutionSubscription subscription, IResolveNameResultEventArgs result);
}
