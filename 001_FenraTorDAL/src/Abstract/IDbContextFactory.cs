namespace FenraTor.DAL.Abstract
{
    /// <summary>
    /// Interface for a database context factory class
    /// </summary>
    public interface IDbContextFactory
    {
        // Returns instance of database context with default connection string
        IDbContext GetDbContext();
    }
}
