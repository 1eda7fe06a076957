/*
 * Holds one set of weather and ice readings for an occasion and timestamp. Measurements that were
 * not recorded stay null.
 */
using System;

using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public struct ConditionData
{
    internal Occasions Occasion;
    internal DateTime TimeStamp;
    internal decimal? AirTemperature;
    internal decimal? IceTemperature;
    internal decimal? Humidity;
    internal decimal? WindSpeed;
    internal WindDirections WindDirection;
}
