using Prism.Commands;

using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Interfaces;

/// <summary>
/// Interface for entity edit dialog view models.
/// </summary>
public interface IEntityEditViewModel : IViewModel
{
    /// <summary>
    /// Gets a value indicating whether this is a new entity.
    /// </summary>
    bool IsNewEntity { get; }
    /// <summary>
    /// Contract for the edit dialogs that the list opens through the dialog service.
    /// </summary>
    string EntityName { get; }
    DelegateCommand Save { get; }
    DelegateCommand Cancel { get; }
    /// <summary>
    /// Receives the entityId dialog parameter as an untyped object.
    /// </summary>
    void LoadEntity(object id);
}
