/*
 * Declares an interface whose two methods each return a nullable string.
 */
namespace FenraTor.ImportExport.Services;

public interface ITransponderFileDialogs
{
    string? Open();

    string? Save();
}
