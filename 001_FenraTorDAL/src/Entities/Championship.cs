/*
 * Stores a championship within an event, with its standings, its stages and a rule kept as a type
 * name string. Calculate turns that string into a type by reflection, creates an instance and
 * passes the given context and this championship to it. RuleName uses the same simple type name as
 * a key into the localized string resources. The nested Configuration limits Name and Rule lengths
 * and ties each championship to a required event, with cascade delete.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Support.ChampionshipRules;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Resources;

namespace FenraTor.DAL.Entities;

public class Championship : TimeStampedEntity
{
    public int ChampionshipId { get; set; }
    public string Name { get; set; }
    public virtual ICollection<Standing> Standings { get; set; } = new List<Standing>();
    public virtual ICollection<ChampionshipStage> Stages { get; set; } = new List<ChampionshipStage>();

    public int EventId { get; set; }
    /// <summary>
    /// Type.GetType resolves this name only from the calling assembly and the core library unless
    /// the name is assembly-qualified.
    /// </summary>
    public string Rule { get; set; }

    public virtual Event Event { get; set; }

    public string RuleName
    {
        get
        {
            // A set Rule that does not resolve uses the literal key "Unknown Rule". Otherwise the
            // key is the rule class's simple name, and GetString returns null for a key the
            // resources lack.
            return string.IsNullOrEmpty(Rule)
                ? null
                : ResourceManager.GetString(Type.GetType(Rule)?.Name ?? "Unknown Rule");
        }
    }

    static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Resources.I18N.Strings));

    /// <summary>
    /// Returns null for an empty Rule or an unresolvable name. Activator needs a public
    /// parameterless constructor, and the cast throws InvalidCastException if the type is not an
    /// IChampionshipRule.
    /// </summary>
    private IChampionshipRule GetRuleInstance()
    {
        if (string.IsNullOrEmpty(Rule))
            return null;

        IChampionshipRule rule = null;

        var type = Type.GetType(Rule);
        if (type != null)
            rule = (IChampionshipRule)Activator.CreateInstance(type);

        return rule;
    }

    /// <summary>
    /// Does nothing when GetRuleInstance yields null, so a championship without a usable rule
    /// computes nothing and reports no error.
    /// </summary>
    public void Calculate(IDbContext dbContext)
    {
        var rule = GetRuleInstance();
        rule?.Calculate(dbContext, this);
    }

    public override string ToString()
    {
        return Name;
    }

    internal class Configuration : EntityTypeConfiguration<Championship>
    {
        public Configuration()
        {
            Property(c => c.Name)
                .HasMaxLength(50)
                .IsRequired();

            Property(c => c.Rule)
                .HasMaxLength(100)
                .IsRequired();

            // Deleting the event deletes its championships.
            HasRequired(c => c.Event)
                .WithMany(e => e.Championships)
                .HasForeignKey(c => c.EventId)
                .WillCascadeOnDelete();
        }
    }
}
