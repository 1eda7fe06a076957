/*
 * Backs the dialog for choosing an event and one of its competitions. The constructor loads every
 * Event from the database context into Events. It then preselects the event and competition
 * already held by the shared app context, matching them by id rather than by reference. Choosing
 * an event rebuilds Competitions and re-evaluates Ok. OK copies both choices back to the app
 * context and closes with ButtonResult.OK, while Cancel closes without touching the context.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Windows.Data;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Toolbar.Resources.I18N;
using System.Linq;

namespace FenraTor.Toolbar.ViewModels
{
    public class OpenEventViewModel : ViewModel, IDialogAware
    {
        private readonly IAppContext _appContext;
        private Competition _selectedCompetition;
        private Event _selectedEvent;
        private readonly ResourceManager _rm = new(typeof(Strings));

        public OpenEventViewModel(IAppContext appContext, IDbContext dbContext)
        {
            _appContext = appContext;

            var events = dbContext.Set<Event>().ToList();
            Events = new ListCollectionView(events);

            // OK stays disabled until an event is chosen; the SelectedEvent setter calls
            // RaiseCanExecuteChanged so the button state follows the choice.
            Ok = new DelegateCommand(OkCommand, () => _selectedEvent != null);
           

            Cancel = new DelegateCommand(CancelCommand);

            if (_appContext.SelectedEvent != null)
            {
                // Goes through the setter, so Competitions is built for the preselected event; if
                // no loaded event has that id, FirstOrDefault yields null and the setter returns
                // early.
                SelectedEvent = events.FirstOrDefault(x => x.EventId == _appContext.SelectedEvent.EventId);
            }

            if (_appContext.SelectedCompetition != null && SelectedEvent?.Competitions != null)
            {
                // The competition is looked up only within the preselected event's own
                // competitions, and is written to the field, so no change notification is raised
                // during construction.
                _selectedCompetition = SelectedEvent.Competitions.FirstOrDefault(x => x.CompetitionId == _appContext.SelectedCompetition.CompetitionId);
            }
        }

        public ICollectionView Events { get; }
        public ICollectionView Competitions { get; private set; }

        public DelegateCommand Ok { get; }
        public DelegateCommand Cancel { get; }

        public Event SelectedEvent
        {
            get => _selectedEvent;
            set
            {
                // Re-selecting the current instance raises no notifications and keeps the existing
                // Competitions view.
                if (_selectedEvent == value)
                {
                    return;
                }


                _selectedEvent = value;

                RaisePropertyChanged(nameof(SelectedEvent));

                if (_selectedEvent.Competitions != null)
                {
                    // Ordered by ScheduleTime, with ties broken by ScheduleNumber; two
                    // competitions at the same time numbered 2 and 1 are listed as 1, then 2.
                    Competitions = new ListCollectionView(_selectedEvent.Competitions.OrderBy(x => x.ScheduleTime)
                        .ThenBy(x => x.ScheduleNumber).ToArray());
                    RaisePropertyChanged(nameof(Competitions));
                }

                Ok.RaiseCanExecuteChanged();
            }
        }

        public Competition SelectCompetition
        {
            get => _selectedCompetition;
            set
            {
                // Only OK writes the choice back; the context then restarts the start number at 1.
                _selectedCompetition = value;

                RaisePropertyChanged(nameof(SelectCompetition));
            }
        }

        private void CancelCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private void OkCommand()
        {
            // Both values are assigned together, so confirming an event with no competition chosen
            // passes null as the competition.
            _appContext.SelectedEvent = _selectedEvent;
            _appContext.SelectedCompetition = _selectedCompetition;

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Looked up from the Strings resources for the current UI culture.
        /// </summary>
        public string Title => _rm.GetString("OpenEventView_Title");
    }
}
