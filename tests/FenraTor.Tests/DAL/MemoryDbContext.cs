/*
 * Set<T> creates one list-backed set per entity type on first use and keeps it in a dictionary, so
 * later calls and With share it. Queries on a set go through a provider that wraps LINQ to Objects
 * and adds the Entity Framework async entry points, so async operators run in memory. Saving
 * reports no changes, and Dispose only raises a flag that tests can read.
 */
using System.Collections;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq.Expressions;
using FenraTor.DAL.Abstract;

namespace FenraTor.Tests.DAL;

/// <summary>IDbContext over in-memory lists, for rules that query sets (async too); saving does nothing.</summary>
internal sealed class MemoryDbContext : IDbContext
{
    /// <summary>
    /// The key is the static type argument, so Set&lt;IndividualResult&gt; and
    /// Set&lt;MassStartResult&gt; are separate lists even though one type derives from the other.
    /// </summary>
    private readonly Dictionary<Type, object> _sets = new();

    /// <summary>
    /// Items go into the set of the inferred T, not of their runtime type, and return this so
    /// seeding calls can chain.
    /// </summary>
    public MemoryDbContext With<T>(params T[] items) where T : class
    {
        foreach (var item in items) Set<T>().Add(item);
        return this;
    }

    /// <summary>
    /// The cast holds because every stored value is a MemorySet&lt;T&gt; created under the same
    /// typeof(T) key.
    /// </summary>
    public DbSet<T> Set<T>() where T : class =>
        (DbSet<T>)(_sets.TryGetValue(typeof(T), out var set) ? set : _sets[typeof(T)] = new MemorySet<T>());

    public Database Database => null;
    public string ConnectionString => null;
    /// <summary>
    /// Entry throws, so any code that asks for change tracking fails here.
    /// </summary>
    public DbEntityEntry Entry(object entity) => throw new NotSupportedException();
    public void Restore(object entity) { }
    public int SaveChanges() => 0;
    public Task<int> SaveChangesAsync() => Task.FromResult(0);
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken) => Task.FromResult(0);
    public void ReloadNavigationProperty<TEntity, TElement>(TEntity entity,
        Expression<Func<TEntity, ICollection<TElement>>> navigationProperty) where TEntity : class where TElement : class { }
    public bool Disposed { get; private set; }
    /// <summary>
    /// Tests read Disposed to see which dialog released its context.
    /// </summary>
    public void Dispose() => Disposed = true;

    private sealed class MemorySet<T> : DbSet<T>, IQueryable<T> where T : class
    {
        private readonly List<T> _items = new();
        private readonly IQueryable<T> _query;
        /// <summary>
        /// AsQueryable wraps the same list, so later Add and Remove calls show up in queries.
        /// </summary>
        public MemorySet() => _query = _items.AsQueryable();
        public override T Add(T entity) { _items.Add(entity); return entity; }
        /// <summary>By the property named after the type plus "Id", as the edit dialogs' keys are.</summary>
        public override T Find(params object[] keyValues) =>
            _items.FirstOrDefault(x => Equals(typeof(T).GetProperty(typeof(T).Name + "Id")?.GetValue(x), keyValues?.FirstOrDefault()));
        public override T Remove(T entity) { _items.Remove(entity); return entity; }
        public override IEnumerable<T> RemoveRange(IEnumerable<T> entities)
        {
            // Copying first lets the caller pass the set itself or a lazy query over it without
            // changing the list while it is being enumerated.
            var removed = entities.ToList();
            removed.ForEach(x => _items.Remove(x));
            return removed;
        }
        Type IQueryable.ElementType => typeof(T);
        Expression IQueryable.Expression => _query.Expression;
        /// <summary>
        /// Each access wraps the list's provider, so every operator built on the set passes through
        /// the async provider.
        /// </summary>
        IQueryProvider IQueryable.Provider => new AsyncProvider(_query.Provider);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Runs the async operators (FirstOrDefaultAsync, SingleAsync ...) as the in-memory ones.</summary>
    private sealed class AsyncProvider(IQueryProvider inner) : IDbAsyncQueryProvider
    {
        public IQueryable CreateQuery(Expression expression) => inner.CreateQuery(expression);
        /// <summary>
        /// Wrapping keeps later operators on this provider, so a chained query still supports async
        /// execution.
        /// </summary>
        public IQueryable<T> CreateQuery<T>(Expression expression) => new AsyncQuery<T>(inner.CreateQuery<T>(expression), this);
        public object Execute(Expression expression) => inner.Execute(expression);
        public T Execute<T>(Expression expression) => inner.Execute<T>(expression);
        /// <summary>
        /// The query runs at once and the task comes back completed; the token is not consulted.
        /// </summary>
        public Task<object> ExecuteAsync(Expression expression, CancellationToken token) => Task.FromResult(Execute(expression));
        public Task<T> ExecuteAsync<T>(Expression expression, CancellationToken token) => Task.FromResult(Execute<T>(expression));
    }

    /// <summary>
    /// Provider returns the wrapping provider, and IOrderedQueryable lets Queryable.OrderBy cast
    /// its result before a ThenBy.
    /// </summary>
    private sealed class AsyncQuery<T>(IQueryable<T> inner, IQueryProvider provider) : IOrderedQueryable<T>
    {
        public Type ElementType => inner.ElementType;
        public Expression Expression => inner.Expression;
        public IQueryProvider Provider => provider;
        public IEnumerator<T> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => inner.GetEnumerator();
    }
}
