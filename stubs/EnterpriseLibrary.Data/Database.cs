// Stand-in for Enterprise Library's Data Access block (Microsoft.Practices.EnterpriseLibrary.Data):
// Database/SqlDatabase run the given SQL text as is through ADO.NET (System.Data.SqlClient) and map the
// rows through IRowMapper/IResultSetMapper; IParameterMapper adds the command's parameters. Results are
// read completely before the connection closes. Written from ImportScgViewModel's calls.
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public interface IRowMapper<TResult>
    {
        TResult MapRow(IDataRecord row);
    }

    public interface IResultSetMapper<TResult>
    {
        IEnumerable<TResult> MapSet(IDataReader reader);
    }

    public interface IParameterMapper
    {
        void AssignParameters(DbCommand command, object[] parameterValues);
    }

    public abstract class Database
    {
        protected Database(string connectionString) => ConnectionString = connectionString;

        public string ConnectionString { get; }

        protected abstract DbConnection CreateConnection();

        public IEnumerable<TResult> ExecuteSqlStringAccessor<TResult>(string sqlString, IRowMapper<TResult> rowMapper) =>
            ExecuteSqlStringAccessor(sqlString, null, rowMapper);

        public IEnumerable<TResult> ExecuteSqlStringAccessor<TResult>(string sqlString, IParameterMapper parameterMapper,
            IRowMapper<TResult> rowMapper, params object[] parameterValues) =>
            Run(sqlString, parameterMapper, parameterValues, reader =>
            {
                var rows = new List<TResult>();
                while (reader.Read()) rows.Add(rowMapper.MapRow(reader));
                return rows;
            });

        public IEnumerable<TResult> ExecuteSqlStringAccessor<TResult>(string sqlString, IResultSetMapper<TResult> resultSetMapper) =>
            Run(sqlString, null, null, reader => resultSetMapper.MapSet(reader).ToList());

        private List<TResult> Run<TResult>(string sqlString, IParameterMapper parameterMapper, object[] parameterValues,
            Func<IDataReader, List<TResult>> read)
        {
            using var connection = CreateConnection();
            using var command = connection.CreateCommand();
            command.CommandText = sqlString;
            command.CommandType = CommandType.Text;
            parameterMapper?.AssignParameters(command, parameterValues ?? []);
            connection.Open();
            using var reader = command.ExecuteReader();
            return read(reader);
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    /// <summary>A SQL Server database; commands are SqlCommands, so parameters they create are SqlParameters.</summary>
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString) : base(connectionString) { }

        protected override DbConnection CreateConnection() => new SqlConnection(ConnectionString);
    }
}
