/*
 * Holds the shapes that action definitions are deserialized into, plus a list of allowed aggregate
 * function names. SqlAggregateModel names an aggregate function, the property it applies to and
 * the filters that scope it. SqlQueryModel carries query text with its filters and a QueryType
 * that decides whether it is run. PostgresAggregates gates function names before they are placed
 * into SQL.
 */
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Common.Services;

namespace Melvolin.Core.Api.Services
{
    public class SqlAggregateQueryModel : IJsonEntityType
    {

        public string EntityType { get; set; }
    }

    public class SqlAggregateModel : IJsonEntityType
    {
        public string Function { get; set; }
        public PropertyModel Parameter { get; set; }
        public List<FilterColumn> FilterList { get; set; } = new List<FilterColumn>();
        public int EntityConsentKey { get; set; }
        public string EntityType { get; set; }
    }

    public class SqlQueryModel : IJsonEntityType
    {
        public string Query { get; set; }
        public List<FilterColumn> FilterList { get; set; } = new List<FilterColumn>();
        public int EntityConsentKey { get; set; }
        public string EntityType { get; set; }
        public QueryType QueryType { get; set; }
    }

    /// <summary>
    /// Name serves three purposes: it is the quoted column in the aggregate, the record property
    /// read for incremental sums and the stored PropertyName. Type is copied to the stored row.
    /// </summary>
    public class PropertyModel
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public int Sequence { get; set; }
    }

    public class PostgresAggregates
    {
        /// <summary>
        /// Lazy builds the set once, on first access. The comparer matches names regardless of
        /// case, so "sum" and "SUM" are both accepted.
        /// </summary>
        private static readonly Lazy<HashSet<string>> _aggregates = new Lazy<HashSet<string>>(() =>
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                    "AVG",
                    "COUNT",
                    "MAX",
                    "MIN",
                    "SUM",
                    "STDDEV",
                    "STDDEV_POP",
                    "VARIANCE",
                    "VAR_POP",
                    "CORR",
                    "COVAR_POP",
                    "COVAR_SAMP",
                    "MODE",
                    "PERCENTILE_CONT",
                    "PERCENTILE_DISC",
                    "ARRAY_AGG",
                    "STRING_AGG",
                    "BOOL_AND",
                    "BOOL_OR",
                    "XMLAGG"
            });

        public static HashSet<string> Aggregates => _aggregates.Value;

        public static bool IsValidAggregate(string aggregateName)
        {
            return Aggregates.Contains(aggregateName);
        }
    }
}
