/*
 * Begins a result calculation transaction on a given database context.
 */
using FenraTor.DAL.Abstract;

namespace FenraTor.RaceController.Services.Results
{
    internal interface IResultCalculationTransactionFactory
    {
        IResultCalculationTransaction Begin(IDbContext context);
    }
}
