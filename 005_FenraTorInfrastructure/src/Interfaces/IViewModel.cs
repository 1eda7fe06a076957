// Marker of a view model (ITabViewModel, IView<T>); no member is read through it.
namespace FenraTor.Infrastructure.Interfaces
{
    public interface IViewModel
    {
    }
}
