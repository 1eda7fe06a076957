/*
 * Edits a Swiss Timing optical device's TCP endpoint and its trigger inputs. Inputs are wrapped as
 * editable rows in _inputs, which the Inputs view exposes. A row-level validation rule marks rows
 * that share a channel as invalid and re-queries the save command. Saving therefore stays disabled
 * until every channel is unique, the address is set and the port is positive. Save writes the
 * endpoint, replaces the device's inputs and then calls the base save.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Port.Concrete.Protocols.Optical.SwissTiming;

namespace FenraTor.Options.ViewModels.Clocks;

public class StOlympicOpticalViewModel : BaseClockViewModel<StOlympicOptical>
{
    private int _port;
    private string _address;
    public int Port { get => _port; set => SetProperty( ref _port, value, () => SaveCommand.RaiseCanExecuteChanged() ); }

    public string Address { get => _address; set => SetProperty( ref _address, value, () => SaveCommand.RaiseCanExecuteChanged() ); }

    /// <summary>
    /// Built in LoadClockOptions over _inputs, so it is null until a device has been loaded.
    /// </summary>
    public ListCollectionView Inputs { get; set; }

    public StOlympicOpticalViewModel( IDialogService dialogService ) : base( dialogService )
    {
    }

    protected override void Save()
    {
        if( TimingDevice.Port is TcpClientPort tcpPort )
        {
            tcpPort.RemotePort = _port;
            tcpPort.RemoteAddress = _address;
        }

        // Clearing and re-adding copies the rows back to the device in their current order.
        TimingDevice.Inputs.Clear();
        foreach( EditableTriggerInput<AlgeInput, Channel> input in _inputs )
        {
            TimingDevice.Inputs.Add( input.Input );
        }

        base.Save();
    }

    /// <summary>
    /// Shared with TriggerInputValidationRule, which counts channels over this list.
    /// </summary>
    private readonly List<EditableTriggerInput<AlgeInput, Channel>> _inputs = new List<EditableTriggerInput<AlgeInput, Channel>>();

    protected override bool CanExecuteSave()
    {
        return _inputs.All( x => x.IsValid ) && !string.IsNullOrEmpty( Address ) && Port > 0;
    }

    protected override void LoadClockOptions( StOlympicOptical timingDevice )
    {
        foreach( AlgeInput input in TimingDevice.Inputs )
        {
            _inputs.Add( new EditableTriggerInput<AlgeInput, Channel>( input ) );
        }

        Inputs = new ListCollectionView( _inputs );

        if( TimingDevice.Port is TcpClientPort tcpPort )
        {
            Address = tcpPort.RemoteAddress;
            Port = tcpPort.RemotePort;
        }
    }

    public TriggerInputValidationRule GetValidationRule()
    {
        return new TriggerInputValidationRule( this );
    }

    public class TriggerInputValidationRule : ValidationRule
    {
        private readonly StOlympicOpticalViewModel _viewModel;

        public TriggerInputValidationRule( StOlympicOpticalViewModel viewModel )
            : base( ValidationStep.UpdatedValue, true )
        {
            _viewModel = viewModel;
        }

        public override ValidationResult Validate( object value, CultureInfo cultureInfo )
        {
            // Only a BindingGroup holding exactly one item, a single row, is checked; anything
            // else is reported as valid.
            if( !(value is BindingGroup group) || group.Items.Count != 1 ) return ValidationResult.ValidResult;
            EditableTriggerInput<AlgeInput, Channel> input = group.Items[0] as EditableTriggerInput<AlgeInput, Channel>;
            ValidationResult result = new ValidationResult( true, null );

            // If two inputs share a channel, the edited row fails. The flags of the other rows
            // are refreshed as well, so a resolved duplicate no longer blocks saving.
            if( _viewModel._inputs.Count( x => x.Channel == input.Channel ) > 1 )
            {
                result = new ValidationResult( false, "Channel can only be assigned once" );
            }

            input.IsValid = result.IsValid;
            foreach( EditableTriggerInput<AlgeInput, Channel> other in _viewModel._inputs )
            {
                // Example: two rows are on one channel and a third is on another. Editing the
                // first row reports an error and marks the second invalid. Moving the first row to
                // a free channel makes it valid, and the recount then marks the second row valid
                // again, since it is now alone on its channel.
                if( other != input ) other.IsValid = _viewModel._inputs.Count( x => x.Channel == other.Channel ) == 1;
            }

            _viewModel.SaveCommand.RaiseCanExecuteChanged();
            return result;
        }
    }
}
