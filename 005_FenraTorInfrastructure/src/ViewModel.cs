// The base class of the view models (Prism's BindableBase plus IViewModel).
using FenraTor.Infrastructure.Interfaces;
using Prism.Mvvm;

namespace FenraTor.Infrastructure
{
    /// <summary>
    /// Base of the view models; SetProperty (with or without an onChanged action) and
    /// RaisePropertyChanged come from BindableBase.
    /// </summary>
    public abstract class ViewModel : BindableBase, IViewModel
    {
    }
}
