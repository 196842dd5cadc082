/*
 * Generic REST controller base that gives each entity type list, by-id and text-search reads,
 * single and bulk inserts and updates, dictionary-driven partial updates, deletes, a raw SQL
 * aggregate, stored-query execution and contract processing. Writes go through the injected
 * repository. After a write, the code may enqueue a translation job for name and title, enqueue an
 * action-processing job, and publish a JSON store message over MassTransit when the model opts
 * into broadcast. A post whose model is marked as requisite first asks the state machine, using
 * activity variables fetched over the "statem" HTTP client, and is saved only when that answer
 * reports success.
 */
using AutoMapper;
using MassTransit;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Melvolin.Core.Api.Services;
using Melvolin.Core.Api.Services.Schedule;
using Melvolin.Core.Api.Services.Schedule.Jobs;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Business.Extensions;
using Melvolin.Core.Business.Services.Interfaces;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Common.Services;
using Melvolin.Core.Component.Models.StateMachine;
using Melvolin.Core.Component.StateMachines;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Entities.JobManagement;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Enums;
using Melvolin.Core.Domain.Extensions;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Models.Core;
using Melvolin.Core.Domain.Models.Google;
using Melvolin.Core.Domain.Models.Tree;

namespace Melvolin.Core.Api.Controllers
{
    /// <summary>
    /// Derived controllers choose TEntity as the stored type, three IKey-keyed input models for
    /// post, put and patch bodies, and TViewModel as the projection returned by the list endpoint.
    /// </summary>
    [ApiController]
    public abstract class EntityBaseController<TEntity, TCommonEntity, TPostModel, TPutModel, TPatchModel, TViewModel>
        : BaseController
        where TEntity : class, IBaseEntity
        where TCommonEntity : class, IBaseEntity
        where TPostModel : IKey
        where TPutModel : IKey
        where TPatchModel : IKey
    {
        /// <summary>
        /// Holds the same service provider instance that Provider exposes; AggregateAsync reads
        /// from both names.
        /// </summary>
        private IServiceProvider provider;

        /// <summary>
        /// All single and bulk reads and writes for TEntity go through this repository.
        /// </summary>
        protected readonly IRepository<TEntity> Repository;
        /// <summary>
        /// MassTransit endpoint used to publish IJsonStore messages with explicit routing keys.
        /// </summary>
        protected readonly IPublishEndpoint Publish;
        protected readonly IHttpClientFactory Http;
        protected readonly IServiceProvider Provider;
        /// <summary>
        /// Typed by TEntity, so the log category is the entity type rather than the controller.
        /// </summary>
        protected readonly Microsoft.Extensions.Logging.ILogger<TEntity> Logger;
        protected readonly IMapper Mapper;
        protected readonly IProjectMetadata Metadata;


        /// <summary>
        /// All dependencies come from the container; services needed only by some endpoints are
        /// resolved later from the provider per call.
        /// </summary>
        protected EntityBaseController(IRepository<TEntity> repository
                            , Microsoft.Extensions.Logging.ILogger<TEntity> logger
                            , IMapper mapper
                            , IProjectMetadata metadata
                            , IPublishEndpoint publish
                            , IHttpClientFactory http
                            , IServiceProvider provider)
        {
            this.provider = provider;
            this.Repository = repository;
            this.Publish = publish;
            this.Http = http;
            // Copied from the private field just assigned, so Provider and provider always refer
            // to the same instance.
            this.Provider = this.provider;
            this.Logger = logger;
            this.Mapper = mapper;
            this.Metadata = metadata;
        }


        #region GET
        [HttpGet]
        [EnableQuery(MaxExpansionDepth = 4)]
        public virtual async Task<IActionResult> Get()
        {
            // ProjectTo builds the TViewModel projection over the repository's queryable Table
            // without running it, so the EnableQuery filters, ordering and expansions, nested up
            // to four levels, are applied before the query executes.
            return await Task.FromResult(Ok(this.Mapper.ProjectTo<TViewModel>(this.Repository.Table)));
        }

        [HttpGet("{id}")]
        [EnableQuery]
        public virtual async Task<IActionResult> Get(Guid id)
        {
            // Returns the raw entity rather than a TViewModel, with no not-found check; whatever
            // GetByIdAsync yields is wrapped in Ok.
            return Ok(await Repository.GetByIdAsync(id: id));

        }

        [HttpGet("textsearch")]
        [EnableQuery]
        public virtual Task<IActionResult> TextSearch(string name = null, string title = null)
        {
            // Both terms are optional and passed through unchanged; how null terms are handled is
            // left to the repository's TextSearch.
            var list = Repository.TextSearch(name, title);
            return Task.FromResult<IActionResult>(Ok(list));
        }

        #endregion

        #region Process Phase

        /// <summary>
        /// Acts only when the model implements IApprobationBase with IsRequisite set to true; in
        /// every other case it returns a status with IsSuccessfullyCompleted false and no state
        /// machine instance. For a requisite model it builds an OData filter from the optional
        /// activity, proposer consent, proposer and subcategory keys, loads matching activity
        /// variables from the state machine service, and sends a requisite initialize request whose
        /// reply is returned.
        /// </summary>
        private async Task<StateMachineStatus> ProcessIsRequisite(TPostModel model)
        {
            if (model is IApprobationBase approbation)
            {
                if (approbation.IsRequisite.HasValue)
                {
                    if (approbation.IsRequisite.Value)
                    {//Process Requisite
                        Guid? aid = null, eid = null;
                        Guid? correlationId = null, trackingNumber = null;
                        string Filter = string.Empty;
                        // Starts empty and becomes " and " after the first clause, so clauses join
                        // as, for example, "(ParentActivityId eq A or ActivityId eq A) and
                        // ProposerId eq P".
                        string seperator = "";
                        // Set only when a ProposerConsentId is present; otherwise the request URL
                        // ends with an empty $expand.
                        string Expand = string.Empty;
                        if (model is IMassTransitRoute ir)
                        {
                            eid = ir.EventId;

                            if (ir.ActivityId != null)
                            {
                                aid = ir.ActivityId;

                                // Matches variables that belong to the activity itself or to
                                // activities whose parent is that activity.
                                Filter += $"{seperator}(ParentActivityId eq {ir.ActivityId} or ActivityId eq {ir.ActivityId})";
                                seperator = " and ";
                            }
                        }
                        if (model is IProposerConsentPath paramWithProposerConsentKey)
                        {
                            if (paramWithProposerConsentKey.ProposerConsentId.HasValue)
                            {
                                Filter += $"{seperator}ProposerConsentId eq {paramWithProposerConsentKey.ProposerConsentId}";
                                seperator = " and ";
                                Expand = "ConditionConsent";
                            }
                            if (paramWithProposerConsentKey.ProposerId.HasValue)
                            {
                                Filter += $"{seperator}ProposerId eq {paramWithProposerConsentKey.ProposerId}";
                                seperator = " and ";
                            }
                        }
                        // MainSubCategoryBaseEntity is a class, so this branch applies only when
                        // TPostModel derives from it.
                        if (model is MainSubCategoryBaseEntity mscat)
                        {
                            if (mscat.SubCategoryId.HasValue)
                            {
                                Filter += $"{seperator}SubCategoryId eq {mscat.SubCategoryId}";
                                seperator = " and ";
                            }
                        }

                        if (model is ITransitRoute urr)
                        {
                            correlationId = urr.CorrelationId;
                            trackingNumber = urr.TrackingNumber;
                        }
                        // CorrelationId is the one mandatory key here; without it the shared
                        // Message is marked failed and the exception is thrown, which Post turns
                        // into a BadRequest carrying this text.
                        if (!(correlationId.HasValue))
                        {
                            Message.IsSuccessfullyCompleted = false;
                            Message.Message = "CorrelationId is required field";
                            throw new Exception(Message.Message);
                        }
                        var httpClient = this.Http.CreateClient("statem");
                        // With none of the optional keys present, Filter stays empty and the
                        // request is sent with an empty $filter.
                        string ep = $"{nameof(ActivityVariable)}?$filter={Filter}&$expand={Expand}";
                        var variables = await httpClient.GetFromJsonAsync<List<ActivityVariableCommonDto>>(ep);
                        // ActivityId and EventId fall back to Guid.Empty when absent, type names
                        // are sent without assembly version, and the deep-serialized model travels
                        // as ModelData.
                        var requisiteModel = new RequisiteInitializeModel
                        {
                            ActivityId = aid.GetValueOrDefault(),
                            EventId = eid.GetValueOrDefault(),
                            CorrelationId = correlationId.Value,
                            TrackingNumber = trackingNumber,
                            ModelType = typeof(TPostModel).AssemblyQualifiedNameWithNoVersion(),
                            EntityType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
                            ModelData = model.Serialize(isdeep: true),
                            Variables = variables,
                            StateCode = StateCode.Initialized,
                            IsInitial = true
                        };
                        // GetService returns null when no such client is registered, so this
                        // branch depends on a request client for IRequisiteInitialize being
                        // configured.
                        var requestClientRequisite = Provider.GetService<IRequestClient<IRequisiteInitialize>>();
                        var response = await requestClientRequisite.GetResponse<StateMachineStatus>(requisiteModel);
                        return response.Message;
                    }
                }
            }
            return new StateMachineStatus() { IsSuccessfullyCompleted = false, StateMachineInstance = false };
        }

        /// <summary>
        /// Inserts first and only then does the job work, so the row exists before any job is
        /// queued; if addJob is set and the model has no ActivityId, the insert is undone by
        /// deleting the entity before throwing. The matching activity is fetched and copied into
        /// the job model, which is published as a JsonStore with mapping type AddActionToQueue.
        /// When the model also carries a CorrelationId, an InitializeJob request is sent and its
        /// reply becomes the result; otherwise a success RequestStatus is returned.
        /// </summary>
        protected virtual async Task<IMessage> PostData(TPostModel model, bool addJob = false)
        {
            var entity = Mapper.Map<TEntity>(model);
            IMessage jobStatus = null;
            await this.Repository.InsertAsync(entity);
            if (addJob)
            {
                var httpClient = this.Http.CreateClient("statem");
                var jb = model.CopyProperties<JobCommonModel>();
                if (jb.ActivityId == null)
                {
                    Message.IsSuccessfullyCompleted = false;
                    Message.Message = "ActivityId is required field";
                    await this.Repository.DeleteAsync(entity);
                    throw new Exception(Message.Message);
                }

                string ep = $"{nameof(Activity)}?$filter=Id eq {jb.ActivityId}";
                var activities = await httpClient.GetFromJsonAsync<List<ActivityCommonDto>>(ep);
                // FirstOrDefault passes null to SetActivityProperties when no activity matches the
                // id.
                jb.SetActivityProperties(activities.FirstOrDefault());
                jb.IsMainEntity = true;
                // The job's TemplateId is taken from the model's EventId, and the job is marked as
                // the main entity and as a child node.
                jb.TemplateId = jb.EventId;
                jb.NodeType = NodeType.Child;
                var jsobj = jb.ToJsonStoreObject<JobCommon>(false);
                jsobj.MappingType = MappingType.AddActionToQueue;
                await this.Publish.Publish<IJsonStore>(jsobj, c => c.SetRoutingKey(30200.ToString()));

                if (model is ITransitRoute rt && rt.CorrelationId != null)
                {

                    InitializeJobModel initializeJobModel = jb.CopyProperties<InitializeJobModel>();
                    initializeJobModel.AddJob = false;
                    var requestClientIJob = Provider.GetService<IRequestClient<IInitializeJob>>();
                    var response = await requestClientIJob.GetResponse<RequestStatus>(initializeJobModel);
                    jobStatus = response.Message;
                }
            }
            // Runs on both the job and non-job paths after the insert; the action job is enqueued
            // only when the mapped entity carries an ActionId.
            await TranslateEntity(entity);
            if (entity is IMassTransitRoute mtr && mtr.ActionId != null)
            {
                await this.ExecuteAction(entity.ToJsonFetch());
            }
            return jobStatus ?? new RequestStatus() { IsSuccessfullyCompleted = true, Message = "Record saved" };
        }

        /// <summary>
        /// Model-state failures return before anything is stored. Requisite models go through the
        /// state machine first and a failed answer is returned as BadRequest with nothing inserted;
        /// all others insert directly. A failed status from PostData returns BadRequest after the
        /// insert has already happened, and broadcast publishing runs only on success. Any
        /// exception is logged and returned as BadRequest with its message.
        /// </summary>
        [HttpPost]
        public virtual async Task<IActionResult> Post([FromBody] TPostModel model, [FromQuery] bool addJob = false)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(SerializedModelState);
            }
            try
            {
                IMessage status;
                if (model is IApprobationBase approbation && approbation.IsRequisite.HasValue && approbation.IsRequisite.Value)
                {
                    StateMachineStatus isRequisiteResponse = await ProcessIsRequisite(model);

                    if (isRequisiteResponse.IsSuccessfullyCompleted)
                    {
                        status = await PostData(model, addJob);
                    }
                    else
                    {
                        return this.BadRequest(isRequisiteResponse); //Process Requisite
                    }
                }
                else
                {
                    status = await PostData(model, addJob);
                }
                if (!status.IsSuccessfullyCompleted) return BadRequest(status);
                await PublishJsonStore(model, DBOperationType.Insert);
                var msg = new MessageStatus { IsSuccessfullyCompleted = true, Message = "Data is saved successfully" };
                return this.Ok(msg);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Inserting data is failed for entity:TEntity and model: TPostModel");
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Publishes only when the model implements IDataSynchronization with IsBroadcast true; the
        /// routing key is the model's ConsentKey, so messages are routed per consent key, and the
        /// operation type is Insert or Update as passed by Post and Put.
        /// </summary>
        private async Task PublishJsonStore<TSyncModel>(TSyncModel model, DBOperationType operationType) where TSyncModel : IKey
        {
            if (model is IDataSynchronization ds && ds.IsBroadcast)
            {
                var jsobj = model.ToJsonStoreObject<TEntity>(true);

                jsobj.OperationType = operationType;
                jsobj.ProcessPropertyTransformation = true;
                await this.Publish.Publish<IJsonStore>(jsobj, c => c.SetRoutingKey(model.ConsentKey.ToString()));
            }
        }

        #endregion


        
        /// <summary>
        /// Copies the entity into a MainBaseEntityModel and, when the entity is IMainBaseEntity and
        /// the condition holds, enqueues a LingoTranslationJob with the deep-serialized copy, the
        /// version-free entity type name and the configured project name.
        /// </summary>
        private async Task TranslateEntity(object entity)
        {
            // Both services are resolved per call and used without null checks.
            var jobService = Provider.GetService<IBackgroundJobService>();
            var lingoSettings = Provider.GetService<LingoSettings>();

            var entityToLingo = entity.CopyProperties<MainBaseEntityModel>();
            if (entity is IMainBaseEntity ent)
            {
                // True when either lingo key is null or positive, or when Validate.IsNullOrEmpty
                // reports name or title as not empty; it is false only when both keys are zero or
                // below and both texts are empty. Example: NameLingoKey 0, TitleLingoKey 0 and
                // Name "Box" still enqueues the job.
                if ((ent.NameLingoKey == null || ent.NameLingoKey > 0) || (ent.TitleLingoKey == null || ent.TitleLingoKey > 0) || (!Melvolin.Core.Common.Constants.Validate.IsNullOrEmpty(ent.Name) || !Melvolin.Core.Common.Constants.Validate.IsNullOrEmpty(ent.Title)))
                {
                    var Parameters = new Dictionary<string, object>
                            {
                                {"Entity", await entityToLingo.SerializeAsync(isdeep:true)},
                                {"EntityType", typeof(TEntity).AssemblyQualifiedNameWithNoVersion()},
                                {"Project", lingoSettings.LingoProjectName}
                            };
                    await jobService.EnqueueJob<LingoTranslationJob>(Parameters);
                }
            }
        }

        /// <summary>
        /// Enqueue failures are logged and swallowed, so a post still reports success when the
        /// action job could not be queued.
        /// </summary>
        private async Task ExecuteAction(IJsonFetch jobData)
        {
            //Background Service 
            try
            {
                await Provider.GetService<IBackgroundJobService>().EnqueueJob<ActionProcessingJob>(jobData);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Enqueuing the action job failed");

            }

        }
        #region PUT
        /// <summary>
        /// Loads the current entity synchronously, lets AutoMapper write the put model onto that
        /// same tracked instance, and saves it. Translation is enqueued only when name or title
        /// changed, and broadcast publishing uses the Update operation.
        /// </summary>
        [HttpPut]
        public virtual async Task<IActionResult> Put([FromBody] TPutModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(SerializedModelState);
                }
                var Old_Entity = this.Repository.GetById(model.Id);
                // The snapshot must be taken before Map, because Map mutates Old_Entity in place
                // and a later copy would compare the new names with themselves.
                var Old_Names = Old_Entity.CopyProperties<MainBaseEntity>();
                await this.Repository.UpdateAsync(Mapper.Map(model, Old_Entity));
                // Needs the put model itself to implement IMainBaseEntity; otherwise no
                // translation runs even when the names change.
                if (model is IMainBaseEntity me && Old_Names is IMainBaseEntity oldEn)
                {
                    if (me.Name != oldEn.Name || me.Title != oldEn.Title)
                    {
                        await TranslateEntity(Old_Entity);
                    }
                }
                await PublishJsonStore(model, DBOperationType.Update);
                return this.Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Updating data is failed for entity:TEntity and model: TPutModel");
                return BadRequest(ex.Message);
            }
        }
        #endregion

        #region PATCH

        /// <summary>
        /// Exposed as PUT on the "patch" route and takes a free-form dictionary. Id and ConsentKey
        /// are both required, looked up first by PascalCase and then by camelCase name. The values
        /// are written onto the loaded entity through ToObject and saved, then translation and
        /// broadcast follow depending on which keys are present.
        /// </summary>
        [HttpPut("patch")]
        public virtual async Task<IActionResult> Patch([FromBody] IDictionary<string, object> model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(SerializedModelState);
                }
                //if id and consentKey is miising bad request
                if (!model.TryGetValue(nameof(IKey.Id), out object dynId))
                {
                    // Example: a body with "id" and "consentKey" misses the PascalCase lookups and
                    // is found by this camelCase retry.
                    model.TryGetValue(nameof(IKey.Id).ToCamelCase(), out dynId);
                }
                if (!model.TryGetValue(nameof(IId.ConsentKey), out object keyValue))
                {
                    model.TryGetValue(nameof(IId.ConsentKey).ToCamelCase(), out keyValue);
                }
                if (dynId == null || keyValue == null)
                {
                    Message.IsSuccessfullyCompleted = false;
                    Message.Message = $"{nameof(IKey.Id)} and {nameof(IId.ConsentKey)} properties are missing.";
                    return BadRequest(Message);
                }
                // The id is converted through its string form because dictionary values arrive as
                // untyped objects.
                var Old_Entity = await this.Repository.GetByIdAsync(dynId.ToString().ConvertToGuid());
                if (Old_Entity == null)
                {
                    Message.IsSuccessfullyCompleted = false;
                    Message.Message = $"Record not found";
                    return BadRequest(Message);
                    //entity not found
                }
                model.ToObject(Old_Entity, true);



                await this.Repository.UpdateAsync(Old_Entity);

                // ContainsKey is exact-case, so only the PascalCase Name or Title keys trigger
                // translation.
                if (model.ContainsKey(nameof(IMainBaseEntity.Name)) || model.ContainsKey(nameof(IMainBaseEntity.Title)))
                {
                    await TranslateEntity(Old_Entity);
                }
                // A value that bool.Parse cannot read makes it throw; since the update is already
                // saved, the client then gets BadRequest for a change that was stored.
                if (model.TryGetValue(nameof(ISyncWithConsent.IsBroadcast), out object IsBroadcast) && bool.Parse(IsBroadcast.ToString()))
                {
                    // The dictionary itself is serialized, so only the properties sent in the
                    // patch travel in the message, routed by the ConsentKey value.
                    var jsobj = model.ToJsonStoreObject<TEntity>(true);
                    jsobj.OperationType = DBOperationType.PropertyUpdate;

                    await this.Publish.Publish<IJsonStore>(jsobj, c =>
                    {
                        c.SetRoutingKey(routingKey: keyValue.ToString());
                    });
                }

                return this.Ok("Record saved successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Updating data is failed for entity:TEntity and model: TPatchModel");
                return BadRequest(ex.Message);
            }
        }
        #endregion

        #region DELETE

        /// <summary>
        /// An unknown id returns 204 NoContent rather than an error. With permanentDelete, IsBin
        /// and Deleted are set on the entity before it is handed to DeleteAsync, which decides what
        /// those flags mean.
        /// </summary>
        [HttpDelete]
        public virtual async Task<IActionResult> Delete(Guid id, bool permanentDelete = false)
        {
            try
            {
                var Old_Entity = await this.Repository.GetByIdAsync(id);
                if (Old_Entity == null)
                {
                    return this.NoContent();
                }
                if (permanentDelete)
                {
                    Old_Entity.IsBin = true;
                    Old_Entity.Deleted = true;
                }
                await this.Repository.DeleteAsync(Old_Entity);
                return this.Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Deletion failed for entity:TEntity");
                return BadRequest(ex.Message);
            }
        }
        #endregion



        #region aggregate and groupBy 
        /// <summary>
        /// The function name is checked with PostgresAggregates before use, and the field is
        /// resolved against TEntity's public instance properties ignoring case, so the SQL uses the
        /// declared property name. Example: targetModelField "price" resolves to Price; an unknown
        /// field makes GetProperty return null, the Name access throws, and the catch returns
        /// BadRequest.
        /// </summary>
        [HttpGet("aggregate")]
        public virtual async Task<IActionResult> AggregateAsync(string aggregationFunction, string targetModelField, string fieldType)
        {
            try
            {
                var db = this.provider.GetService<IRawSqlService>();

                var tableName = this.Provider.GetService<BaseDbContext>().GetTableName(typeof(TEntity));
                if (!PostgresAggregates.IsValidAggregate(aggregationFunction))
                    throw new Exception($"Invalid aggregated function: {aggregationFunction}. The aggregate function not exist in PostgreSQL");
                var field = new PropertyModel { Name = typeof(TEntity).GetProperty(targetModelField, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Name, Type = fieldType };

                // The table name comes from the DbContext mapping and is double-quoted so
                // PostgreSQL keeps its case; the select runs over the whole table with no filter
                // and returns one nullable decimal.
                return this.Ok(await db.QuerySingleAsync<decimal?>($@"select {field.ToAggregatedMethod(aggregationFunction)} from ""{tableName}""", null));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                return BadRequest(ex.ToException());
            }
        }
        #endregion

        #region queryBuilder

        /// <summary>
        /// processing the query stored in the action and returning the result rows
        /// </summary>
        /// <param name="model">Dictionary object containing query, model key/value pairs</param>
        /// <returns> actionid and model key values are required</returns>
        [HttpPost("query")]
        public virtual async Task<IActionResult> ExecuteQuery([FromBody] Dictionary<string, object> model)
        {
            // Runs the SQL stored on an action: the action id comes from the body, and the
            // remaining body entries supply the query's parameters.
            try
            {
                var db = this.Provider.GetService<IRawSqlService>();

                // The key must be spelled ActionId exactly; without it the shared Message is
                // marked failed and returned as BadRequest.
                if (model.TryGetValue(nameof(ITransitRoute.ActionId), out Guid actionId))
                {
                    // The Guid parsed above is interpolated as a quoted literal into the lookup on
                    // the Actions table.
                    var action = await db.QueryFirstOrDefaultAsync<ActionCommon>($@"select * from ""Actions"" where ""Id"" = '{actionId}'");

                    // A missing action or a null NameLingoKey throws here and ends in BadRequest
                    // through the catch, so the check below only adds the empty ExtendedData case.
                    Melvolin.Core.Common.Constants.Validate.ThrowIfNull(action, nameof(action));

                    Melvolin.Core.Common.Constants.Validate.ThrowIfNull(action.NameLingoKey, nameof(action));
                    if (string.IsNullOrEmpty(action.ExtendedData) || action.NameLingoKey == null)
                    {
                        Message.ToError();
                        Message.Message = $"ExtendedData is a required field. ExtendedData is null for action id: {actionId}";
                        return BadRequest(Message);
                    }
                    // ExtendedData holds a serialized SqlQueryModel; its Query runs as stored, and
                    // its FilterList turns matching request-body entries into query parameters.
                    var sqlQueryModel = action.ExtendedData
                                                        .Deserialize<SqlQueryModel>();

                    var result = await db.QueryAsync<object>(sqlQueryModel.Query, sqlQueryModel.FilterList
                                                                           .ToDynamicParameters(model));
                    return this.Ok(result);
                }
                else
                {
                    Message.IsSuccessfullyCompleted = false;
                    Message.Message = $"ActionId is required. model is missing actionId";
                    return BadRequest(Message);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                return BadRequest(ex.ToException());
            }
        }

        #endregion

        #region Collection
        /// <summary>
        /// Maps every model and inserts them with one repository call; unlike Post, it runs no
        /// requisite check, job, translation, action or broadcast step.
        /// </summary>
        [HttpPost("collection")]
        public virtual async Task<IActionResult> PostCollection([FromBody] IEnumerable<TPostModel> modelCollection)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(SerializedModelState);
            }
            try
            {
                var inspections = new List<Task<int>>();
                List<TEntity> entities = new List<TEntity>();
                foreach (var item in modelCollection)
                {
                    entities.Add(Mapper.Map<TEntity>(item));
                }
                await this.Repository.InsertAsync(entities);
                await Task.WhenAll(inspections);
                return this.Ok(new MessageStatus() { IsSuccessfullyCompleted = true, Message = "Data is saved successfully" });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Inserting data is failed for entity:TEntity and model: TPostModel");
                return BadRequest(ex.Message);
            }

        }

        /// <summary>
        /// Items are TPatchModel instances; each is loaded synchronously by Id and mapped onto its
        /// loaded entity, then all are saved in one UpdateAsync with no translation or broadcast.
        /// </summary>
        [HttpPut("collection")]
        public virtual async Task<IActionResult> PutCollection([FromBody] IEnumerable<TPatchModel> modelCollection)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(SerializedModelState);
            }
            try
            {
                var inspections = new List<Task<int>>();
                List<TEntity> entities = new List<TEntity>();
                foreach (var item in modelCollection)
                {
                    var Old_Entity = this.Repository.GetById(item.Id);
                    entities.Add(Mapper.Map(item, Old_Entity));
                }
                await this.Repository.UpdateAsync(entities);
                await Task.WhenAll(inspections);
                return this.Ok(new MessageStatus() { IsSuccessfullyCompleted = true, Message = "Data is saved successfully" });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Inserting data is failed for entity:TEntity and model: TPostModel");
                return BadRequest(ex.Message);
            }
        }
        /// <summary>
        /// Same steps as PutCollection under the PATCH verb: a load by Id for each item, a map onto
        /// it, and one batched UpdateAsync.
        /// </summary>
        [HttpPatch("collection")]
        public virtual async Task<IActionResult> PatchCollection([FromBody] IEnumerable<TPatchModel> modelCollection)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(SerializedModelState);
            }
            try
            {
                var inspections = new List<Task<int>>();
                List<TEntity> entities = new List<TEntity>();
                foreach (var item in modelCollection)
                {
                    var Old_Entity = this.Repository.GetById(item.Id);
                    entities.Add(Mapper.Map(item, Old_Entity));
                }
                await this.Repository.UpdateAsync(entities);
                await Task.WhenAll(inspections);
                return this.Ok(new MessageStatus() { IsSuccessfullyCompleted = true, Message = "Data is saved successfully" });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Inserting data is failed for entity:TEntity and model: TPostModel");
                return BadRequest(ex.Message);
            }
        }
        #endregion

        #region Contracts

        /// <summary>
        /// For each dictionary carrying TransactionId, ContractApiKeys and ProjectInformation, it
        /// loads the entity whose Id equals the transaction id, builds a contract model for each
        /// api key, asks the contract service for the result and copies that contract's configured
        /// properties onto the entity. The entity is saved once after all keys, then every result
        /// is published. Entries missing any of the three keys are skipped and the request still
        /// returns Ok.
        /// </summary>
        [HttpPut("contract")]
        public async Task<IActionResult> Contract([FromBody] List<Dictionary<string, object>> model)
        {
            try
            {
                var contractService = Provider.GetService<IContractService>();
                var dbContext = Provider.GetService<BaseDbContext>();
                var dbset = dbContext.Set<TEntity>();

                foreach (var entitiyJson in model)
                {
                    if (entitiyJson.TryGetValue("TransactionId", out object TransactionStringGuid))
                    {
                        Guid transactionId = TransactionStringGuid.ToString().ConvertToGuid();
                        if (entitiyJson.TryGetValue("ContractApiKeys", out object ContractApiKeysObjects))
                        {
                            if (entitiyJson.TryGetValue("ProjectInformation", out object prjObject))
                            {
                                // SortedSet drops duplicates and orders keys, so [3,1,3] runs
                                // contract 1 then contract 3, each once.
                                SortedSet<int> ContractApiKeys = ContractApiKeysObjects.ToString().Deserialize<SortedSet<int>>();
                                ArrayList obList = new ArrayList();
                                var sourceEntity = dbset.FirstOrDefault(f => f.Id == transactionId);
                                foreach (int ContractApiKey in ContractApiKeys)
                                {
                                    ContractMetaData contractMetaData = contractService[ContractApiKey];

                                    // Activator creates the model type registered for the key; the
                                    // as cast yields null when that type is not a ContractBase.
                                    var contractModel = Activator.CreateInstance(contractMetaData.ContractModel) as ContractBase;
                                    contractModel.ContractApiKey = ContractApiKey;
                                    contractModel.TransactionId = transactionId;
                                    // The current key is written back into the dictionary each
                                    // iteration, so GetModelAsync receives the key that matches
                                    // the model being built.
                                    entitiyJson[nameof(ContractBase.ContractApiKey)] = ContractApiKey;
                                    contractModel.ProjectInformation = prjObject.ToString().Deserialize<HashSet<ProjectInformation>>();
                                    object modelres = await contractService.GetModelAsync<object>(entitiyJson, contractModel);
                                    obList.Add(modelres);
                                    if (sourceEntity != null)
                                    {
                                        modelres.CopySelectedProperties(sourceEntity, contractMetaData.ContractProperties);
                                    }
                                    contractMetaData = null;
                                }
                                if (sourceEntity != null)
                                {
                                    // Update marks the whole entity modified, and one
                                    // SaveChangesAsync stores every property copied during the
                                    // loop.
                                    dbContext.Update(sourceEntity);
                                    await dbContext.SaveChangesAsync();
                                }

                                // Publishing starts only after the save and runs on a thread-pool
                                // task that is awaited, so the response waits for all publishes.
                                await Task.Run(() =>
                                {
                                    foreach (var sync in obList)
                                    {
                                        contractService.PublishMessage(sync);
                                    }
                                });

                                obList = null;
                                prjObject = null;
                                sourceEntity = null;

                            }
                        }
                    }
                }

                return this.Ok();


            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Updating data is failed on contract: TContract");
                return BadRequest(ex.Message);
            }
        }
        #endregion


    }
}
