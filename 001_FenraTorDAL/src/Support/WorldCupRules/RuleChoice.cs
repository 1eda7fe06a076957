/*
 * Wraps a World Cup rule type for pick lists, showing a localized name looked up by the type's
 * simple name in the Strings resources, or "Unknown Rule" when none exists. GetRules builds the
 * selectable rules, and a choice can be rebuilt from a stored full type name.
 */
using System.Resources;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Support.WorldCupRules;

public class RuleChoice
{
    private readonly ResourceManager _resourceManager = new(typeof(Strings));

    public string Name =>  _resourceManager.GetString(Rule.Name) ?? "Unknown Rule";

    public Type Rule { get; }

    public string FullName => Rule.FullName!;

    public RuleChoice(Type rule)
    {
        Rule = rule;
    }

    public RuleChoice(string fullName)
    {
        Rule = Type.GetType(fullName)!;
    }

    public override string ToString() => Name;

    /// <summary>
    /// The namespace plus ".WcJunior" matches the full names of rule types whose simple name starts
    /// with WcJunior, such as WcJunior202627.
    /// </summary>
    internal static string JuniorRuleTypePrefix => typeof(WcJunior202627).Namespace + ".WcJunior";

    public static List<RuleChoice> GetRules()
    {
        return
        [
            new RuleChoice(typeof(WcIndividual202324)),
            new RuleChoice(typeof(WcIndividual202425)),
            new RuleChoice(typeof(WcIndividual202526)),
            new RuleChoice(typeof(WcIndividual202627)),
            new RuleChoice(typeof(WcTeam202324)),
            new RuleChoice(typeof(WcTeam202425)),
            new RuleChoice(typeof(WcTeam202526)),
            new RuleChoice(typeof(WcTeam202627)),
            new RuleChoice(typeof(WcJuniorIndividual202324)),
            new RuleChoice(typeof(WcJuniorIndividual202425)),
            new RuleChoice(typeof(WcJunior202627)),
        ];
    }
}
