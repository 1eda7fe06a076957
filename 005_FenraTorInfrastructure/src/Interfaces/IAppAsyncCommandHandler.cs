/*
 * Asynchronous handler for one command type, completing with an integer.
 */
using System.Threading.Tasks;

namespace FenraTor.Infrastructure.Interfaces
{
    public interface IAppAsyncCommandHandler<in T>
        where T : IAppCommand
    {
        Task<int> HandleAsync(T command);
    }
}
