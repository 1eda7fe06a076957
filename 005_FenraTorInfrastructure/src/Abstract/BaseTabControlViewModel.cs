/*
 * Base view model for a tab control. It holds the tab view models and the selected tab, and raises
 * change notification when the selection changes. Only subclasses can assign the collection.
 */
using System.Collections.ObjectModel;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Infrastructure.Abstract
{
    public abstract class BaseTabControlViewModel : ViewModel
    {
        public ObservableCollection<ITabViewModel> TabViewModels { get; protected set; }
        protected ITabViewModel _selectTabViewModel;

        public ITabViewModel SelectTabViewModel
        {
            get { return _selectTabViewModel; }
            set { SetProperty(ref _selectTabViewModel, value); }
        }
    }
}
