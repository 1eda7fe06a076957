/*
 * Wraps a TransponderLoop so its fields can be bound with change notification and rolled back.
 * Each setter writes straight into the wrapped Loop, so edits take effect at once. BeginEdit
 * snapshots the values, CancelEdit writes them back through the same setters, and EndEdit discards
 * the snapshot. StartChannel is the only property that converts, because Loop stores it as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Prism.Mvvm;
using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.Options.ViewModels.Support
{
	public class EditableTransponderLoop : BindableBase, IEditableObject
	{
		public bool IsValid;

		public EditableTransponderLoop()
			: this(new TransponderLoop())
		{
		}

		/// <summary>
		/// Snapshot taken by BeginEdit, keyed by property name; an empty dictionary means no edit
		/// is in progress.
		/// </summary>
		private readonly Dictionary<string, object> _oldValues = new Dictionary<string, object>();

		public EditableTransponderLoop(TransponderLoop loop)
		{
			IsValid = true;
			Loop = loop;
			// Every defined value of each enum, built once per instance.
			Locations = Enum.GetValues(typeof(LoopLocation)).Cast<LoopLocation>().ToList();
			Channels = Enum.GetValues(typeof(StartChannel)).Cast<StartChannel>().ToList();
		}

		public TransponderLoop Loop { get; }

		public List<LoopLocation> Locations { get; }
		public List<StartChannel> Channels { get; }

		public string Id
		{
			get => Loop.Id;
			set
			{
				if (value == Loop.Id) return;
				Loop.Id = value;
				RaisePropertyChanged();
			}
		}

		public string Name
		{
			get => Loop.Name;
			set
			{
				if (value == Loop.Name) return;
				Loop.Name = value;
				RaisePropertyChanged();
			}
		}

		public LoopLocation Location
		{
			get => Loop.Location;
			set
			{
				if (Loop.Location == value) return;
				Loop.Location = value;
				RaisePropertyChanged();
			}
		}

		public StartChannel StartChannel
		{
			// A number is cast to the enum, the text "none" maps to None, and anything else maps
			// to All, including the empty string written for All. For example, storing C3 writes
			// C3's numeric value as text, which parses and casts back to C3.
			get => int.TryParse(Loop.StartChannel, out int x) ? (StartChannel)x : (Loop.StartChannel == "none" ? StartChannel.None : StartChannel.All);
			set
			{
				// There is no equality check, so every assignment raises PropertyChanged; a value
				// outside the listed cases leaves Loop.StartChannel unchanged but still notifies.
				switch (value)
				{
					case StartChannel.All:
						Loop.StartChannel = string.Empty;
						break;
					case StartChannel.None:
						Loop.StartChannel = "none";
						break;
					case StartChannel.C1:
					case StartChannel.C2:
					case StartChannel.C3:
					case StartChannel.C4:
					case StartChannel.C5:
					case StartChannel.C6:
					case StartChannel.C7:
					case StartChannel.C8:
						Loop.StartChannel = Convert.ToInt32(value).ToString();
						break;
				}

				RaisePropertyChanged();
			}
		}

		public decimal Position
		{
			get => Loop.Position;
			set
			{
				if (Loop.Position == value) return;
				Loop.Position = value;
				RaisePropertyChanged();
			}
		}

		public decimal InnerLaneCorrection
		{
			get => Loop.InnerLaneCorrection;
			set
			{
				if (Loop.InnerLaneCorrection == value) return;
				Loop.InnerLaneCorrection = value;
				RaisePropertyChanged();
			}
		}

		public decimal OuterLaneCorrection
		{
			get => Loop.OuterLaneCorrection;
			set
			{
				if (Loop.OuterLaneCorrection == value) return;
				Loop.OuterLaneCorrection = value;
				RaisePropertyChanged();
			}
		}

		public decimal StartOffset
		{
			get => Loop.StartOffset;
			set
			{
				if (Loop.StartOffset == value) return;
				Loop.StartOffset = value;
				RaisePropertyChanged();
			}
		}

		public decimal PassingOffset
		{
			get => Loop.PassingOffset;
			set
			{
				if (Loop.PassingOffset == value) return;
				Loop.PassingOffset = value;
				RaisePropertyChanged();
			}
		}

		public void BeginEdit()
		{
			// A repeated BeginEdit before EndEdit or CancelEdit keeps the first snapshot, so the
			// values to roll back to are not overwritten.
			if (_oldValues.Count > 0) return;
			_oldValues["Id"] = Id;
			_oldValues["Name"] = Name;
			_oldValues["Location"] = Location;
			_oldValues["Position"] = Position;
			_oldValues["InnerLaneCorrection"] = InnerLaneCorrection;
			_oldValues["OuterLaneCorrection"] = OuterLaneCorrection;
			_oldValues["StartChannel"] = StartChannel;
			_oldValues["StartOffset"] = StartOffset;
			_oldValues["PassingOffset"] = PassingOffset;
		}

		public void EndEdit()
		{
			_oldValues.Clear();
		}

		public void CancelEdit()
		{
			// BeginEdit must come first, because with an empty snapshot this lookup throws
			// KeyNotFoundException; each restored value raises PropertyChanged through its setter.
			Id = (string)_oldValues["Id"];
			Name = (string)_oldValues["Name"];
			Location = (LoopLocation)_oldValues["Location"];
			Position = (decimal)_oldValues["Position"];
			InnerLaneCorrection = (decimal)_oldValues["InnerLaneCorrection"];
			OuterLaneCorrection = (decimal)_oldValues["OuterLaneCorrection"];
			StartChannel = (StartChannel)_oldValues["StartChannel"];
			StartOffset = (decimal)_oldValues["StartOffset"];
			PassingOffset = (decimal)_oldValues["PassingOffset"];
			_oldValues.Clear();
		}
	}
}
