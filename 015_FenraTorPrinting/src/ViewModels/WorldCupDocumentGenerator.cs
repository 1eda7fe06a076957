/*
 * Produces a world cup standings document for the world cup named by PrintContext.WorldCupId,
 * which is loaded once in the constructor and reused by every override. The distance type of its
 * event category decides whether individual standings (individual distance, mass start) or team
 * standings (pursuit, sprint, relay) are queried, filtered and turned into rows. It also picks the
 * default template, and any other type throws ArgumentOutOfRangeException. MergeDocument fills the
 * header and localized column titles, then one dictionary per standing with a p{n} entry per
 * stage, then stage captions laid out three per row.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using GemBox.Document;
using GemBox.Document.MailMerging;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels.Abstract;

namespace FenraTor.Printing.ViewModels;

public class WorldCupDocumentGenerator : BaseDocumentGenerator<WorldCupStanding>
{
    /// <summary>
    /// Tells the nullability analysis to treat the field as non-null after construction. Find still
    /// returns null when no world cup has the id, and the members dereference the field without
    /// checks.
    /// </summary>
    [NotNull]
    private readonly WorldCup? _worldCup;
    
    /// <summary>
    /// The world cup is read through its own short-lived context, which is disposed when the
    /// constructor ends, and output always goes to the result path.
    /// </summary>
    public WorldCupDocumentGenerator(IAppContext appContext, PrintContext printContext) : base(appContext, printContext)
    {
        using var context = appContext.GetDbContext();
        _worldCup = context.Set<WorldCup>().Find(printContext.WorldCupId);
        OutputPath = PrintService.ResultPath;
    }

    /// <summary>
    /// A custom template named by category value and event category id wins when it exists; for
    /// example, category "M" with id 7 gives "worldcup_M_7.docx". Otherwise team distances use
    /// "worldcup_team.docx" and all others use "worldcup.docx".
    /// </summary>
    protected override string TemplateName =>
        PrintService.CustomDocumentExist($"worldcup_{_worldCup.CategoryDbValue}_{_worldCup.EventCategory.EventCategoryId}.docx")
            ? $"worldcup_{_worldCup.CategoryDbValue}_{_worldCup.EventCategory.EventCategoryId}.docx"
            : _worldCup?.EventCategory.DistanceType switch
            {
                DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay => "worldcup_team.docx",
                _ => "worldcup.docx"
            };

    public override string FileName => _worldCup.Name;
    public override string OutputPath { get; }
    
    /// <summary>
    /// The concrete standing set is chosen by distance type. It eager-loads each standing's points
    /// with their stages, plus the skater for individual standings, because the row builders read
    /// them.
    /// </summary>
    protected override IQueryable<WorldCupStanding> GetQueryable(IDbContext context)
    {
        return _worldCup.EventCategory.DistanceType switch
        {
            DistanceType.IndividualDistance or DistanceType.MassStart => context.Set<WorldCupIndividualStanding>().Include(x => x.Skater)
                .Include(x => x.Points.Select(y => y.Stage)),
            DistanceType.TeamPursuit or DistanceType.TeamSprint or
                DistanceType.TeamRelay => context.Set<WorldCupTeamStanding>()
                .Include(x => x.Points.Select(p => p.Stage)),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Casts back to the same subtype chosen in GetQueryable and keeps only the standings of this
    /// world cup.
    /// </summary>
    protected override IQueryable<WorldCupStanding> FilterQueryable(IDbContext context, IQueryable<WorldCupStanding> queryable)
    {
        return _worldCup.EventCategory.DistanceType switch
        {
            DistanceType.IndividualDistance or DistanceType.MassStart => queryable.Cast<WorldCupIndividualStanding>()
                .Where(x => x.WorldCupId == _worldCup.WorldCupId),
            DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay => queryable.Cast<WorldCupTeamStanding>()
                .Where(x => x.WorldCupId == _worldCup.WorldCupId),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    protected override IOrderedQueryable<WorldCupStanding> OrderQueryable(IDbContext context, IQueryable<WorldCupStanding> queryable)
    {
        // Standings sort by rank, and total points only order rows that share a rank.
        return queryable.OrderBy(x => x.Rank).ThenBy(x => x.TotalPoints);
    }

    protected override void MergeDocument(DocumentModel document, IDbContext context, IOrderedQueryable<WorldCupStanding> queryable)
    {
        var standings = GetStandings(queryable);
        var header = new
        {
            Competition = _worldCup.Name,
        };
        
        document.MailMerge.Execute(header);
        document.MailMerge.Execute(GetTableHeader());
        // A standing row has no p{n} key for a stage without a point entry, so only fields left
        // unmerged are removed here.
        document.MailMerge.ClearOptions = MailMergeClearOptions.RemoveUnusedFields;
        document.MailMerge.Execute(standings, "Standings");
        // The clear options switch to All for the stage captions merge.
        document.MailMerge.ClearOptions = MailMergeClearOptions.All;
        document.MailMerge.Execute(GetStages(context), "Stages");
    }
    
    private List<Dictionary<string, object>> GetStandings(IOrderedQueryable<WorldCupStanding> queryable)
    {
        return _worldCup.EventCategory.DistanceType switch
        {
            DistanceType.IndividualDistance or DistanceType.MassStart => GetIndividualStandings(queryable),
            DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay => GetTeamStandings(queryable),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private List<Dictionary<string, object>> GetTeamStandings(IOrderedQueryable<WorldCupStanding> queryable)
    {
        var result = new List<Dictionary<string, object>>();
        var worldCupStandings = queryable.Cast<WorldCupTeamStanding>().ToList();
        foreach (var w in worldCupStandings)
        {
            // Each row maps template field names to values: a missing rank becomes empty text, and
            // the country is the team's code.
            var dictionary = new Dictionary<string, object>()
            {
                { "rank", w.Rank.HasValue ? w.Rank.ToString() : "" },
                { "teamName", w.TeamName },
                { "country", w.Country.Code },
                { "totalPoints", w.TotalPoints }
            };
            foreach (var p in w.Points.ToList())
            {
                // Adds one field per stage the standing has points for, keyed by stage number. For
                // example, 0 points in stage 2 sets "p2" to empty text, and 25 points in stage 3
                // sets "p3" to "25".
                dictionary[$"p{p.Stage.Number}"] = p.Points == 0 ? "" : p.Points.ToString();
            }
            
            result.Add(dictionary);
        }

        return result;
    }
    
    private List<Dictionary<string, object>> GetIndividualStandings(IOrderedQueryable<WorldCupStanding> queryable)
    {
        var result = new List<Dictionary<string, object>>();
        var worldCupStandings = queryable.Cast<WorldCupIndividualStanding>().ToList();
        foreach (var w in worldCupStandings)
        {
            // Uses the same row shape as the team version, but with the skater's first and last
            // names and the skater's country code.
            var dictionary = new Dictionary<string, object>()
            {
                { "rank", w.Rank.HasValue ? w.Rank.ToString() : "" },
                { "firstName", w.Skater.FirstName },
                { "lastName", w.Skater.LastName },
                { "country", w.Skater.Country.Code },
                { "totalPoints", w.TotalPoints }
            };
            foreach (var p in w.Points.ToList())
            {
                dictionary[$"p{p.Stage.Number}"] = p.Points == 0 ? "" : p.Points.ToString();
            }
            
            result.Add(dictionary);
        }

        return result;
    }
    
    private List<Dictionary<string, object>> GetStages(IDbContext context)
    {
        // Groups stages by Number % 3, so numbers 1, 4, 7 go to column 1, numbers 2, 5, 8 to
        // column 2, and numbers 3, 6, 9 to column 3 (key 0 becomes 3).
        var stageGroups = context.Set<WorldCupStage>().Where(stage => stage.WorldCupId == _worldCup.WorldCupId)
            .GroupBy(stage => stage.Number % 3)
            .ToList();
      
        var result = new Dictionary<int, Dictionary<string, object>>();

        foreach (var stageGroup in stageGroups)
        {
            var stages = stageGroup.ToList();
            var number = stageGroup.Key == 0 ? 3 : stageGroup.Key;
            // The i-th stage of each group goes into row i. Stages 1 to 5 give row 0 with s1, s2,
            // s3 for stages 1 to 3, and row 1 with s1 and s2 for stages 4 and 5. Order within a
            // group is the order the query returns.
            for (var i = 0; i < stages.Count; i++)
            {
                // Writing merge back into result keeps the row stored, whichever dictionary
                // GetValue returned.
                var merge = result.GetValue(i, new Dictionary<string, object>());
                result[i] = merge;
            
                var stage = stages[i];
                merge[$"s{number}_name"] = stage.Name;
                merge[$"s{number}_number"] = stage.Number;
            }
                
        }

        // Each row dictionary becomes one record of the "Stages" merge range.
        return result.Values.ToList();
    }

    /// <summary>
    /// Column titles use field names with a leading underscore, and a missing resource leaves a
    /// null value for that field.
    /// </summary>
    private Dictionary<string, string> GetTableHeader()
    {
        return new Dictionary<string, string>
        {
            ["_rank"] = ResourceManager.GetString("Print_ColumnTitle_Rank"),
            ["_name"] = ResourceManager.GetString("Print_ColumnTitle_Name"),
            ["_country"] = ResourceManager.GetString("Print_ColumnTitle_Country"),
            ["_total"] = ResourceManager.GetString("Print_ColumnTitle_Total"),
        };
    }
}
