/*
 * Sets up AutoMapper maps that turn stored race results, clock results, laps and pulses into view
 * models and calculated results. Fields that depend on the concrete result subtype go through
 * nested value resolvers. Each resolver first reduces its source to a Result using the shared
 * ResultValueResolver base. It then switches on the result or competitor subtype, so one resolver
 * serves both the ClockResult map and the Result map. Members marked Ignore are left untouched by
 * these maps.
 */
using AutoMapper;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.DTOs;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraTor.RaceController;

public class RaceControllerProfile : Profile
{
    /// <summary>
    /// AutoMapper only registers maps that are created inside a Profile constructor, so every
    /// CreateMap call belongs here.
    /// </summary>
    public RaceControllerProfile()
    {
        // A ClockResult holds the scoring data under its Result property, so most members are
        // flattened through src.Result. Subtype-dependent members go through resolvers, which
        // unwrap ClockResult themselves. HasNotes is true as soon as the result has at least one
        // footnote.
        CreateMap<ClockResult, ClockResultViewModel>()
            .ForMember(dest => dest.Distance,
                opt => opt.MapFrom(src => src.Result.Competition.Distance))
            .ForMember(dest => dest.CompetitionId,
                opt => opt.MapFrom(src => src.Result.CompetitionId))
            .ForMember(dest => dest.CNR,
                opt => opt.MapFrom(src => src.Result.Competitor.CNR))
            .ForMember(dest => dest.CapNumber,
                opt => opt.MapFrom<CapNumberResolver>())
            .ForMember(dest => dest.CompetitorId,
                opt => opt.MapFrom(src => src.Result.CompetitorId))
            .ForMember(dest => dest.StartNumber,
                opt => opt.MapFrom(src => src.Result.StartNumber))
            .ForMember(dest => dest.Country,
                opt => opt.MapFrom(src => src.Result.Competitor.CountryDisplay))
            .ForMember(dest => dest.Armband,
                opt => opt.MapFrom<ArmbandResolver>())
            .ForMember(dest => dest.CompetitorName,
                opt => opt.MapFrom<CompetitorNameResolver>())
            .ForMember(dest => dest.CompetitorShortName,
                opt => opt.MapFrom<CompetitorShortNameResolver>())
            .ForMember(dest => dest.StartLane,
                opt => opt.MapFrom<StartLaneResolver>())
            .ForMember(dest => dest.StartLocation,
                opt => opt.MapFrom<TeamStartLocationResolver>())
            .ForMember(dest => dest.Members,
                opt => opt.MapFrom<TeamMemberResolver>())
            .ForMember(dest => dest.HasNotes,
                opt => opt.MapFrom(src => src.Result.Footnotes.Any()))
            .ForMember(dest => dest.StatusString,
                opt => opt.Ignore())
            .ForMember(dest => dest.LastTransponderPassing,
                opt => opt.Ignore())
            .ForMember(dest => dest.TransponderIndicatorTimeOut,
                src => src.Ignore());

        // Only the time needs an explicit source, renamed from Time to LapTime. Members whose
        // names match map by convention, and Points and IsFinalLap stay unset.
        CreateMap<ClockLap, RaceLap>()
            .ForMember(dest => dest.LapTime,
                opt => opt.MapFrom(src => src.Time))
            .ForMember(dest => dest.Points,
                opt => opt.Ignore())
            .ForMember(dest => dest.IsFinalLap,
                opt => opt.Ignore());

        // Mirrors the ClockResult map but reads straight from the Result. It adds sprint points
        // and the name and details of the clock behind UsedClockResult, and has no team member
        // list.
        CreateMap<Result, ResultViewModel>()
            .ForMember(dest => dest.Distance,
                opt => opt.MapFrom(src => src.Competition.Distance))
            .ForMember(dest => dest.CompetitionId,
                opt => opt.MapFrom(src => src.CompetitionId))
            .ForMember(dest => dest.CNR,
                opt => opt.MapFrom(src => src.Competitor.CNR))
            .ForMember(dest => dest.CapNumber,
                opt => opt.MapFrom<CapNumberResolver>())
            .ForMember(dest => dest.SprintPoints,
                opt => opt.MapFrom<SprintPointsResolver>())
            .ForMember(dest => dest.CompetitorId,
                opt => opt.MapFrom(src => src.CompetitorId))
            .ForMember(dest => dest.StartNumber,
                opt => opt.MapFrom(src => src.StartNumber))
            .ForMember(dest => dest.Country,
                opt => opt.MapFrom(src => src.Competitor.CountryDisplay))
            .ForMember(dest => dest.Armband,
                opt => opt.MapFrom<ArmbandResolver>())
            .ForMember(dest => dest.CompetitorName,
                opt => opt.MapFrom<CompetitorNameResolver>())
            .ForMember(dest => dest.CompetitorShortName,
                opt => opt.MapFrom<CompetitorShortNameResolver>())
            .ForMember(dest => dest.SourceClock,
                opt => opt.MapFrom(src => src.UsedClockResult.Clock.Name))
            .ForMember(dest => dest.SourceClockDetails,
                opt => opt.MapFrom(src => src.UsedClockResult.Clock))
            .ForMember(dest => dest.StartLane,
                opt => opt.MapFrom<StartLaneResolver>())
            .ForMember(dest => dest.StartLocation,
                opt => opt.MapFrom<TeamStartLocationResolver>())
            .ForMember(dest => dest.StatusString,
                opt => opt.Ignore());

        // Apart from SprintPoints, which needs a subtype check, every CalculatedResult member is
        // filled by name matching.
        CreateMap<Result, CalculatedResult>()
            .ForMember(dest => dest.SprintPoints,
                opt => opt.MapFrom<CalculatedResultSprintPointsResolver>());
        // Only members that CalculatedResult shares by name with ResultViewModel and that are not
        // ignored here are copied. The ignored identity, display and lap members stay as the
        // destination already holds them, which allows this map to be applied onto an existing
        // view model.
        CreateMap<CalculatedResult, ResultViewModel>()
            .ForMember(x => x.Laps, cfg => cfg.Ignore())
            .ForMember(x => x.Distance, cfg => cfg.Ignore())
            .ForMember(x => x.CNR, cfg => cfg.Ignore())
            .ForMember(x => x.Country, cfg => cfg.Ignore())
            .ForMember(x => x.CompetitorId, cfg => cfg.Ignore())
            .ForMember(x => x.CompetitorName, cfg => cfg.Ignore())
            .ForMember(x => x.SourceClock, cfg => cfg.Ignore())
            .ForMember(x => x.SourceClockDetails, cfg => cfg.Ignore())
            .ForMember(src => src.CompetitorShortName, cfg => cfg.Ignore())
            .ForMember(src => src.StartLocation, cfg => cfg.Ignore())
            .ForMember(src => src.StartLane, cfg => cfg.Ignore())
            .ForMember(src => src.CompetitionId, cfg => cfg.Ignore())
            .ForMember(src => src.StartNumber, cfg => cfg.Ignore())
            .ForMember(src => src.StatusString, cfg => cfg.Ignore())
            .ForMember(src => src.CapNumber, cfg => cfg.Ignore())
            .ForMember(src => src.Armband, cfg => cfg.Ignore());


        // Pulse maps purely by matching member names.
        CreateMap<Pulse, PulseRowViewModel>();

        // PulseId is skipped only in the RawPulse to view model direction. ReverseMap also
        // registers PulseRowViewModel to RawPulse, and that reverse map works by name.
        CreateMap<RawPulse, PulseRowViewModel>()
            .ForMember(src => src.PulseId, cfg => cfg.Ignore())
            .ReverseMap();
    }

    /// <summary>
    /// Shared base for the resolvers below. It lets a single resolver accept either a Result or a
    /// ClockResult as source.
    /// </summary>
    internal class ResultValueResolver
    {
        public Result GetResult(BaseResultEntity source)
        {
            // A Result is used as is, and a ClockResult is unwrapped to its Result. Any other
            // BaseResultEntity, or a ClockResult with no Result, leaves result null.
            var result = source as Result
                ?? (source as ClockResult)?.Result;

            // Failing here stops the mapping instead of letting a null Result reach the type
            // switches in the resolvers.
            if(result == null)
            {
                throw new NotSupportedException($"Result Class is not supported: {source.GetType()}");
            }

            return result;
        }
    }
    

    /// <summary>
    /// Only mass start results carry a cap number. Individual and team results give null.
    /// </summary>
    internal class CapNumberResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, BaseResultViewModel, int?>
    {
        public int? Resolve(
            BaseResultEntity source,
            BaseResultViewModel destination,
            int? destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            // Subtypes not listed throw, so a new Result subclass makes every map using this
            // resolver fail until a case is added for it.
            return result switch
            {
                IndividualResult _ => default,
                TeamResult _ => default,
                MassStartResult res => res.CapNumber,
                _ => throw new NotImplementedException("Result type is not fully implemented")
            };
        }
    }

    /// <summary>
    /// Unlike the cap number resolver, any result other than a mass start, including unknown
    /// subtypes, quietly gives null.
    /// </summary>
    internal class SprintPointsResolver
       : ResultValueResolver
       , IValueResolver<BaseResultEntity, ResultViewModel, int?>
    {
        public int? Resolve(
            BaseResultEntity source,
            ResultViewModel destination,
            int? destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            return result switch
            {
                MassStartResult res => res.SprintPoints,
                _ => default
            };
        }
    }

    /// <summary>
    /// Same logic as SprintPointsResolver. It is a separate class because IValueResolver is typed
    /// on the destination, here CalculatedResult instead of ResultViewModel.
    /// </summary>
    internal class CalculatedResultSprintPointsResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, CalculatedResult, int?>
    {
        public int? Resolve(
            BaseResultEntity source,
            CalculatedResult destination,
            int? destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            return result switch
            {
                MassStartResult res => res.SprintPoints,
                _ => default
            };
        }
    }

    /// <summary>
    /// Individual and team results have their own armband, while a mass start always reports
    /// Armbands.None. Any other subtype throws.
    /// </summary>
    internal class ArmbandResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, BaseResultViewModel, Armbands>
    {
        public Armbands Resolve(
            BaseResultEntity source,
            BaseResultViewModel destination,
            Armbands destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            return result switch
            {
                IndividualResult res => res.Armband,
                TeamResult res => res.Armband,
                MassStartResult _ => Armbands.None,
                _ => throw new NotImplementedException("Result type is not fully implemented")
            };
        }
    }


    /// <summary>
    /// Switches on the competitor rather than the result. An individual shows the skater's full
    /// name and a team shows its own name. Other competitor types throw.
    /// </summary>
    internal class CompetitorNameResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, BaseResultViewModel, string>
    {
        public string Resolve(
            BaseResultEntity source,
            BaseResultViewModel destination,
            string destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            return result.Competitor switch
            {
                IndividualCompetitor competitor => competitor.Skater.FullName,
                TeamCompetitor competitor => competitor.Name,
                _ => throw new NotImplementedException("Result type is not fully implemented"),
            };
        }
    }

    /// <summary>
    /// A team has no short name of its own, so its country code is used instead. For example, a
    /// team whose country code is NED displays NED, while an individual shows the skater's
    /// ShortName.
    /// </summary>
    internal class CompetitorShortNameResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, BaseResultViewModel, string>
    {
        public string Resolve(
            BaseResultEntity source,
            BaseResultViewModel destination,
            string destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            return result.Competitor switch
            {
                IndividualCompetitor competitor => competitor.Skater.ShortName,
                TeamCompetitor competitor => competitor.Country.Code,
                _ => throw new NotImplementedException("Current Result type is not fully implemented")
            };
        }
    }


    /// <summary>
    /// Only individual results have a start lane. Team, mass start and unknown results give null
    /// without throwing.
    /// </summary>
    internal class StartLaneResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, BaseResultViewModel, Lanes?>
    {
        public Lanes? Resolve(
            BaseResultEntity source,
            BaseResultViewModel destination,
            Lanes? destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            return result switch
            {
                IndividualResult res => res.StartLane,
                _ => default
            };
        }
    }

    /// <summary>
    /// Counterpart of StartLaneResolver for teams: only a TeamResult yields a start location, and
    /// every other result gives null.
    /// </summary>
    internal class TeamStartLocationResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, BaseResultViewModel, StartLocations?>
    {
        public StartLocations? Resolve(
            BaseResultEntity source,
            BaseResultViewModel destination,
            StartLocations? destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            return result switch
            {
                TeamResult res => res.StartLocation,
                _ => default
            };
        }
    }

    /// <summary>
    /// The destination always receives a list, never null. A non-team result gets an empty list.
    /// </summary>
    internal class TeamMemberResolver
        : ResultValueResolver
        , IValueResolver<BaseResultEntity, ClockResultViewModel, IList<TeamMember>>
    {
        public IList<TeamMember> Resolve(
            BaseResultEntity source,
            ClockResultViewModel destination,
            IList<TeamMember> destMember,
            ResolutionContext context
            )
        {
            var result = GetResult(source);

            if (result is TeamResult tr)
            {
                // Assumes a TeamResult's competitor is a TeamCompetitor, and the cast throws
                // InvalidCastException otherwise. ToList copies the members into a new list, so
                // the view model does not hold the entity's own collection.
                return ((TeamCompetitor)result.Competitor).Members.ToList();
            }

            return new List<TeamMember>();
        }
    }
}
