using GemBox.Document;

namespace FenraTor.Printing.ViewModels.Abstract
{
    /// <summary>
    /// Interface for the document generators
    /// </summary>
    public interface IDocumentGenerator
    {
        /// <summary>
        /// Filename of the generated document
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Path where to save the generated document
        /// </summary>
        public string OutputPath { get; }

        /// <summary>
        /// Generate the document based on the current view's settings
        /// </summary>
        /// <returns>
        /// A <see cref="DocumentModel"/> containing the generated
        /// document
        /// </returns>
        public DocumentModel GenerateDocument();
    }
}
