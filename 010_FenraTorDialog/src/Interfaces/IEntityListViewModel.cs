/*
 * Defines what EntityListView binds to: the Entities collection view, the EntityName used for the
 * title, and the Add, Edit, Delete, Close and Sort commands.
 */
using Prism.Commands;

using System.ComponentModel;

using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Interfaces;

/// <summary>
/// Interface for entity dialog view models.
/// </summary>
public interface IEntityListViewModel : IViewModel
{
    ICollectionView Entities { get; }

    string EntityName { get;  }

    DelegateCommand Add { get; }

    DelegateCommand Edit { get; }

    DelegateCommand Delete { get; }

    DelegateCommand Close { get; }

    DelegateCommand<string> Sort { get; }
}
