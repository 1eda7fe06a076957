using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Prism.Mvvm;
using FenraTor.Port.Concrete.Protocols.Optical;

namespace FenraTor.Options.ViewModels.Support;

/// <summary>
/// Wraps an optical input so a grid can edit its channel, trigger kind and offset, and undo them
/// through IEditableObject.
/// </summary>
public class EditableTriggerInput<TInput, TChannel> : BindableBase, IEditableObject where TInput : OpticalInput<TChannel>, new() where TChannel : Enum
{
    private readonly Dictionary<string, object> _oldValues = new();
    
    public EditableTriggerInput()
    {
        Input = new TInput();
        // Both lists hold every value of their enum, in declaration order, so the view can offer
        // the full choice.
        TriggerTypes = ((TriggerType[]) Enum.GetValues(typeof(TriggerType))).ToList();
        Channels = ((TChannel[]) Enum.GetValues(typeof(TChannel))).ToList();
    }
    
    public EditableTriggerInput(TInput input)
    {
        Input = input;
        TriggerTypes = ((TriggerType[]) Enum.GetValues(typeof(TriggerType))).ToList();
        Channels = ((TChannel[]) Enum.GetValues(typeof(TChannel))).ToList();
    }

    public TInput Input { get; }
    public List<TriggerType> TriggerTypes { get; }
    public List<TChannel> Channels { get; }
    public bool IsValid { get; set; }

    public TChannel Channel
    {
        get => Input.Channel;
        set
        {
            // Setting the same value again raises no change notification.
            if (Equals(value, Input.Channel))
                return;
            Input.Channel = value;
            RaisePropertyChanged();
        }
    }
    public TriggerType TriggerType
    {
        get => Input.TriggerType;
        set
        {
            if (value == Input.TriggerType)
                return;
            Input.TriggerType = value;
            RaisePropertyChanged();
        }
    }
    public decimal Offset
    {
        get => Input.Offset;
        set
        {
            if (value == Input.Offset)
                return;
            Input.Offset = value;
            RaisePropertyChanged();

        }
    }
    
    /// <summary>
    /// Snapshots the current values. A call during an edit is ignored, so the snapshot keeps the
    /// values from before the edit.
    /// </summary>
    public void BeginEdit()
    {
        if (_oldValues.Count > 0) return;
        _oldValues["Channel"] = Channel;
        _oldValues["TriggerType"] = TriggerType;
        _oldValues["Offset"] = Offset;
    }

    public void EndEdit()
    {
        _oldValues.Clear();
    }

    /// <summary>
    /// Only call this after BeginEdit and before EndEdit. EndEdit and this clear the snapshot, so a
    /// missing key makes the lookup throw. Restoring goes through the setters, so bound views are
    /// notified.
    /// </summary>
    public void CancelEdit()
    {
        Channel = (TChannel) _oldValues["Channel"];
        TriggerType = (TriggerType) _oldValues["TriggerType"];
        Offset = (decimal) _oldValues["Offset"];
        _oldValues.Clear();
    }
}
