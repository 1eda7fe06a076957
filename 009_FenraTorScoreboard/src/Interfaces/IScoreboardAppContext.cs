/*
 * Declares the shared scoreboard context, giving read and write access to the clock, the
 * controller, device and display settings, feature flags, the passing display time and the
 * selected championship. It combines this with the base app context, property change notification,
 * disposal and a database context factory in one contract.
 */
using System.ComponentModel;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;
using FenraTor.Scoreboard.Models;

namespace FenraTor.Scoreboard.Interfaces
{
    public interface IScoreboardAppContext: IAppContext, INotifyPropertyChanged, IDisposable, IDbContextFactory
    {   
        IApplicationClock ApplicationClock
        {
            get; set;
        }
        IScoreboardController ScoreboardController
        {
            get; set;
        }

        DLineSettings DLineSettings
        {
            get; set;
        }
        VenusSettings VenusSettings
        {
            get; set;
        }
        TimingDisplaySettings TimingDisplaySettings
        {
            get; set;
        }
        bool LiveResultsEnabled
        {
            get; set;
        }
        
        bool PreviewEnabled
        {
            get; set;
        }
        int PassingDisplayTime
        {
            get; set;
        }
        Championship SelectedChampionship
        {
            get;set;
        }
    }
}
