/*
 * Declares synchronous and asynchronous lookup of an EffectiveRaceDistance by competition id.
 */
namespace FenraTor.Infrastructure.Interfaces;

using FenraTor.Infrastructure.Models;

public interface IEffectiveRaceDistanceProvider
{
    EffectiveRaceDistance Get(int competitionId);
    Task<EffectiveRaceDistance> GetAsync(int competitionId);
}
