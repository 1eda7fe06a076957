/*
 * Wraps a TeamMember entity for bindable editing: setters write straight through to the entity and
 * raise change notifications, while BeginEdit snapshots Number and Competitor so CancelEdit can
 * restore them and EndEdit discards the snapshot. IsNew records which constructor built it.
 */
using Prism.Mvvm;
using FenraTor.DAL.Entities;
using System.ComponentModel;
using System.Collections.Generic;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels
{
    public class EditableTeamMember : BindableBase, IEditableObject
    {
        private readonly Dictionary<string, object> _oldValues = [];

        public EditableTeamMember()
        {
            IsValid = true;
            IsNew = true;
            TeamMember = new TeamMember();
        }

        public EditableTeamMember(TeamMember teamMember)
        {
            IsValid = true;
            IsNew = false;
            TeamMember = teamMember;
        }

        public TeamMember TeamMember { get; }

        public bool IsNew { get; }

        public bool IsValid { get; set; }

        public int Number
        {
            get => TeamMember.Number;
            set
            {
                TeamMember.Number = value;
                RaisePropertyChanged();
            }
        }

        public IndividualCompetitor Competitor
        {
            get => TeamMember.Competitor;
            set
            {
                TeamMember.Competitor = value;
                RaisePropertyChanged();
            }
        }

        public void BeginEdit()
        {
            // An existing snapshot means an edit is underway, so repeated calls keep the values
            // from the first BeginEdit.
            if (_oldValues.Count > 0) return;
            _oldValues["Number"] = Number;
            _oldValues["Competitor"] = Competitor;
        }

        public void EndEdit()
        {
            _oldValues.Clear();
        }

        public void CancelEdit()
        {
            // Restoring through the properties updates the entity and raises notifications;
            // without a prior BeginEdit the keys are absent and the lookup throws.
            Number = (int)_oldValues["Number"];
            Competitor = (IndividualCompetitor)_oldValues["Competitor"];
            _oldValues.Clear();
        }
    }
}
