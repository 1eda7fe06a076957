/*
 * Wraps an IndividualCompetitor entity so a grid can edit it. CNR and Skater write straight
 * through to the entity and raise change notifications. IsNew tells Save whether to add the entity
 * or mark it modified. For IEditableObject, BeginEdit snapshots both values, CancelEdit writes
 * them back and EndEdit discards them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Prism.Mvvm;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels
{
    public class EditableIndividualCompetitor : BindableBase, IEditableObject
    {
        public readonly IndividualCompetitor Competitor;
        private readonly Dictionary<string, object> _oldValues = new();

        /// <summary>
        /// Rows created without an entity get a fresh one and are flagged as new.
        /// </summary>
        public EditableIndividualCompetitor()
        {
            IsValid = true;
            IsNew = true;
            Competitor = new IndividualCompetitor();
        }

        public EditableIndividualCompetitor(IndividualCompetitor competitor)
        {
            IsValid = true;
            IsNew = false;
            Competitor = competitor;
        }

        public bool IsNew { get; }
        
        public bool IsValid { get; set; }

        public int CNR
        {
            get => Competitor.CNR;
            set
            {
                Competitor.CNR = value;
                RaisePropertyChanged();
            }
        }

        public Skater Skater
        {
            get => Competitor.Skater;
            set
            {
                Competitor.Skater = value;
                RaisePropertyChanged();
            }
        }

        public void BeginEdit()
        {
            // Repeated BeginEdit calls keep the first snapshot until EndEdit or CancelEdit clears
            // it.
            if (_oldValues.Count > 0) return;
            _oldValues[nameof(CNR)] = CNR;
            _oldValues[nameof(Skater)] = Skater;
        }

        public void CancelEdit()
        {
            // Needs a prior BeginEdit, because without a snapshot the dictionary lookup throws.
            // Restoring through the setters raises change notifications so bindings refresh.
            CNR = (int) _oldValues[nameof(CNR)];
            Skater = (Skater) _oldValues[nameof(Skater)];
            _oldValues.Clear();
        }

        public void EndEdit()
        {
            _oldValues.Clear();
        }
    }
}
