using System.IO;

namespace FenraTor.Infrastructure.Interfaces
{
    /// <summary>
    /// Holds a callback response from the <see cref="UI.IFileDialogService"/>
    /// </summary>
    public interface IFileDialogResult 
    {
        /// <summary>
        /// Gets the resultant <see cref="Stream"/> from a <see cref="UI.IFileDialogService"/> file operation.
        /// </summary>
        System.IO.Stream FileStream { get; }
        
        /// <summary>
        /// Gets a value that indicates how the user wants the application to continue.
        /// </summary>
        bool? Confirmed { get; }
    }
}
