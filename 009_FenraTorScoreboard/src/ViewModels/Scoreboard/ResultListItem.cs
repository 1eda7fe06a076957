/*
 * Turns one Result entity into the values a scoreboard row binds to. The constructor copies rank,
 * name, country, region, status, times and, for mass start results, sprint points, and the getters
 * then format them. The display getters all hinge on Status, so a result that is not Finished
 * shows its status code in the time column and a blank time behind. IsNational switches the
 * location shown from country to region, and HasTiebreak adds one decimal of time precision.
 */
using System;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using Prism.Mvvm;
namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

internal class ResultListItem : BindableBase
{
    public ResultListItem(Result result, bool isNational)
    {
        ResultId = result.ResultId;
        IsNational = isNational;
        Rank = result.Rank;
        if (result.Competitor is IndividualCompetitor individualCompetitor)
        {
            var skater = individualCompetitor.Skater;
            // First name plus upper-cased last name; Trim drops the stray space left when either
            // part is null.
            Name = $"{skater?.FirstName} {skater?.LastName?.ToUpper()}".Trim();
            // With no first name only the upper-cased last name is used; otherwise the first
            // letter is upper-cased and followed by a period and a space before the last name. A
            // null skater also takes the first branch, so the indexer is never reached for it.
            ShortName = string.IsNullOrEmpty(skater?.FirstName) ?
                skater?.LastName?.ToUpper() : 
                $"{char.ToUpper(skater.FirstName[0])}. {skater.LastName?.ToUpper()}";
            Country = skater?.Country;
            Region = skater?.Region;
        }
        else if (result.Competitor is TeamCompetitor team)
        {
            // Teams get one upper-cased name for both columns and never set Region, so a team's
            // location always comes from its country.
            Name = team.Name?.ToUpper();
            ShortName = Name;
            Country = team.Country;
        }

        // Only mass start results carry sprint points; for other kinds this stays null and
        // SecondaryDisplayValue falls back to time behind.
        SprintPoints = (result as MassStartResult)?.SprintPoints;
        Status = result.Status;
        StatusShortCode = result.StatusShortCode;
        Time = result.Time;
        TimeBehind = result.TimeBehind;
    }
    
    public int ResultId { get; set; }
    
    private int TimePrecision
    {
        get
        {
            // Two decimals normally, three when HasTiebreak is set.
            return !HasTiebreak ? 2 : 3;
        }
    }

    public int? Rank { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string ShortName { get; set; } = null!;
    public decimal? Time { get; set; } = null;
    public ResultStatus? Status { get; set; } = null!;
    public Country Country { get; set; } = null!;
    public Region Region { get; set; } = null!;
    public string StatusShortCode { get; set; } = null!;
    public string LocationCode
    {
        get
        {
            if (IsNational)
            {
                // For national results a region with a non-empty Identifier wins and its Code is
                // shown; otherwise, and for all other results, the country code is used.
                // LocationObject makes the same choice.
                return !string.IsNullOrEmpty(Region?.Identifier) ?
                    Region.Code : Country?.Code;
            }
            return Country?.Code;
        }
    }

    public object LocationObject
    {
        get
        {
            if (IsNational)
            {
                return !string.IsNullOrEmpty(Region?.Identifier) ? Region : Country;
            }
            return Country;
        }
    }

    public string? TimeDisplayValue
    {
        get
        {
            // Any status other than Finished shows its short code in place of the time, even if a
            // time is present.
            if (Status != ResultStatus.Finished) 
            {
                return StatusShortCode;
            }
            return Time?.ToDisplayTime(TimePrecision);
        }
    }
    public decimal? TimeBehind { get; set; }
    public string? TimeBehindDisplayValue
    {
        get
        {
            // A status other than Finished gives an empty string, not null, so the column stays
            // blank.
            if (Status != ResultStatus.Finished) 
            {
                return "";
            }
            return TimeBehind?.ToDisplayTimeBehind();
        }
    }
    public int? SprintPoints { get; }
    public string? SecondaryDisplayValue
    {
        get
        {
            // Sprint points replace time behind; for example 5 points shows "5 pt".
            return !SprintPoints.HasValue ?  
                TimeBehindDisplayValue: 
                $"{SprintPoints} pt";
        }
    }
    
    public bool HasTiebreak { get; set; }
    public bool IsNational { get; set; }
}
