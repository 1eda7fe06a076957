/*
 * Backs the World Cup edit dialog. LoadEntity first lets the base class load the WorldCup entity,
 * then builds the collection views that feed the dialog's pickers. Each bindable property reads
 * and writes directly on Entity. Name, Season, Sponsor and Rule also make the Save command
 * re-check whether it can run. Category and EventCategory do not trigger that re-check.
 */
using System.ComponentModel;
using System.Linq;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.WorldCupRules;
using FenraTor.Dialog.Abstract;
using System.Collections.Generic;
using FenraTor.Infrastructure;
using System.Windows.Data;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.WorldCupModule.ViewModels
{
    /// <summary>
    /// ViewModel for World Cup
    /// </summary>
    public class WorldCupEditViewModel : EntityEditViewModel<WorldCup>
    {
        private readonly IFenraTorContext _appContext;
        /// <summary>
        /// Kept so the Rule getter can look up the choice whose FullName matches the rule string
        /// stored on the entity.
        /// </summary>
        private List<RuleChoice> _ruleChoices;
        /// <summary>
        /// A copy of the category list, so the default view built over it belongs to this view
        /// model's own list instance.
        /// </summary>
        private List<WorldCupEventCategory> _eventCategories;

        public WorldCupEditViewModel(IDbContext dbContext, IFenraTorContext appContext, IDialogService dialogService) :
            base(dbContext, dialogService)
        {
            _appContext = appContext;
        }

        public override void LoadEntity(object id)
        {
            // This must run first, because the collection builders below read Entity.Season and
            // Entity.Category.
            base.LoadEntity(id);

            SeasonCollection = this.CreateForeignKeyCollection<Season>(Entity.Season, null, false);
            CategoryCollection = CreateStringEnumCollection(typeof(Categories), Entity.Category);

            _eventCategories = new List<WorldCupEventCategory>(WorldCupEventCategory.WorldCupEventCategories());
            // GetDefaultView hands out one shared view per list instance, so every binding to this
            // collection shares the same current item.
            EventCategoryCollection = CollectionViewSource.GetDefaultView(_eventCategories);

            _ruleChoices = RuleChoice.GetRules();
            RuleCollection = CollectionViewSource.GetDefaultView(_ruleChoices);
        }

        public string Name
        {
            get => Entity.Name;
            set
            {
                Entity.Name = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(Name));
            }
        }

        public Season Season
        {
            get => Entity.Season;
            set
            {
                Entity.Season = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(Season));
            }
        }

        public string Sponsor
        {
            get => Entity.Sponsor;
            set
            {
                Entity.Sponsor = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(Sponsor));
            }
        }

        public RuleChoice Rule
        {
            // Returns null when no choice's FullName equals Entity.Rule. Because it reads
            // _ruleChoices, LoadEntity must run before anything reads Rule.
            get => _ruleChoices.FirstOrDefault(x => x.FullName == Entity.Rule);
            set
            {
                // The entity stores only the rule's FullName string, and the getter maps that
                // string back to a RuleChoice.
                Entity.Rule = value.FullName;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(Rule));
            }
        }


        public StringEnum Category
        {
            // The selection lives in the collection view's current item rather than being read
            // back from Entity.Category.
            get => (StringEnum) CategoryCollection.CurrentItem;
            set
            {
                // Moves the view's current item first, so the getter returns the new value when
                // the change notification is raised.
                CategoryCollection.MoveCurrentTo(value);
                Entity.Category = (Categories) value.Value;
                RaisePropertyChanged(nameof(Category));
            }
        }

        public WorldCupEventCategory EventCategory
        {
            get => Entity.EventCategory;
            set
            {
                Entity.EventCategory = value;
                RaisePropertyChanged(nameof(EventCategory));
            }
        }

        ////// Collections ///////
        public ICollectionView SeasonCollection { get; private set; }
        public ICollectionView CategoryCollection { get; private set; }
        public ICollectionView RuleCollection { get; private set; }
        public ICollectionView EventCategoryCollection { get; private set; }

        public override string Error { get; }
    }
}
