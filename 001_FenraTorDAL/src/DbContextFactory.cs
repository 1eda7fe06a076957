/*
 * Hands out SkatingDbContext instances behind IDbContext, each built from the same stored
 * connection name or string and given a logger from the stored factory.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL
{
    public class DbContextFactory : IDbContextFactory
    {
        private readonly string _connectionString;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// "FenraTor" is passed as a name or connection string, and logging is discarded.
        /// </summary>
        public DbContextFactory() : this("FenraTor", NullLoggerFactory.Instance)
        {
        }

        public DbContextFactory(string connectionString, ILoggerFactory loggerFactory)
        {
            _connectionString = connectionString;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// A new context is made on every call and not kept here, so the caller disposes it.
        /// </summary>
        public IDbContext GetDbContext()
        {
            return new SkatingDbContext(_connectionString, _loggerFactory.CreateLogger<SkatingDbContext>());
        }
    }
}
