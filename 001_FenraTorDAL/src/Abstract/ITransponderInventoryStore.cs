using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Abstract
{
    public interface ITransponderInventoryStore
    {
        /// <summary>
        /// Reads all the transponders from the back-end, whether it is local file or database.
        /// </summary>
        /// <returns>All the available transponders in the file or database.</returns>
        public Task<IReadOnlyList<Transponder>> ReadAsync();

        /// <summary>
        /// Finds duplicate codes in a list of <see cref="Transponder"/> object.
        /// </summary>
        /// <param name="transponders">List of <see cref="Transponder"/> objects.</param>
        /// <returns>The list of duplicate code indexes found in the given list of objects.</returns>
        public Task<IReadOnlyList<int>> FindDuplicateCodeIndexesAsync(IReadOnlyList<Transponder> transponders);

        /// <summary>
        /// Replaces the content of the store with the given <see cref="Transponder"/> objects.
        /// </summary>
        /// <param name="transponders"><see cref="Transponder"/> objects to replace store content with.</param>
        public Task ReplaceAsync(IReadOnlyList<Transponder> transponders);
    }
}
