/*
 * Wraps an Event for a selectable list. Name, IsuId, dates and type are read through from the
 * wrapped entity on each access. Selected is the only stored state, and it notifies bindings
 * through Prism's SetProperty.
 */
using System;
using Prism.Mvvm;
using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Support
{
    public class SyncEvent : BindableBase
    {
        private bool _selected;

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }

        public Event SkatingEvent { get; }

        public SyncEvent(Event @event)
        {
            SkatingEvent = @event;
        }

        public string Name => SkatingEvent.Name;
        public string IsuId => SkatingEvent.IsuId;
        public DateTime Start => SkatingEvent.Start;
        public DateTime End => SkatingEvent.End;
        public EventTypes EventType => SkatingEvent.Type;
    }
}
