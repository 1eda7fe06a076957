/*
 * Carries the unsaved copied competition and the pulses copied with it, which the service adds to
 * the context separately.
 */
using System.Collections.Generic;

using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.EventModule.Support;

internal sealed class CompetitionCopyGraph
{
    public Competition Competition { get; set; }
    public List<Pulse> Pulses { get; } = new();
}
