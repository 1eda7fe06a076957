/*
 * Backs a dialog in which the user picks the World Cup rule set used to initialize a season. When
 * the dialog opens, it reads the "season" and "eventType" parameters, formats the prompt and
 * preselects a rule option from the fixed list. Initialize is enabled only while an option is
 * selected, and it closes the dialog with OK and that option under "rule". Cancel closes the
 * dialog with a Cancel result and no parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Prism.Mvvm;
using Prism.Commands;
using Prism.Services.Dialogs;

using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.WorldCupRules;

namespace FenraTor.Dialog.Modules.WorldCupModule.ViewModels;

public class InitializeWorldCupViewModel : BindableBase, IDialogAware
{
    public sealed record RuleOption(int StartYear, EventTypes EventType, params Type[] Rules)
    {
        public string Name
        {
            get
            {
                // Options other than junior ones show the senior text with both season years, so
                // StartYear 2025 fills in 2025 and 2026. Junior options use the name of their
                // single rule type.
                return EventType != EventTypes.JuniorWorldCup
                    ? string.Format(Resources.GetString("InitializeWorldCupConfirmation_SeniorRule")!, StartYear, StartYear + 1)
                    : new RuleChoice(Rules[0]).Name;
            }
        }
    }
    /// <summary>
    /// Within each event type, entries run from newest to oldest StartYear. The preselection in
    /// OnDialogOpened depends on this order.
    /// </summary>
    public IReadOnlyList<RuleOption> Rules { get; } =
    [
        new(2026, EventTypes.WorldCup, typeof(WcIndividual202627), typeof(WcTeam202627)),
        new(2026, EventTypes.JuniorWorldCup, typeof(WcJunior202627)),
        new(2025, EventTypes.WorldCup, typeof(WcIndividual202526), typeof(WcTeam202526)),
        new(2024, EventTypes.WorldCup, typeof(WcIndividual202425), typeof(WcTeam202425)),
        new(2024, EventTypes.JuniorWorldCup, typeof(WcJuniorIndividual202425)),
        new(2023, EventTypes.WorldCup, typeof(WcIndividual202324), typeof(WcTeam202324)),
        new(2023, EventTypes.JuniorWorldCup, typeof(WcJuniorIndividual202324))
    ];

    public InitializeWorldCupViewModel()
    {
        // ObservesProperty re-evaluates CanExecute whenever SelectedRule changes.
        InitializeCommand = new DelegateCommand(Confirm, () => SelectedRule is not null)
            .ObservesProperty(() => SelectedRule);
        CancelCommand = new(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    public string Title => Resources.GetString("InitializeWorldCupConfirmation_Title")!;
    public string Prompt { get; private set; }
    private RuleOption _selectedRule;
    public RuleOption SelectedRule
    {
        get => _selectedRule;
        set => SetProperty(ref _selectedRule, value);
    }

    public DelegateCommand InitializeCommand { get; }
    public DelegateCommand CancelCommand { get; }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed() { }
    public void OnDialogOpened(IDialogParameters parameters)
    {
        Season season = parameters.GetValue<Season>("season");
        EventTypes? eventType = parameters.GetValue<EventTypes?>("eventType");

        Prompt = string.Format(Resources.GetString("InitializeWorldCupConfirmation_Message")!, season);
        // Prompt has no SetProperty setter, so bindings are told about the change here.
        RaisePropertyChanged(nameof(Prompt));

        if (eventType is EventTypes.JuniorWorldCup or EventTypes.WorldCup)
        {
            List<RuleOption> options = [.. Rules.Where(x => x.EventType == eventType)];
            // A 2025 season with JuniorWorldCup matches the 2024 entry; a season older than every entry
            // falls back to the oldest option.
            SelectedRule = options.FirstOrDefault(x => x.StartYear <= season.Start.Year) ?? options.Last();
        }
        else
        {
            // Any other or missing event type preselects the newest WorldCup entry.
            SelectedRule = Rules.First(x => x.EventType == EventTypes.WorldCup);
        }
    }

    private void Confirm()
    {
        // This check still applies if Execute is called directly.
        if (SelectedRule is null) return;

        DialogParameters parameters = new()
        {
            { "rule", SelectedRule }
        };
        // The caller reads the chosen RuleOption from the result parameters under the key "rule".
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }

    /// <summary>
    /// Title, Prompt and RuleOption.Name all read their text through this shared manager.
    /// </summary>
    private static readonly System.Resources.ResourceManager Resources = new(typeof(FenraTor.Dialog.Resources.I18N.Strings));
}
