/*
 * Wraps a Footnote entity so its code and description can be edited in a separate FootnoteData
 * copy, with required-value checks and length limits of 3 and 255 characters. StoreChanges copies
 * a given FootnoteData onto the entity.
 */
using System.ComponentModel.DataAnnotations;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Abstract;
using FenraTor.RaceController.Resources.I18N;

namespace FenraTor.RaceController.ViewModels.Dialogs
{
	public class EditableFootnote : EditableEntityBase<Footnote, FootnoteData>
	{
		
		/// <summary>
		/// The copy starts from the entity's current values, so edits made through Code and
		/// Description reach the entity only when StoreChanges copies them across.
		/// </summary>
		public EditableFootnote(Footnote entity) : base(entity)
		{
			EditableData = new FootnoteData
			{
				Code = entity.Code,
				Description = entity.Description
			};
		}

		/// <summary>
		/// This is 0 for a footnote that has never been stored, which is how
		/// FootnoteDialogViewModel.Save decides between adding and updating.
		/// </summary>
		public int FootnoteId => Entity.FootnoteId;

		[Required]
		[MaxLength(3, ErrorMessageResourceName = "FootnoteCodeMaxLength",ErrorMessageResourceType = typeof(Strings))]
		public string Code
		{
			get => EditableData.Code;
			set => SetProperty(ref EditableData.Code, value);
		}

		[Required]
		[MaxLength(255, ErrorMessageResourceName = "FootnoteDescriptionMaxLength", ErrorMessageResourceType = typeof(Strings))]
		public string Description
		{
			get => EditableData.Description;
			set => SetProperty(ref EditableData.Description, value);
		}

		/// <summary>
		/// This constructor sets no EditableData of its own and passes the caller's starting values
		/// to the base constructor.
		/// </summary>
		public EditableFootnote(Footnote entity, FootnoteData initialValues) : base(entity, initialValues)
		{
		}

		public override void StoreChanges(FootnoteData changes)
		{
			Entity.Code = changes.Code;
			Entity.Description = changes.Description;
		}
	}
}
