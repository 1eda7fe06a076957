/*
 * Synchronous handler for one command type; contravariant, so base-type handlers accept derived
 * commands.
 */
namespace FenraTor.Infrastructure.Interfaces
{
    public interface IAppCommandHandler<in T>
        where T : IAppCommand
    {
        void Handle(T command);
    }
}
