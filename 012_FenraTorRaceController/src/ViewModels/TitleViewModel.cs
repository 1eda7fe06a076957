using System.ComponentModel;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.RaceController.ViewModels
{
    /// <summary>
    /// ViewModel for the title header bar, exposing the currently selected competition title
    /// and event name. Automatically updates when the selected competition changes.
    /// </summary>
    public class TitleViewModel : ViewModel
    {
        private readonly IFenraTorContext _appContext;
        private string _competitionTitle;
        private string _eventName;

        /// <summary>
        /// Subscribes to application context property changes to keep the title in sync with the selected competition.
        /// </summary>
        public TitleViewModel(IFenraTorContext appContext)
        {
            _appContext = appContext;
            // Initial values come straight from the context, so the bar is filled before any
            // change notification arrives.
            CompetitionTitle = appContext.SelectedCompetition?.ExtendedName;
            EventName = appContext.SelectedEvent?.Name;

            // Never unsubscribed; the context keeps this instance reachable for as long as the
            // context lives.
            appContext.PropertyChanged += AppContextOnPropertyChanged;
        }

        /// <summary>
        /// The extended display name of the currently selected competition.
        /// </summary>
        public string CompetitionTitle
        {
            get => _competitionTitle;
            set => SetProperty(ref _competitionTitle, value);
        }

        /// <summary>
        /// The name of the competition's parent event.
        /// </summary>
        public string EventName
        {
            get => _eventName;
            set => SetProperty(ref _eventName, value);
        }

        private void AppContextOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a SelectedCompetition change refreshes the bar; a change to SelectedEvent alone
            // leaves EventName as it was until the competition changes.
            if (e.PropertyName == nameof(IFenraTorContext.SelectedCompetition))
            {
                CompetitionTitle = _appContext.SelectedCompetition?.ExtendedName;
                // The event name is re-read on a competition change, so it follows whatever event
                // the context holds at that moment.
                EventName = _appContext.SelectedEvent?.Name;
            }
        }
    }
}
