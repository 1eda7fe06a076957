/*
 * Declares an import that returns a bool and a plain async export.
 */
namespace FenraTor.Infrastructure.Interfaces;

public interface ITransponderTransferService
{
    Task<bool> ImportAsync();
    Task ExportAsync();
}
