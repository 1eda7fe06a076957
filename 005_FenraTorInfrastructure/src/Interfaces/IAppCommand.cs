/*
 * Command contract: every command exposes a Guid identifier.
 */
using System;

namespace FenraTor.Infrastructure.Interfaces
{
    public interface IAppCommand
    {
        Guid Id { get; }
    }
}
