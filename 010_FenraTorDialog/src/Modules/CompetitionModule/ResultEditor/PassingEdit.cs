/*
 * Holds the typed text of one lap passing time and its parsed value, and reports parse errors
 * through INotifyDataErrorInfo. The baseline lap supplies the starting text, and Changed lets the
 * owning lap row react after each edit.
 */
using System;
using System.Collections;
using System.ComponentModel;
using Prism.Mvvm;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;

public sealed class PassingEdit : BindableBase, INotifyDataErrorInfo {
    private string _rawText;
    private decimal? _parsedValue;
    private string _error;

    public PassingEdit(EditorClockLap baseline) {
        Baseline = baseline;
        _rawText = baseline is null ? string.Empty : PassingTimeInput.Format(baseline.PassageTime);
        Parse();
    }

    public EditorClockLap Baseline { get; }
    public bool WasEdited { get; private set; }

    public string RawText {
        get => _rawText;
        set {
            // The comparison happens before null becomes empty, so assigning null to empty text
            // still counts as an edit.
            if (_rawText == value) return;
            _rawText = value ?? string.Empty; WasEdited = true; Parse();
            RaisePropertyChanged(); RaisePropertyChanged(nameof(ParsedValue)); RaisePropertyChanged(nameof(IsDirty)); RaisePropertyChanged(nameof(HasErrors));
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(RawText))); Changed?.Invoke(this, EventArgs.Empty);
        }
    }
    public decimal? ParsedValue => _parsedValue;
    /// <summary>
    /// Comparing parsed values means retyping the same time in another format is not dirty; for a
    /// new lap, any text is dirty.
    /// </summary>
    public bool IsDirty => Baseline is null ? !string.IsNullOrEmpty(_rawText) : _parsedValue != Baseline.PassageTime;
    /// <summary>
    /// Errors show only on dirty text, so an empty new lap that fails to parse is not flagged.
    /// </summary>
    public bool HasErrors => IsDirty && _error != null;
    public IEnumerable GetErrors(string propertyName) => HasErrors ? new[] { EditorText.Get(_error) } : Array.Empty<string>();
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
    public event EventHandler Changed;
    /// <summary>
    /// On failure, the value becomes null and the error holds a resource key, which GetErrors turns
    /// into text.
    /// </summary>
    private void Parse() => _parsedValue = PassingTimeInput.TryParse(_rawText, out var value, out _error) ? value : null;
}
