/*
 * Lists the ISU disqualification rules, built once in the constructor, so the user can pick one.
 * Double-clicking a rule closes the dialog with OK and passes that rule under the "rule" key,
 * while Cancel closes it with a null rule under the same key.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Support;
using FenraTor.Infrastructure;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace FenraTor.RaceController.ViewModels.Dialogs
{
	public class IsuCodesDialogViewModel : ViewModel, IDialogAware
	{
		private DisqualificationRule _selectedRule;

		public ObservableCollection<DisqualificationRule> Rules { get; set; }
		
		public DisqualificationRule SelectedRule
		{
			get => _selectedRule;
			set => SetProperty(ref _selectedRule, value);
		}

		public ICommand DoubleClickCommand { get; }

		public IsuCodesDialogViewModel()
		{
			Rules = new ObservableCollection<DisqualificationRule>(DisqualificationRule.GetIsuRuleList());
			DoubleClickCommand = new DelegateCommand<DisqualificationRule>(OnRuleDoubleClicked);
		}

		/// <summary>
		/// The rule arrives as the command parameter from the double-clicked row.
		/// </summary>
		private void OnRuleDoubleClicked(DisqualificationRule rule)
		{
			OnRequestClose(ButtonResult.OK, rule);
		}

		private void OnRequestClose(ButtonResult result, DisqualificationRule rule)
		{
			// Both outcomes send the "rule" key, so the caller has to check the button result
			// before using the rule.
			RequestClose?.Invoke(new DialogResult(result, new DialogParameters { { "rule", rule } }));
		}

		public bool CanCloseDialog() => true;

		public void OnDialogClosed()
		{
		}

		public void OnDialogOpened(IDialogParameters parameters)
		{

		}

		public string Title { get; } = "ISU Disqualification Codes";

		public event Action<IDialogResult> RequestClose;

		public void Cancel()
		{
			OnRequestClose(ButtonResult.Cancel, null);
		}

	}
}
