namespace FenraTor.Infrastructure.Interfaces
{
    /// <summary>
    /// A view that exposes a title and a DataContext.
    /// </summary>
    public interface IView
    {
        /// <summary>
        /// Gets the view title.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets or sets the datacontext.
        /// </summary>
        object DataContext { get; set; }
    }

    /// <summary>
    /// A view bound to a view model of type T.
    /// </summary>
    public interface IView<T> : IView
        where T : IViewModel
    {
        /// <summary>
        /// Gets or sets the view model as datacontext.
        /// </summary>
        T ViewModel { get; set; }
    }
}
