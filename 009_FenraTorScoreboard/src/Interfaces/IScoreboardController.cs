/*
 * Lists the scenes the scoreboard can show and declares the controller contract that switches
 * between them. The controller exposes result and draw page sizes, serialises its state to JSON
 * and raises OnSave.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;


namespace FenraTor.Scoreboard.Interfaces
{
    public enum SceneNames
    {
         Clear, Timing, Countdown, Results, Draw, CompetitionInfo, EventInfo, Schedule, Championship, LapBoard
    }
    
    public interface IScoreboardController: INotifyPropertyChanged, IDisposable
    {   
        SceneNames ActiveScene
        { 
            get;
        }
        
        int ResultPageSize
        {
            get;
            set;
        }
        
        int DrawPageSize
        {
            get;
            set;
        }
        void ShowScreen(SceneNames scene);
        Newtonsoft.Json.Linq.JToken Serialize();

        event EventHandler OnSave;
    }
}
