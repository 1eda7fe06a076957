using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq.Expressions;
using System.Resources;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Abstract
{
    /// <summary>
    /// Interface which wraps database context basic methods
    /// </summary>
    public interface IDbContext : IDisposable
    {
        Database Database { get; }
        string ConnectionString { get; }
        DbSet<T> Set<T>() where T : class;
        DbEntityEntry Entry(object entity);

        /// <summary>
        /// Sets entity state to detached, thus restoring all applied changes
        /// </summary>
        /// <param name="entity"></param>
        void Restore(object entity);

        // Databse updating methods, used to wrap EF context versions
        int SaveChanges();
        Task<int> SaveChangesAsync();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Reloads navigation proeprty for entity after database changes
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <typeparam name="TElement"></typeparam>
        /// <param name="entity"></param>
        /// <param name="navigationProperty"></param>
        void ReloadNavigationProperty<TEntity, TElement>(
            TEntity entity,
            Expression<Func<TEntity, ICollection<TElement>>> navigationProperty)
            where TEntity : class
            where TElement : class;
    }
}
