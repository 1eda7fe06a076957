using System.ComponentModel;

namespace FenraTor.Infrastructure.Interfaces
{
    /// <summary>
    /// Defines a Tab View Model.
    /// </summary>
    public interface ITabViewModel : IViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the header of the ViewModel tab.
        /// </summary>
        string Header { get; }
    }
}
