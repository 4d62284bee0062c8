// Stands in for Prism namespaces that the project's files name in using lines but take no member from
// (Prism.Mvvm, Prism.Ioc, Prism.Interactivity.InteractionRequest): one type each, so the using lines resolve.
namespace Prism.Mvvm
{
    public static class ViewModelLocationProvider { }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry { }
}

namespace Prism.Interactivity.InteractionRequest
{
    public interface INotification { }
}
