using System.Linq;
using FenraTor.Dialog.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure;
using FenraTor.Dialog.Resources.I18N;
using System.Resources;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
    public class AgeCategoryListViewModel : EntityListViewModel<AgeCategory, AgeCategoryEditViewModel>
    {
        public AgeCategoryListViewModel(IDbContext dbContext, IDialogService dialogService) : 
            base(dbContext, dialogService)
        {
        }
        private readonly ResourceManager _resourceManager = new(typeof(Strings));

        protected override string GetEntityIdentifierName => nameof(AgeCategory.Code);
        /// <summary>
        /// Deleting a category still assigned to any skater is refused with a warning, and the base
        /// delete is then not called.
        /// </summary>
        protected override void DeleteCommand()
        {
            // first check if no skaters are using this AgeCategory before it is deleted
            var hasSkaters = DbContext.Set<Skater>()
                .Any(x => x.AgeCategoryCode == SelectedEntity.Code);
            if (hasSkaters)
            {
                // inform the user that the skaters should first get another AgeCategory before this one can be deleted
                DialogService.ShowNotification(
                    _resourceManager.GetString("DeleteCategoryWithSkaters_Message"),
                    _resourceManager.GetString("DeleteCategoryWithSkaters_Title"),
                    MessageBoxImage.Warning);
                return;
            }
            base.DeleteCommand();
        }
    }
}
