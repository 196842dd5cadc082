using System.Text;

namespace Melvolin.Core.Api.Services
{
    internal static class SqlExtensions
    {
        /// <summary>
        /// Produces e.g. " SUM("Amount") " for function SUM and property Amount. The property name
        /// is quoted as an identifier (a double quote in it doubled), so its case must match the column.
        /// </summary>
        public static string ToAggregatedMethod(this PropertyModel property, string aggregatedFunction)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($@" {aggregatedFunction}(""{property.Name.Replace("\"", "\"\"")}"") ");
            return sb.ToString();
        }
    }
}
