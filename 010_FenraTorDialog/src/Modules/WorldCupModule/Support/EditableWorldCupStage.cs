/*
 * An editable wrapper around a world cup stage entity. The bound properties read and write the
 * base class's EditableData copy, and data-annotation attributes supply localized validation
 * messages. StoreChanges copies a given data snapshot's name, number and final flag onto the
 * entity. The second constructor starts the editable copy from supplied initial values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Prism.Mvvm;
using FenraTor.Infrastructure.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Dialog.Resources.I18N;

namespace FenraTor.Dialog.Modules.WorldCupModule.Support
{
    public class EditableWorldCupStage : EditableEntityBase<WorldCupStage, WorldCupStageData>
    {
        public EditableWorldCupStage(WorldCupStage entity) : base(entity)
        {
        }

        public EditableWorldCupStage(WorldCupStage entity, WorldCupStageData initialValues) : base(entity, initialValues)
        {
        }

        /// <summary>
        /// Stage numbers from 1 to 32 inclusive pass. A value of 0 or 33 gives the
        /// StageNumberOutOfRange message.
        /// </summary>
        [Range(1, 32, ErrorMessageResourceName = nameof(Strings.StageNumberOutOfRange),
            ErrorMessageResourceType = typeof(Strings))]
        public int Number
        {
            get => EditableData.Number;
            // The value is written into the editable copy, not the entity. The entity only
            // receives values in StoreChanges.
            set => SetProperty(ref EditableData.Number, value);
        }

        /// <summary>
        /// Names of more than 25 characters fail with StageNameMaxLength.
        /// </summary>
        [MaxLength(25, ErrorMessageResourceName = nameof(Strings.StageNameMaxLength),
            ErrorMessageResourceType = typeof(Strings))]
        public string Name
        {
            get => EditableData.Name;
            set => SetProperty(ref EditableData.Name, value);
        }

        public bool IsFinal
        {
            get => EditableData.IsFinal;
            set => SetProperty(ref EditableData.IsFinal, value);
        }

        /// <summary>
        /// StoreChanges reads from the snapshot passed in, not from EditableData, so the caller
        /// chooses which values reach the entity.
        /// </summary>
        public override void StoreChanges(WorldCupStageData changes)
        {
            Entity.Name = changes.Name;
            Entity.Number = changes.Number;
            Entity.IsFinal = changes.IsFinal;
        }
    }
}
