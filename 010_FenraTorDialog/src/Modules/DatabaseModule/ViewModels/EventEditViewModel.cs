/*
 * Backs an edit form for one Event: loading the entity builds the pickers for type, season and
 * track, and each property setter writes through to the entity and refreshes the Save command's
 * enabled state. For a new event, a short name is derived from the name as the user types it,
 * until the user edits the short name directly. The short name also sets the event's folder under
 * the output folder. The Validate methods return null for a valid field, or a message that says
 * what is wrong with it.
 */
namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
	using FenraTor.Infrastructure;
	using FenraTor.Infrastructure.Abstract;
	using FenraTor.Infrastructure.Annotations;
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using FenraTor.DAL.Abstract;
	using FenraTor.DAL.Entities;
	using FenraTor.Dialog.Abstract;
	using Prism.Services.Dialogs;
	using FenraTor.Infrastructure.Interfaces;

    public class EventEditViewModel : EntityEditViewModel<Event>
	{
		/// <summary>
		/// Allows 3 to 16 ASCII letters, digits, underscores or hyphens; SuggestShortName uses the
		/// same 16-character cap.
		/// </summary>
		private static readonly Regex _shortNameRegex = new Regex("^[a-zA-Z0-9_-]{3,16}$");

		private readonly IFenraTorContext _appContext;

		/// <summary>
		/// Set only for new entities in LoadEntity, and cleared by the ShortName setter, so a short
		/// name the user types by hand is never overwritten.
		/// </summary>
		private bool _autoSuggestShortName;

		public EventEditViewModel([NotNull] IDbContext dbContext, [NotNull] IFenraTorContext appContext, IDialogService dialogService)
			: base(dbContext, dialogService)
		{
            _appContext = appContext;
		}

		public override void LoadEntity(object id)
		{
			base.LoadEntity(id);
			// Existing events keep their stored short name even when their name is edited.
			_autoSuggestShortName = IsNewEntity;
            var normalTypes = Event.NormalTypes;
            // World Cup event types are offered only when the licence allows them; otherwise only
            // the normal types are listed.
            if (_appContext.HasWorldCupLicense)
            {
                normalTypes = normalTypes.Concat(Event.WorldCupTypes).ToArray();
            }
			EventTypeCollection = CreateStringEnumCollection(normalTypes, Entity.Type);
			SeasonCollection = CreateForeignKeyCollection(Entity.Season);
			TrackCollection = CreateForeignKeyCollection(Entity.Track);
		}

		[NotNull]
		public ICollectionView EventTypeCollection { get; private set; }

		[NotNull]
		public ICollectionView SeasonCollection { get; private set; }

		[NotNull]
		public ICollectionView TrackCollection { get; private set; }

		public string Name
		{
			get => Entity.Name;
			set
			{
				Entity.Name = value;
				// The suggestion runs before Save is refreshed, so CanExecute sees the new short
				// name as well as the new name.
				SuggestShortName();
				Save.RaiseCanExecuteChanged();
				RaisePropertyChanged();
			}
		}

		public string ShortName
		{
			get => Entity.ShortName;
			set
			{
				// Typing a short name stops automatic suggestions from the name for the rest of
				// the editing session.
				_autoSuggestShortName = false;
				Entity.ShortName = value;
				Save.RaiseCanExecuteChanged();
				RaisePropertyChanged(nameof(EventPath));
				RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Null until both an output folder and a short name exist; for example, folder "out" with
		/// short name "Cup" gives "out\Cup" on Windows.
		/// </summary>
		public string EventPath =>
			!string.IsNullOrWhiteSpace(_appContext.OutputFolder) && ShortName != null
				? Path.Combine(_appContext.OutputFolder, ShortName)
				: null;

		public DateTime Start
		{
			get => Entity.Start;
			set
			{
				Entity.Start = value;
				Save.RaiseCanExecuteChanged();
				RaisePropertyChanged();
			}
		}

		public DateTime End
		{
			get => Entity.End;
			set
			{
				Entity.End = value;
				Save.RaiseCanExecuteChanged();
				RaisePropertyChanged();
			}
		}

		public Season Season
		{
			get => Entity.Season;
			set
			{
				Entity.Season = value;
				Save.RaiseCanExecuteChanged();
				RaisePropertyChanged();
			}
		}

		public Track Track
		{
			get => Entity.Track;
			set
			{
				Entity.Track = value;
				Save.RaiseCanExecuteChanged();
				RaisePropertyChanged();
			}
		}

		public StringEnum EventType
		{
			get => (StringEnum)EventTypeCollection.CurrentItem;
			set
			{
				EventTypeCollection.MoveCurrentTo(value);
				// The picker item's Value holds the enum value and is cast back to EventTypes.
				Entity.Type = (EventTypes)value.Value;
				RaisePropertyChanged();
			}
		}

		public bool IsNational
		{
			get => Entity.IsNational;
			set
			{
				Entity.IsNational = value;
				Save.RaiseCanExecuteChanged();
				RaisePropertyChanged();
			}
		}

		public override string Error
		{
			get;
		}

		private void SuggestShortName()
		{
			if (!_autoSuggestShortName)
			{
				return;
			}

			// Example: "Spring Cup Final" becomes "Spring_Cup_Final", exactly 16 characters;
			// further characters would be dropped and other punctuation removed. The filter keeps
			// any Unicode letter, so a suggestion can still fail the ASCII pattern, and a name
			// shorter than three characters gives one that is too short.
			var shortName = new StringBuilder();
			foreach (char character in Name.Replace(" ", "_").Where(character => char.IsLetterOrDigit(character) || character == '_' || character == '-'))
			{
				if (shortName.Length < 16)
				{
					shortName.Append(character);
				}
			}

			// Writes the entity rather than the ShortName property, so auto-suggestion stays on.
			Entity.ShortName = shortName.ToString();
			RaisePropertyChanged(nameof(ShortName));
			RaisePropertyChanged(nameof(EventPath));
		}

		#region Validation

		[UsedImplicitly]
		private string ValidateName()
		{
			if (string.IsNullOrEmpty(Name))
			{
				return ValidationMessages.FieldIsRequired(nameof(ValidateName));
			}

			if (Name.Length > 256)
			{
				return ValidationMessages.StringIsTooLong(256, nameof(ValidateName));
			}

			return null;
		}

		[UsedImplicitly]
		private string ValidateStart()
		{
			// A start outside the season's range is reported before the start-after-end check.
			if (Season != null)
			{
				if (Start < Season.Start || Start > Season.End)
				{
					return ResourceManager.GetString("Validation_EventStartOutOfRange");
				}
			}

			if (Start > End)
			{
				return ResourceManager.GetString("Validation_EventStartBeforeEnd");
			}

			return null;
		}

		[UsedImplicitly]
		private string ValidateEnd()
		{
			if (Season != null)
			{
				if (End < Season.Start || End > Season.End)
				{
					return ResourceManager.GetString("Validation_EventEndOutOfRange");
				}
			}

			// ValidateStart reports the same start-after-end message, so both date fields show the
			// error.
			if (Start > End)
			{
				return ResourceManager.GetString("Validation_EventStartBeforeEnd");
			}

			return null;
		}

		[UsedImplicitly]
		private string ValidateShortName()
		{
			if (string.IsNullOrEmpty(ShortName))
			{
				return ValidationMessages.FieldIsRequired("ValidateShortName");
			}

			if (!_shortNameRegex.IsMatch(ShortName))
			{
				return ResourceManager.GetString("Validation_ShortNameInvalid");
			}

			// Returns on the first invalid path character found.
			foreach (char invalidPathCharacter in ShortName.Where(checkCharacter => Path.GetInvalidPathChars().Contains(checkCharacter)))
			{
				return ValidationMessages.InvalidCharacter(invalidPathCharacter, "ValidateShortName");
			}

			// Excludes the event's own row by EventId, so keeping its saved short name is not a
			// duplicate.
			if (DbContext.Set<Event>().Any(x => x.EventId != Entity.EventId && x.ShortName == ShortName))
			{
				return ValidationMessages.FieldIsUnique("ValidateShortName");
			}

			return null;
		}

		[UsedImplicitly]
		private string ValidateSeason()
		{
			if (Season != null)
			{
				return null;
			}

			return ValidationMessages.FieldIsRequired("ValidateSeason");
		}

		[UsedImplicitly]
		private string ValidateTrack()
		{
			if (Track != null)
			{
				return null;
			}

			return ValidationMessages.FieldIsRequired("ValidateTrack");
		}

		#endregion
	}
}
