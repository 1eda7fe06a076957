/*
 * Entity Framework 6 context for the skating data, exposed through IDbContext. The constructors
 * choose the connection and the logger. Each SaveChanges override first stamps Created and
 * Modified on added or changed TimeStampedEntity entries, then delegates to the base save and logs
 * failures before rethrowing. ValidateEntity adds a pre-deletion rule for Result, OnModelCreating
 * applies the assembly's entity configurations, and Restore throws away one entity's pending
 * change.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL
{
    /// <summary>
    /// The attribute makes EF use SkatingDbConfiguration, so the migrate-to-latest initializer
    /// applies to this context.
    /// </summary>
    [DbConfigurationType(typeof(SkatingDbConfiguration))]
    public class SkatingDbContext : DbContext, IDbContext
    {
        private readonly ILogger<SkatingDbContext> _logger;

        public SkatingDbContext() : this(ResolveDefaultConnection())
        {
        }

        /// <summary>
        /// Uses the "FenraTor" entry from the config file when it is present and not blank.
        /// Otherwise the literal name goes to the base constructor.
        /// </summary>
        private static string ResolveDefaultConnection()
        {
            var configured = System.Configuration.ConfigurationManager.ConnectionStrings["FenraTor"]?.ConnectionString;
            return string.IsNullOrWhiteSpace(configured) ? "FenraTor" : configured!;
        }

        public SkatingDbContext(string nameOrConnectionString)
            : this(nameOrConnectionString, NullLogger<SkatingDbContext>.Instance)
        {
        }

        public SkatingDbContext(string nameOrConnectionString, ILogger<SkatingDbContext> logger) : base(nameOrConnectionString)
        {
            _logger = logger;
            _logger.LogInformation("SkatingDBContext Initialized");
            // Every SQL statement and EF message goes to the debug log under the
            // EntityFrameworkMessage property; the DbConnection constructor sets no such hook.
            Database.Log = s => _logger.LogDebug("{EntityFrameworkMessage}", s);
        }

        /// <summary>
        /// With contextOwnsConnection true, disposing the context also disposes the passed
        /// connection; logging is discarded.
        /// </summary>
        public SkatingDbContext(DbConnection connection) : base(connection, true)
        {
            _logger = NullLogger<SkatingDbContext>.Instance;
        }

        public string ConnectionString
        {
            get
            {
                // Read from the live connection, so a name given to the constructor shows up here
                // as the resolved string.
                return Database.Connection.ConnectionString;
            }
        }

        /// <summary>
        /// Added entities are dropped from tracking, modified ones are marked unchanged, and
        /// deleted ones are reloaded from the database, which also sets them unchanged; unchanged
        /// or detached entries are left alone.
        /// </summary>
        public void Restore(object entity)
        {
            var entry = Entry(entity);
            if (entry == null)
            {
                return;
            }

            switch (entry.State)
            {
                case EntityState.Added:
                    entry.State = EntityState.Detached;
                    break;
                case EntityState.Modified:
                    entry.State = EntityState.Unchanged;
                    break;
                case EntityState.Deleted:
                    entry.Reload();
                    break;
            }
        }

        public override int SaveChanges()
        {
            // Timestamps are set before the base save so they go into the same INSERT or UPDATE;
            // only EntityCommandExecutionException is logged here, and other exceptions pass
            // through unlogged.
            Parallel.ForEach(ChangeTracker.Entries().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified), SetTimeStampedEntity);
            try
            {
                return base.SaveChanges();
            }
            catch (EntityCommandExecutionException e)
            {
                _logger.LogError(e, "Error saving database changes");
                throw;
            }
        }

        public override async Task<int> SaveChangesAsync()
        {
            Parallel.ForEach(ChangeTracker.Entries().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified), SetTimeStampedEntity);
            try
            {
                return await base.SaveChangesAsync();
            }
            catch (EntityCommandExecutionException e)
            {
                _logger.LogError(e, "Error saving database changes asynchronously");
                throw;
            }
        }

        public override async Task<int> SaveChangesAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Unlike the other two overloads, any failure except cancellation is logged, then
            // rethrown with its stack intact.
            Parallel.ForEach(ChangeTracker.Entries().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified), SetTimeStampedEntity);
            try
            {
                return await base.SaveChangesAsync(cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogError(e, "Error saving database changes asynchronously");
                throw;
            }
        }

        public void ReloadNavigationProperty<TEntity, TElement>(TEntity entity, Expression<Func<TEntity, ICollection<TElement>>> navigationProperty)
            where TEntity : class where TElement : class
        {
            // Load queries the related rows and attaches them, which fills the collection on the
            // tracked entity.
            Entry(entity).Collection(navigationProperty).Load();
        }

        /// <summary>
        /// A deleted Result must have Status and Time cleared first; when either is set, only these
        /// errors are returned and base validation is skipped, otherwise base validation decides.
        /// </summary>
        protected override DbEntityValidationResult ValidateEntity(DbEntityEntry entityEntry, IDictionary<object, object> items)
        {
            var errors = new DbEntityValidationResult(entityEntry, new List<DbValidationError>());

            if (entityEntry.Entity is Result && entityEntry.State == EntityState.Deleted)
            {
                var result = (Result)entityEntry.Entity;
                if (result.Status != null)
                {
                    errors.ValidationErrors.Add(new DbValidationError("Status", "Status must be set to null before deletion"));
                }

                if (result.Time != null)
                {
                    errors.ValidationErrors.Add(new DbValidationError("Time", "Time must be set to null before deletion"));
                }
            }

            if (errors.ValidationErrors.Any())
            {
                return errors;
            }

            return base.ValidateEntity(entityEntry, items);
        }

        /// <summary>
        /// Called concurrently by Parallel.ForEach, and each call writes only its own entity; times
        /// are local DateTime.Now, read twice for added entries, so Created and Modified can differ
        /// by a few ticks.
        /// </summary>
        private void SetTimeStampedEntity(DbEntityEntry entry)
        {
            if (entry.Entity is not TimeStampedEntity)
            {
                return;
            }

            var entity = (TimeStampedEntity)entry.Entity;

            switch (entry.State)
            {
                case EntityState.Added:
                    entity.Created = DateTime.Now;
                    entity.Modified = DateTime.Now;
                    break;

                case EntityState.Modified:
                    entity.Modified = DateTime.Now;
                    break;
            }
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Table names follow the singular class name, and every configuration class found in
            // this assembly is applied to the model.
            modelBuilder.Conventions.Remove<System.Data.Entity.ModelConfiguration.Conventions.PluralizingTableNameConvention>();
            modelBuilder.Configurations.AddFromAssembly(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Explicit implementations give IDbContext callers the context's Database and Entry
        /// without changing the public members.
        /// </summary>
        Database IDbContext.Database => Database;

        DbEntityEntry IDbContext.Entry(object entity)
        {
            return Entry(entity);
        }
    }
}
