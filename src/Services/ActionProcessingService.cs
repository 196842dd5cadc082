/*
 * Runs the stored definition of the action that a routed record names. Execute loads the action
 * row and dispatches on its NameLingoKey. Single or listed aggregate definitions go to
 * CalculatedField, while a stored query is executed directly with parameters bound from the
 * record. CalculatedField keeps one running aggregate per property in the AggregatedData table. It
 * finds that row through the clause from GetWhereClause and the values from GetParameters, which
 * must stay in step.
 */
#nullable disable
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Business.Services.Interfaces;
using Melvolin.Core.Common.Services;
using static Melvolin.Core.Common.Constants.Validate;
using Melvolin.Core.Domain.Entities.FieldDataManagement;
using System.Text;
using static Melvolin.Core.Common.Extensions.TypeExtensions;
using static Melvolin.Core.Common.Extensions.ApiExtensions;
using static Melvolin.Core.Common.Extensions.StringExtensions;
using Melvolin.Core.Domain.Entities.Base;
using static Melvolin.Core.Common.Extensions.ObjectExtensions;
using Melvolin.Core.Domain.Contracts;
using MassTransit;
using System.Data.Common;
using Dapper;

namespace Melvolin.Core.Api.Services
{
    public class ActionProcessingService : IActionProcessingService
    {
        private readonly IRawSqlService sqlService;
        private readonly BaseDbContext context;

        public ActionProcessingService(IRawSqlService sqlService, BaseDbContext context)
        {
            this.sqlService = sqlService;
            this.context = context;
        }

        /// <summary>
        /// Returns at once when the record has no ActionId. An action with empty ExtendedData, or
        /// with a key other than 1001, 1002 or 1003, ends the call with no effect.
        /// </summary>
        public async Task Execute<TEntity>(TEntity model)
            where TEntity : class, IMassTransitRoute
        {
            if (!model.ActionId.HasValue) return;

            var action = await sqlService.QueryFirstOrDefaultAsync<ActionCommon>(@"select * from ""Actions"" where ""Id"" = @Id", new { Id = model.ActionId.Value });

            ThrowIfNull(action, nameof(action));
            ThrowIfNull(action.NameLingoKey, nameof(action));

            if (string.IsNullOrEmpty(action.ExtendedData) || action.NameLingoKey == null) return;

            if (action.NameLingoKey == 1001)
            {
                SqlAggregateModel sqlAggregate = action.ExtendedData.Deserialize<SqlAggregateModel>();
                await CalculatedField(model, action, sqlAggregate);
                return;
            }

            // Entries are awaited one after another, so each aggregate's save completes before the
            // next definition reads stored data.
            if (action.NameLingoKey == 1002)
            {
                List<SqlAggregateModel> sqlAggregates = action.ExtendedData.Deserialize<List<SqlAggregateModel>>();

                foreach (var sqlAggregate in sqlAggregates)
                {
                    await CalculatedField(model, action, sqlAggregate);
                }

                return;
            }

            // The stored query's filter list is bound against the record's values as parameters.
            if (action.NameLingoKey == 1003)
            {
                SqlQueryModel sqlQuery = action.ExtendedData.Deserialize<SqlQueryModel>();

                if (sqlQuery == null) return;

                // ValidationQuery entries are not run here; any other query type is executed only
                // for its effect, and no result is read.
                if (sqlQuery.QueryType != QueryType.ValidationQuery)
                {
                    await sqlService.ExecuteAsync(sqlQuery.Query, sqlQuery.FilterList.ToDynamicParameters(model));
                }
            }
        }


        /// <summary>
        /// Keeps one stored aggregate per property up to date. With no stored row for this property
        /// in the record's scope it computes the value from scratch and inserts it; otherwise it
        /// either recomputes (ForceRefresh, or any function but SUM) or adds the record's property
        /// value to the stored total.
        /// </summary>
        private async Task CalculatedField<TEntity>(TEntity model, ActionCommon action, SqlAggregateModel aggModel)
               where TEntity : class, IMassTransitRoute
        {
            // Uses the record's runtime type rather than TEntity, so a derived type maps to its
            // own table; with no mapped name the stored aggregates are left untouched.
            var tableName = context.GetTableName(model.GetType());

            if (IsNullOrEmpty(tableName)) return;

            // The function name goes into SQL text unquoted, so it is checked against the fixed
            // list first; an unknown name throws before any query runs.
            if (!PostgresAggregates.IsValidAggregate(aggModel.Function.ToUpper()))
                throw new Exception($"Invalid aggregated function: {aggModel.Function}. The aggregate function not exist in PostgreSQL");

            var tableData = context.GetTableName(typeof(AggregatedData));

            // Loads every stored aggregate for this function and consent key, narrowed by
            // whichever navigation ids the record has; the property is matched afterwards in
            // memory.
            string queryData = $@"select * from ""{tableData}"" {GetWhereClause(model)}";
            List<AggregatedData> dataSource = await this.sqlService.QueryAsync<AggregatedData>(queryData, GetParameters(model, aggModel));

            // No stored row for this property yet, so the aggregate is computed over the record's
            // table with the definition's filters and inserted.
            if (dataSource == null || !dataSource.Any(f => f.PropertyName == aggModel.Parameter.Name))
            {

                string query = $@"select {aggModel.Parameter.ToAggregatedMethod(aggModel.Function)} from ""{tableName}"" 
                                {aggModel.FilterList.ToWhereClause()}";

                var result = await sqlService.QuerySingleAsync<decimal?>(query, aggModel.FilterList.ToDynamicParameters(model));

                // A NULL aggregate, as SUM or MAX give over zero matching rows, leaves nothing to
                // insert.
                if (result == null) return;

                // The new row copies its scope ids from the record, so records without navigation
                // ids get no stored aggregate.
                var navigation = model as INavigationAccessPath;

                if (navigation == null) return;

                context.AggregatedData.Add(new AggregatedData()
                {
                    Id = NewId.NextSequentialGuid(),
                    EntityConsentKey = model.ConsentKey,
                    TransactionConsentId = navigation.TransactionConsentId,
                    TransactionId = navigation.TransactionId,
                    ObjectConsentId = navigation.ObjectConsentId,
                    ObjectId = navigation.ObjectId,
                    ProposerConsentId = navigation.ProposerConsentId,
                    ProposerId = navigation.ProposerId,
                    PropertyName = aggModel.Parameter.Name,
                    EntityName = model.GetType().AssemblyQualifiedNameWithNoVersion(),
                    PropertyType = aggModel.Parameter.Type,
                    AggregationFunction = aggModel.Function,
                    AggregatedValue = result.Value
                });

                await context.SaveChangesAsync();
                return;
            }

            // Only the first matching row is maintained.
            var aggregatedData = dataSource.FirstOrDefault(f => f.PropertyName == aggModel.Parameter.Name);

            // Only SUM can take the record's value incrementally; other functions recompute.
            if ((action.ForceRefresh ?? false) || !aggModel.Function.Equals("SUM", StringComparison.OrdinalIgnoreCase))
            {
                // A full recompute runs the same query as the first insert, so the stored value
                // matches a fresh computation; a NULL result keeps the old value.
                string query = $@"select {aggModel.Parameter.ToAggregatedMethod(aggModel.Function)} from ""{tableName}"" 
                                {aggModel.FilterList.ToWhereClause()}";

                var result = await sqlService.QuerySingleAsync<decimal?>(query, aggModel.FilterList.ToDynamicParameters(model));

                if (result != null)
                    aggregatedData.AggregatedValue = result.Value;
            }
            else if (aggregatedData != null)
            {
                // Incremental SUM adds the record's value, e.g. stored 120 plus a record value of
                // 30 gives 150.
                decimal value = model.GetPropertyValue(aggModel.Parameter.Name).ToString().ConvertToDecimal();
                aggregatedData.AggregatedValue += value;
            }

            // Marks the row modified so the value set by either branch is written by the save that
            // follows.
            context.Update(aggregatedData);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Supplies the placeholders that GetWhereClause writes. Both test the same HasValue
        /// conditions, so a clause is present only when its parameter is, and a change to one must
        /// be mirrored in the other.
        /// </summary>
        private DynamicParameters GetParameters<TEntity>(TEntity model, SqlAggregateModel agModel)
          where TEntity : class, IMassTransitRoute
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("AggregationFunction", agModel.Function);
            parameters.Add("EntityConsentKey", agModel.EntityConsentKey);
            parameters.Add("EntityConsentKey", agModel.EntityConsentKey);

            if (model is INavigationAccessPath nav)
            {
                if (nav.TransactionId.HasValue)
                {
                    parameters.Add("TransactionId", nav.TransactionId.Value);
                }

                if (nav.ObjectId.HasValue)
                {
                    // nameof yields "ObjectId", matching both the column and the placeholder in
                    // GetWhereClause.
                    parameters.Add(nameof(nav.ObjectId), nav.ObjectId.Value);
                }

                if (nav.ProposerId.HasValue)
                {
                    parameters.Add(nameof(nav.ProposerId), nav.ProposerId.Value);
                }
            }

            return parameters;
        }

        private string GetWhereClause<TEntity>(TEntity model)
          where TEntity : class, IMassTransitRoute
        {
            StringBuilder sb = new StringBuilder();

            string logic = "";
            sb.Append($" where \"AggregationFunction\" = @AggregationFunction");
            sb.Append($" and \"EntityConsentKey\" = @EntityConsentKey");
            logic = " and ";

            if (model is INavigationAccessPath nav)
            {
                if (nav.TransactionId.HasValue)
                {
                    sb.Append($" {logic} \"TransactionId\" = @TransactionId");
                    logic = " and ";
                }

                if (nav.ObjectId.HasValue)
                {
                    sb.Append($" {logic} \"{nameof(nav.ObjectId)}\" =  @{nameof(nav.ObjectId)}");
                    logic = " and ";
                }

                if (nav.ProposerId.HasValue)
                {
                    sb.Append($" {logic} \"{nameof(nav.ProposerId)}\" =  @{nameof(nav.ProposerId)}");
                    logic = " and ";
                }
            }

            if (sb.Length > 0)
                return sb.ToString();

            return null;
        }
    }
}
