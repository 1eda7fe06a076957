/*
 * Holds one editable elimination round as a bindable row that also satisfies
 * IEliminationRoundDefinition. Its DerivedTargetAfter comes from a delegate supplied by the owner
 * and only notifies the UI when the owner calls SetTargetAfter or RaiseDerivedTargetAfterChanged.
 */
using System;
using Prism.Mvvm;
using FenraTor.DAL.Support.Elimination;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels;

/// <summary>
/// ラウンド編集行のビューモデル。
/// </summary>
public class EditableEliminationRound : BindableBase, IEliminationRoundDefinition
{
    private int _sequence;
    private int _eliminationLap;
    private int _plannedEliminationCount;
    /// <summary>
    /// Returns 0 until SetTargetAfter supplies a real delegate, so reading DerivedTargetAfter early
    /// never fails.
    /// </summary>
    private Func<int> _targetAfter = () => 0;

    public EditableEliminationRound()
    {
    }

    public EditableEliminationRound(int sequence, int eliminationLap, int plannedEliminationCount)
    {
        _sequence = sequence;
        _eliminationLap = eliminationLap;
        _plannedEliminationCount = plannedEliminationCount;
    }

    /// <summary>
    /// Plain auto-property, so changing it raises no PropertyChanged.
    /// </summary>
    internal int CompetitionEliminationRoundId { get; set; }

    public int Sequence
    {
        get => _sequence;
        set => SetProperty(ref _sequence, value);
    }

    public int EliminationLap
    {
        get => _eliminationLap;
        set => SetProperty(ref _eliminationLap, value);
    }

    public int PlannedEliminationCount
    {
        get => _plannedEliminationCount;
        set => SetProperty(ref _plannedEliminationCount, value);
    }

    public int DerivedTargetAfter => _targetAfter();

    internal void SetTargetAfter(Func<int> targetAfter)
    {
        _targetAfter = targetAfter;
        RaisePropertyChanged(nameof(DerivedTargetAfter));
    }

    /// <summary>
    /// Editing this row's own properties does not raise this, so the owner must call it whenever
    /// the state its delegate reads changes.
    /// </summary>
    internal void RaiseDerivedTargetAfterChanged() => RaisePropertyChanged(nameof(DerivedTargetAfter));
}
