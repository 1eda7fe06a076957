/*
 * Lets a dialog edit a Track: each bindable property reads and writes the base class's Entity
 * directly and raises a change notification. Setters for name, place and country also re-query the
 * Save command's can-execute state. LoadEntity sets CountryCollection, so that view is null until
 * it has run. Private validators return a message for the first failed rule, or null when the
 * value passes.
 */
using Prism.Services.Dialogs;
using FenraTor.Dialog.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System.ComponentModel;
using System.Windows.Data;
using System.Linq;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
    public class TrackEditViewModel
        : EntityEditViewModel<Track>
    {
        public TrackEditViewModel(IDbContext dbContext, IDialogService dialogService)
            : base(dbContext, dialogService)
        {
        }

        public override void LoadEntity(object id)
        {
            base.LoadEntity(id);
            // This has to follow base.LoadEntity, because the Country property reads
            // Entity.Country. MoveCurrentTo then makes the track's current country the view's
            // current item.
            CountryCollection = new ListCollectionView(Country.All().ToList());
            CountryCollection.MoveCurrentTo(Country);
        }

        #region Public properties

        public string Name
        {
            get => Entity.Name;
            set
            {
                Entity.Name = value;
                RaisePropertyChanged();
                Save.RaiseCanExecuteChanged();
            }
        }

        public string Place
        {
            get => Entity.Place;
            set
            {
                Entity.Place = value;
                RaisePropertyChanged();
                Save.RaiseCanExecuteChanged();
            }
        }

        public bool IsOutdoor
        {
            get => Entity.IsOutdoor;
            set
            {
                Entity.IsOutdoor = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Exposed as text. Empty or null input clears the altitude, and "1500" stores 1500. Input
        /// that doesn't parse, such as "12a", leaves the old value in place but still raises the
        /// notification. A null altitude reads back as an empty string.
        /// </summary>
        public string Altitude
        {
            get => Entity.Altitude.ToString();
            set
            {
                int val = 0;
                if (string.IsNullOrEmpty(value))
                {
                    Entity.Altitude = null;
                }
                else if (int.TryParse(value, out val))
                {
                    Entity.Altitude = val;
                }
                RaisePropertyChanged();
            }
        }

        public ICollectionView CountryCollection { get; private set; }

        public Country Country
        {
            get => Entity.Country;
            set
            {
                Entity.Country = value;
                RaisePropertyChanged();
                Save.RaiseCanExecuteChanged();
            }
        }

        #endregion

        /// <summary>
        /// Getter-only and never assigned here, so it stays null.
        /// </summary>
        public override string Error { get; }

        /// <summary>
        /// Null or empty fails. A 128-character name passes, but 129 characters fails.
        /// </summary>
        private string ValidateName()
        {
            if (string.IsNullOrEmpty(Name))
            {
                return "Name is required";
            }

            if (Name.Length > 128)
            {
                return "Name text is to long";
            }

            return null;
        }

        /// <summary>
        /// Same checks as ValidateName, with a limit of 64 characters.
        /// </summary>
        private string ValidatePlace()
        {
            if (string.IsNullOrEmpty(Place))
            {
                return "Place is required";
            }

            if (Place.Length > 64)
            {
                return "Place text is to long";
            }

            return null;
        }

        private string ValidateCountry()
        {
            return Country == null ? "Country is required" : null;
        }
    }
}
