// Stand-in for Enterprise Library's MapBuilder<T> (Microsoft.Practices.EnterpriseLibrary.Data): builds an
// IRowMapper<T> that creates a T per row and sets each mapped property from a column (converted to the
// property's type; DBNull gives the type's default) or from a function of the row. Also the ForEach
// extension of Microsoft.Practices.EnterpriseLibrary.Common.Utility. Written from ImportScgViewModel's calls.
using System.Data;
using System.Linq.Expressions;
using System.Reflection;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public interface IMapBuilderContext<TResult>
    {
        IMapBuilderContextMap<TResult, TMember> Map<TMember>(Expression<Func<TResult, TMember>> propertySelector);
        IRowMapper<TResult> Build();
    }

    public interface IMapBuilderContextMap<TResult, TMember>
    {
        IMapBuilderContext<TResult> ToColumn(string columnName);
        IMapBuilderContext<TResult> WithFunc(Func<IDataRecord, TMember> f);
    }

    public static class MapBuilder<TResult> where TResult : new()
    {
        public static IMapBuilderContext<TResult> MapNoProperties() => new Context();

        /// <summary>Every public settable property is read from the column of the same name; a property
        /// whose column the row lacks keeps its default.</summary>
        public static IRowMapper<TResult> BuildAllProperties()
        {
            var context = new Context();
            foreach (var property in typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(x => x.CanWrite && x.GetIndexParameters().Length == 0))
                context.Add(property, record => HasColumn(record, property.Name)
                    ? Convert(record[property.Name], property.PropertyType) : Default(property.PropertyType));
            return context.Build();
        }

        private static bool HasColumn(IDataRecord record, string name)
        {
            for (var i = 0; i < record.FieldCount; i++)
                if (string.Equals(record.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

        internal static object Convert(object value, Type type)
        {
            if (value is null || value is DBNull) return Default(type);
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value)) return value;
            if (target.IsEnum) return Enum.ToObject(target, System.Convert.ChangeType(value, Enum.GetUnderlyingType(target)));
            return System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        private sealed class Context : IMapBuilderContext<TResult>, IRowMapper<TResult>
        {
            private readonly Dictionary<PropertyInfo, Func<IDataRecord, object>> _maps = new();

            internal void Add(PropertyInfo property, Func<IDataRecord, object> read) => _maps[property] = read;

            public IMapBuilderContextMap<TResult, TMember> Map<TMember>(Expression<Func<TResult, TMember>> propertySelector)
            {
                var body = propertySelector.Body is UnaryExpression unary ? unary.Operand : propertySelector.Body;
                if (body is not MemberExpression { Member: PropertyInfo property })
                    throw new ArgumentException("The selector must name a property.", nameof(propertySelector));
                return new MemberMap<TMember>(this, property);
            }

            public IRowMapper<TResult> Build() => this;

            public TResult MapRow(IDataRecord row)
            {
                var result = new TResult();
                foreach (var (property, read) in _maps) property.SetValue(result, read(row));
                return result;
            }

            private sealed class MemberMap<TMember>(Context context, PropertyInfo property) : IMapBuilderContextMap<TResult, TMember>
            {
                public IMapBuilderContext<TResult> ToColumn(string columnName)
                {
                    context.Add(property, record => Convert(record[columnName], property.PropertyType));
                    return context;
                }

                public IMapBuilderContext<TResult> WithFunc(Func<IDataRecord, TMember> f)
                {
                    context.Add(property, record => f(record));
                    return context;
                }
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Utility
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> sequence, Action<T> action)
        {
            foreach (var item in sequence) action(item);
        }
    }
}
