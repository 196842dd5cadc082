/*
 * An abstract API controller that adds messaging and scheduling endpoints on top of
 * EntityBaseController. Some endpoints hand request bodies to MassTransit: they publish with the
 * ConsentKey as routing key or header, or make request/response calls through an IRequestClient
 * resolved from Provider on each call. GeneralModel dispatches a SubModel by its ExecutionType to
 * one of several targets: the base CRUD actions, a configured HTTP service, a consumer, or an
 * entity sync. The cp_* endpoints fetch OData rows through the "statem" named HttpClient and
 * describe each row as a Node through ChainDag delegates. They set the finder's CalculateDuration,
 * build a root node, and then call DAG before FindDagCriticalPath. A client that does not resolve
 * throws a plain Exception. GeneralModel turns that into a 400, but the other endpoints let it
 * escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MassTransit;
using Melvolin.Core.Common.Enums;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Entities.CategoryManagement;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Enums;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Models;
using Melvolin.Core.Domain.Models.ModelCollection;
using Melvolin.Core.Domain.Models.Tree;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Common.Services;
using JobGroup = Melvolin.Core.Domain.Contracts.JobGroup;
using RequestStatus = Melvolin.Core.Domain.Contracts.RequestStatus;
using Melvolin.Core.Component.Contracts;
using Melvolin.Core.Component.StateMachines;
using Melvolin.Core.Component.Models;
using Melvolin.Core.Component.Services;

namespace Melvolin.Core.Api.Controllers
{

    /// <summary>
    /// Each of the post, put and patch model types must implement IKey; Direct compares a
    /// SubModel's resolved ModelType against these exact generic types.
    /// </summary>
    [ApiController]
    public abstract class FutureBaseController<TEntity, TCommonEntity, TPostModel, TPutModel, TPatchModel, TViewModel> : 
        EntityBaseController<TEntity, TCommonEntity, TPostModel, TPutModel, TPatchModel, TViewModel>
        where TEntity : class, IBaseEntity
        where TCommonEntity : class, IBaseEntity
        where TPostModel : IKey
        where TPutModel : IKey
        where TPatchModel : IKey
    {
        /// <summary>
        /// Request client that PayloadOld uses to send a FutureModel and wait for a FutureResult.
        /// </summary>
        private IRequestClient<FutureModel> futureClient;

        protected MessageStatus Msg { get; set; }
        /// <summary>
        /// All dependencies go to the base class, which exposes them here as Provider, Http,
        /// Publish, Mapper, Repository and Logger.
        /// </summary>
        protected FutureBaseController(IRepository<TEntity> repository, ILogger<TEntity> logger, AutoMapper.IMapper mapper, IProjectMetadata metadata, IPublishEndpoint publish, IHttpClientFactory http, IServiceProvider provider) : base(repository, logger, mapper, metadata, publish, http, provider) { }
       
        [HttpPost("sm")]
        public virtual async Task<IActionResult> SubModel([FromBody] List<Model> models)
        {
            // The endpoint is resolved from the service provider at call time rather than taken
            // from the base Publish property. If none is registered, the action throws instead of
            // returning an error response.
            var rclient=Provider.GetService<IPublishEndpoint>()??throw new Exception("IPublishEndpoint is failed to resolve");
            foreach(var m in models)
                await rclient.Publish(m,x=> x.SetRoutingKey(m.ConsentKey.ToString()));

            return Ok();
        }


        /// <summary>
        /// This method has no route attribute. It maps the posted model to an entity and builds a
        /// FutureModel from the attached futures. It stamps the contract with the model's Id, the
        /// entity's type name without version, and the serialised entity, then waits for a
        /// FutureResult whose content is discarded. Any exception becomes a 400 carrying only the
        /// message.
        /// </summary>
        private async Task<IActionResult> PayloadOld([FromBody]PayloadBoxModel<TPostModel> model)
        {
            try
            {

                var entity = Mapper.Map<TEntity>(model.Model);
                // GetFutureContract removes the root future from model.Futures, so this call
                // changes the box's own list.
                var state = await GetFutureContract(model.Futures);
                state.CorrelationId = model.Model.Id;
                // The version-free assembly-qualified name lets the receiving side resolve the
                // entity type with Type.GetType even if assembly versions differ.
                state.ModelType = entity.GetType().AssemblyQualifiedNameWithNoVersion();
                state.Model = entity.Serialize();
                var response = await futureClient.GetResponse<FutureResult>(state);
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

        }

        [HttpPost("csm_activities_status")]
        public virtual async Task<IActionResult> CsmActivitiesStatus([FromBody] ActivityInquiryModel model)
        {
            var requestClient = Provider.GetService<IRequestClient<IActivityInquiry>>() ??
                                throw new Exception("IRequestClient is failed to resolve");

            var response = await requestClient.GetResponse<ActivityInquiryResponse>(model);
           
            return Ok(response.Message);
        }
        [HttpPost("csm_modify_activity_schedule")]
        public virtual async Task<IActionResult> CsmModifySchedule([FromBody] ActivityScheduleModel model)
        {
            var requestClient = Provider.GetService<IRequestClient<IActivitySchedule>>() ??
                                throw new Exception("IRequestClient is failed to resolve");

            var response = await requestClient.GetResponse<ActivityInquiryResponse>(model);
            return Ok(response.Message);
        }
        [HttpPost("gm")]
        public virtual async Task<IActionResult> GeneralModel([FromBody] Domain.Models.SubModel model)
        {
            try
            {
                if(model.ExecutionType==ModelExecutionType.Direct)
                {
                     return await Direct(model);
                }
                if (model.ExecutionType == ModelExecutionType.DirectUrl)
                {
                    // Only the services this one calls (the "ApiURLs" addresses) are posted to.
                    var target = new Uri(model.ModelAPI);
                    if (!Provider.GetService<IConfiguration>().GetSection("ApiURLs").GetChildren()
                            .Any(c => Uri.TryCreate(c.Value, UriKind.Absolute, out var api) && api.GetLeftPart(UriPartial.Authority) == target.GetLeftPart(UriPartial.Authority)))
                        return BadRequest($"{model.ModelAPI} is not the address of a service in ApiURLs");
                    var client = Http.CreateClient();
                    // ModelData is posted as the UTF-8 JSON body as is. The remote response status
                    // is not read, so the caller gets 200 once the post completes.
                    await client.PostAsync(target, new StringContent(model.ModelData, System.Text.Encoding.UTF8, "application/json"));
                    return Ok();
                }
                // Backup and Consumer take the same path: a routed request to the Model consumer.
                // The reply's IsSuccessfullyCompleted picks between 200 and 400, and either way
                // the reply is the body.
                if (model.ExecutionType == ModelExecutionType.Backup || model.ExecutionType==ModelExecutionType.Consumer)
                {
                    var resp = await CallConsumer(model);
                    if (resp.Message.IsSuccessfullyCompleted)
                        return Ok(resp.Message);
                    return BadRequest(resp.Message);
                }
                if(model.ExecutionType==ModelExecutionType.Publish)
                {
                    // The SubModel is published with its ConsentKey as routing key, and no reply
                    // is awaited.
                    await Publish.Publish(model, x => x.SetRoutingKey(model.ConsentKey.ToString()));
                }


                if (model.ExecutionType == ModelExecutionType.Entity)
                {
          
                    // Type.GetType needs assembly-qualified names for types outside this assembly
                    // and the core library. An unresolved name gives null, and the following
                    // deserialise or map call then fails into the catch.
                    var entityType = Type.GetType(model.EntityType);
                    var modelType = Type.GetType(model.ModelType);
                    var m = model.ModelData.Deserialize(modelType, true);
                    var deObject = Mapper.Map(m, modelType, entityType);
                    // A null mapping result is turned into an explicit exception so that the 400
                    // names both types involved.
                    if (deObject == null) throw new Exception($"Mapping from {modelType.FullName} to {entityType.FullName} is failed. Check that the types are property mapped in IMapper profile");

                    // IsRequisite is a nullable flag. Only an explicit true skips the repository
                    // sync; null and false both sync using the SubModel's OperationType.
                    if (model.IsRequisite != true)
                    {
                        await Repository.SyncEntityAsync(deObject, model.OperationType);
                    }

                    var mt=deObject as IMassTransitRoute;
                    // Only entities that implement IMassTransitRoute and have no EventId yet start
                    // a live state instance. All other entities end at the final Ok after the
                    // sync.
                    if (mt!=null && !mt.EventId.HasValue)
                    {
                        // EntityData falls back to the raw ModelData before the SubModel is mapped
                        // to CustomStateModel.
                        if (String.IsNullOrEmpty(model.EntityData))
                            model.EntityData = model.ModelData;

                        var statem = Mapper.Map<CustomStateModel>(model);
                        // The null-forgiving resolve means a missing IInitializeLiveInstance
                        // client surfaces as a NullReferenceException, which the catch returns as
                        // a 400.
                        var future=await Provider.GetService<IRequestClient<IInitializeLiveInstance>>()!.GetResponse<ActivityInquiryResponse>(statem);
                        return Ok(future.Message);
                    }
                }

                if(model.ExecutionType==ModelExecutionType.Tasker)
                {
                    // Tasker also calls the consumer. Its reply does not change the outcome: this
                    // branch reaches the final Ok whether or not the consumer reported success.
                    var resp=await CallConsumer(model);
                    if (resp.Message.IsSuccessfullyCompleted)
                    {
                        PayloadBoxModel box = new();

                        box.CorrelationId = model.Id;
                        box.EntityType = model.EntityType;
                        box.ModelData = model.ModelData;
                        box.ModelType = model.ModelType;
                        box.Futures = model.Futures;
                    }
                }

                // Publish, Tasker, Entity without a live instance, and any unmatched ExecutionType
                // all reach this 200 with an empty body.
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error occurred");
                return BadRequest(ex.Message);
            }

        }

        private async Task<IActionResult> Direct(Domain.Models.SubModel model)
        {
            if(model.OperationType==DBOperationType.Add)
            {
                var mType = Type.GetType(model.ModelType);
                if (mType != typeof(TPostModel))
                {
                    return BadRequest(new RequestStatus
                    {
                        Message = "ModelType is mis-matched for direct post. The Post method requires " + typeof(TPostModel).FullName + " model",
                        IsSuccessfullyCompleted = false
                    });
                }
                var opn = model.ModelData.Deserialize<TPostModel>(true);
                // The base. call binds to EntityBaseController's Post directly, skipping any
                // override in a derived controller. The Patch, Put and Delete calls below dispatch
                // virtually.
                return await base.Post(opn!);
            }
            if (model.OperationType == DBOperationType.Update)
            {
                var mType = Type.GetType(model.ModelType);
                // Update accepts either model type, and the type alone decides whether it is a put
                // or a patch.
                if (mType != typeof(TPatchModel) && mType!=typeof(TPutModel))
                {
                    return BadRequest(new RequestStatus
                    {
                        Message = $"ModelType is mis-matched for direct Put/Patch. The Put/Patch method requires {typeof(TPutModel).FullName} model in case of put and {typeof(TPatchModel).FullName} model required when request is patch",
                        IsSuccessfullyCompleted = false
                    });
                }
                // If one type serves as both the put and the patch model, this branch wins and the
                // request is handled as a patch.
                if (mType == typeof(TPatchModel))
                {
                    var opn = model.ModelData.Deserialize<TPatchModel>(true);
                    // Patch takes a property dictionary, so the deserialised patch model is
                    // flattened with ToDictionary first.
                    return await Patch(opn!.ToDictionary());
                }
                else
                {
                    var opn = model.ModelData.Deserialize<TPutModel>(true);
                    return await Put(opn!);
                }
            }
            if (model.OperationType == DBOperationType.Delete)
            {
                // Delete uses only the SubModel's Id; ModelData is ignored.
                return await Delete(model.Id);
            }
            return BadRequest(new RequestStatus
            {
                Message = "The operation is failed",
                IsSuccessfullyCompleted=false
            });
        }

        private async Task<Response<Melvolin.Core.Domain.Contracts.IRequestStatus>> CallConsumer(Domain.Models.SubModel model)
        {
            var requestClient = Provider.GetService<IRequestClient<Domain.Models.Model>>() ?? throw new Exception("IRequestClient is failed to resolve");
            var response = await requestClient.GetResponse<IRequestStatus>(model,x=>x.UseExecute(x=>x.SetRoutingKey(model.ConsentKey.ToString())));
            return response;
        }

        protected virtual Task<FutureModel> GetFutureContract(List<FutureBuilderCommonDto> model, Guid? proposerId = null)
        {
            // With several builders, the root is the one without ParentFutureBuilderId, and if
            // none exists a NullReferenceException is thrown. With exactly one builder, that one
            // is the root. An empty list gives null here, and the Clone call below then throws.
            var future = model.Count > 1 ? model.FirstOrDefault(f => !f.ParentFutureBuilderId.HasValue) ?? throw new NullReferenceException() : model.FirstOrDefault();
            model.Remove(future);
            FutureModel contract = new();
            contract.Future = future;
            // With a single builder, the root is split in two. For list [A(Id=1)], the contract's
            // Future becomes the clone A' still carrying Id 1. A receives a new sequential Id and
            // ParentFutureBuilderId 1, and goes back into the list as the only sub future.
            if (model.Count == 0)
            {
                var tf = future.Clone();
                future.Id = NewId.Next().ToSequentialGuid();
                future.ParentFutureBuilderId = tf.Id;
                contract.Future = tf;
                model.Add(future);
            }
            // One SubFutureModel is added per builder left in the list after the root was removed.
            foreach (var fb in model)
            {
                Dictionary<Guid, Dictionary<Guid, RoutingSlipDetailCommonDto>> jgdict = [];
                contract.SubFutures.Add(new SubFutureModel
                {
                    JobGroups = jgdict.Select(s => new JobGroup
                    {
                        ItineraryId = s.Key,
                        Activities = s.Value.Values.ToList()
                    }).ToList()
                });
            }
           
            return Task.FromResult(contract);
        }

        [HttpPatch("ts")]
        public virtual async Task<IActionResult> TransactionStatus(TransactionStatusModel model)
        {

            // The nested checks reject the request only when both ActivityId and EventId are
            // missing; either one alone is enough.
            if (!model.ActivityId.HasValue)
            {
                if (!model.EventId.HasValue)
                {
                    Logger.LogError("ActivityId or EventId must be supplied");
                    return BadRequest(new MessageStatus { Message = "ActivityId or EventId must be supplied", IsSuccessfullyCompleted = false });
                }
            }
            // An unregistered client throws out of the action, unlike the validation failure
            // above, which returns a 400.
            var resp= await (Provider.GetService<IRequestClient<ITransactionStatusTransition>>() ?? throw new Exception("IRequestClient is failed to resolve")).GetResponse<RequestStatus>(model);
            if (resp.Message.IsSuccessfullyCompleted)
                return Ok(resp.Message);
            return BadRequest(resp.Message);
        }


        [HttpPatch("tr")]
        public virtual async Task<IActionResult> TransitRoute(TransitRouteModel model)
        {
            // Unlike the routing-key publishes elsewhere, the ConsentKey travels as a message
            // header, and the true argument overwrites any existing header with that name.
            await Publish.Publish(model, x => x.Headers.Set("ConsentKey", model.ConsentKey, true));
            return Ok();
        }

        private static (RegionalModelBase model, string[] filterColumns) GetTransactionStatusModel(TransactionStatusModel model, StatusMapperCommonDto mapper)
        {
            // Every branch below replaces this initial instance, so the returned model is always
            // one of the three concrete types.
            RegionalModelBase fromStateModel=new();
            string[] columns;
            //Payload will given entity
            if (model.UseModel == Domain.Models.ModelCollection.StatusModelType.State)
            {
                StateModel nmodel= new();
                model.CopyProperties(nmodel);
                nmodel.CurrentStateId = mapper.TransitionToStateId;
                fromStateModel = nmodel;
                // The current-id column name comes from nameof, while "IsBin" and "IsLock" are
                // fixed strings that must match the property names used by the update.
                columns = new string[] { nameof(StateModel.CurrentStateId), "IsBin", "IsLock" };
            }
            else if(model.UseModel == Domain.Models.ModelCollection.StatusModelType.Status)
            {
                StatusModel nmodel = new();
                model.CopyProperties(nmodel);
                nmodel.CurrentStatusId = mapper.TransitionToStatusId;
                fromStateModel = nmodel;
                columns = new string[] { nameof(StatusModel.CurrentStatusId), "IsBin", "IsLock" };
            }
            else
            {
                CommStatusModel nmodel = new();
                model.CopyProperties(nmodel);
                nmodel.CurrentCommStatusId = mapper.TransitionToCommStatusId;
                fromStateModel = nmodel;
                columns = new string[] { nameof(CommStatusModel.CurrentCommStatusId), "IsBin", "IsLock" };
            }
            fromStateModel.ConsentKey = mapper.ObjectConsent!.ConsentAPIConsentKey;
            return (fromStateModel, columns);
        }

        private bool AddIgnoreAnyFilter(RegionalModelBase model, JsonStore jsonEntity, StatusMapperCommonDto first, RequestFrom requestFrom)
        {
            var guidType = typeof(Guid).FullName!;
            jsonEntity.Filter.Add(new FilterColumn(nameof(RegionalModelBase.TrackingNumber), model.TrackingNumber.ToString(), guidType, RelationalOperator.Equal, LogicalOperator.And));
            bool validateFromTransition = false;
            if (requestFrom == RequestFrom.State)
            {
                // State codes are stored as integers and cast straight to StateCode; status and
                // comm-status codes go through the two-digit helpers below.
                if ((StateCode)first.State.StateCode != StateCode.Observe)
                {
                    jsonEntity.Filter.Add(new FilterColumn(nameof(StateModel.CurrentStateId), first.CurrentStateId.ToString(), guidType, RelationalOperator.Equal, LogicalOperator.And));
                }
                validateFromTransition = first.TransitionToState.StateCode == (int)StateCode.Pendancy;

            }
            else if (requestFrom == RequestFrom.Status)
            {

                if (_statusCode(first.CurrentStatus) != StateCode.Observe)
                {
                    jsonEntity.Filter.Add(new FilterColumn(nameof(StatusModel.CurrentStatusId), first.CurrentStatusId.ToString(), guidType, RelationalOperator.Equal, LogicalOperator.And));
                }
                validateFromTransition = _statusCode(first.TransitionToStatus) == StateCode.Pendancy;
            }
            else if (requestFrom == RequestFrom.CommStatus)
            {
                if (_commStatusCode(first.CurrentCommStatus) != StateCode.Observe)
                {
                    jsonEntity.Filter.Add(new FilterColumn(nameof(CommStatusModel.CurrentCommStatusId), first.CurrentCommStatusId.ToString(), guidType, RelationalOperator.Equal, LogicalOperator.And));
                }
                validateFromTransition = _commStatusCode(first.TransitionToCommStatus) == StateCode.Pendancy;
            }
            return validateFromTransition;
        }

        /// <summary>
        /// Each helper takes the first two characters of the code's text and reads them as the
        /// StateCode. For example, a code whose text is 3105 yields 31. A code whose text is a
        /// single character throws, because the range [..2] runs past the end.
        /// </summary>
        private Func<CommStatusCommonShortDto, StateCode> _commStatusCode = k => (StateCode)k.CommStatusCode.ToString()[..2].ConvertToInt();
        private Func<StatusCommonShortDto, StateCode> _statusCode = k => (StateCode)k.StatusCode.ToString()[..2].ConvertToInt();


        private void CalculateCp(ICriticalPath cp, double serviceHours)
        {
            // A zero duration finishes where it starts, and the division is skipped.
            if (cp.Duration == TimeSpan.Zero)
            {
                cp.EarlyFinishDuration = cp.EarlyStartDuration;
                return;
            }
            TimeSpan hrsAccu = TimeSpan.FromDays(cp.Duration.TotalHours / serviceHours);
            cp.EarlyFinishDuration = cp.EarlyStartDuration + hrsAccu;
        }


        private async Task<EventCommonDto> GetEvent(System.Net.Http.HttpClient client, Guid eventId)
        {
            var url = $"Event?$filter=Deleted ne true and Id eq {eventId}&$expand=Activity";
            return (await client.GetFromJsonAsync<List<EventCommonDto>>(url))!.FirstOrDefault();
        }

        private async Task<ItineraryCommonDto> GetItinerary(System.Net.Http.HttpClient client, Guid id)
        {
            var url = $"Itinerary?$filter=Deleted ne true and Id eq {id}";
            return (await client.GetFromJsonAsync<List<ItineraryCommonDto>>(url))!.FirstOrDefault();
        }

        private Node GetRootNode(Guid templateId, NodeType nodeType, Guid correlationId, Guid objectConsentId, Guid objectId, MainBaseEntity entity)
        {
            var node = new Node()
            {
                Id = NewId.Next().ToSequentialGuid(),
                TemplateId = templateId,
                NodeType = nodeType,
                IsRootNode = true,
                Name = entity.Name,
                Title = entity.Title,
                ObjectConsentId = objectConsentId,
                ObjectId = objectId,
                CorrelationId = correlationId
            };
            if (entity is IProposerConsentPath p)
            {
                node.ProposerConsentId = p.ProposerConsentId;
                node.ProposerId = p.ProposerId;
            }
            if (entity is ITimeDuration td)
            {
                node.Delay = td.Delay;
                node.Duration = td.TimeDuration ?? TimeSpan.Zero;
            }
            return node;
        }

        [HttpGet("cp_event")]
        public virtual async Task<IActionResult> EventCp([FromQuery] Guid eventId, Guid correlationId, Guid objectConsentId, Guid objectId, TimeSpan startDuration, Guid? trackingNumber = null, double serviceHours = 8D, Guid? transactionConsentId = null, Guid? transactionId = null)
        {
            var finder = Provider.GetService<ICriticalPathFinder>();
            var client = Http.CreateClient("statem");
            // Fetches FutureBuilder rows that hang under the event or are the event itself, with
            // Event and its Activity expanded for the node mapping.
            var url = $"FutureBuilder?$filter=Deleted ne true and (ParentEventId eq {eventId} or EventId eq {eventId}) &$expand=Event($expand=Activity)";

            var rsd = await client.GetFromJsonAsync<List<FutureBuilderCommonDto>>(url);
            rsd!.Select(s => new Node(s)).ToList();
            ChainDag dag = new()
            {
                Id = k => k.Id,
                ParentEntityId = k => ((FutureBuilderCommonDto)k).ParentEventId,
                EntityId = k => ((FutureBuilderCommonDto)k).EventId!.Value,
                CorrelationId = k => correlationId,
                GetItems = (items, k) => items,
                TimeDuration = k => ((FutureBuilderCommonDto)k),
                SetNode = k =>
                {
                    // SetNode requires Event and Event.Activity to be present, which the $expand
                    // in the query provides. A null AutoRun counts as false.
                    var o = (FutureBuilderCommonDto)k;
                    Node node = new()
                    {
                        Id = NewId.NextGuid(),
                        TemplateId = o.EventId!.Value,
                        CorrelationId = correlationId,
                        Entity = o.Event.Activity,
                        Duration = o.Event.TimeDuration ?? TimeSpan.Zero,
                        NodeType = NodeType.Event,
                        ObjectConsentId = objectConsentId,
                        ObjectId = objectId,
                        Name = o.Event.Name,
                        Title = o.Event.Title,
                        NumberOfSlots = o.Event.NumberOfSlots,
                        Delay = o.Event.Delay,
                        LinkInId = o.Event.LinkInId,
                        LinkOutId = o.Event.LinkOutId,
                        ExtendedData = o.Event.ExtendedData,
                        TrackingNumber = trackingNumber,
                        SubCategoryId = o.Event.SubCategoryId,
                        Autorun=o.Event.Activity.AutoRun.GetValueOrDefault(),
                        TransactionConsentId=transactionConsentId,
                        TransactionId=transactionId
                    };
                    // Proposer fields are copied only when the row type itself implements
                    // IProposerConsentPath.
                    if (o is IProposerConsentPath p)
                    {
                        node.ProposerConsentId = p.ProposerConsentId;
                        node.ProposerId = p.ProposerId;
                    }
                    return node;
                }
            };

            // The finder keeps this delegate, which captures this request's serviceHours. It has
            // to be set before FindDagCriticalPath runs.
            finder!.CalculateDuration = k =>
            {
                CalculateCp(k, serviceHours);
            };
            var evt = await GetEvent(client, eventId);
            // The root node represents the event itself, so the event id doubles as its template
            // id.
            var root = GetRootNode(eventId, NodeType.Event, correlationId, objectConsentId, objectId, evt);

            var chNode = finder.DAG(rsd.Cast<IKey>().ToList(), root, dag);
            // The critical path starts at the requested startDuration, and the DateTime argument
            // is local time ten minutes from now.
            finder!.FindDagCriticalPath(chNode, startDuration, DateTime.Now.AddMinutes(10), false);
            chNode.ConvertNodeEntityToJson();
            return Ok(chNode);
        }
        
        [HttpGet("cp_rsd_event")]
        public virtual async Task<IActionResult> RoutingSlipEventCp([FromQuery] Guid eventId, Guid correlationId, Guid objectConsentId, Guid objectId, TimeSpan startDuration, Guid? trackingNumber = null, bool addActivitNodes = true, double serviceHours = 8D, Guid? transactionConsentId = null, Guid? transactionId = null)
        {
            var finder=Provider.GetService<ICriticalPathFinder>();
            var client= Http.CreateClient("statem");
            // The nested expands load each itinerary's activities; both SetNode and the activity
            // GetItems read through them.
            var url = $"RoutingSlipDetail?$filter=Deleted ne true and (ParentEventId eq {eventId} or EventId eq {eventId}) &$expand=Itinerary($expand=ItineraryActivities($expand=Activity), Activity)";

            var rsd=await client.GetFromJsonAsync<List<RoutingSlipDetailCommonDto>>(url);
            rsd!.Select(s => new Node(s)).ToList();
            // Holds at most two layers, itinerary first and then activity, in the order passed to
            // DAG.
            List<ChainDag> lsDag=new(2);
            ChainDag itineraryDag = new()
            {
                Id = k => k.Id,
                ParentEntityId = k => ((RoutingSlipDetailCommonDto)k).ParentItineraryId,
                EntityId = k => ((RoutingSlipDetailCommonDto)k).ItineraryId!.Value,
                CorrelationId = k => correlationId,
                GetItems = (items, k) => items,
                TimeDuration = k => ((RoutingSlipDetailCommonDto)k).Itinerary,
                NodeType = NodeType.Itinerary,
                SetNode = k =>
                {
                    var o = (RoutingSlipDetailCommonDto)k;
                    Node node = new()
                    {
                        Id = NewId.NextGuid(),
                        TemplateId = o.ItineraryId!.Value,
                        CorrelationId = correlationId,
                        Entity = o.Itinerary.Activity,
                        Duration = o.Itinerary.TimeDuration ?? TimeSpan.Zero,
                        NodeType = NodeType.Itinerary,
                        ObjectConsentId = objectConsentId,
                        ObjectId = objectId,
                        Autorun=o.Itinerary.Activity.AutoRun.GetValueOrDefault(),
                        Name = o.Itinerary.Name,
                        Title = o.Itinerary.Title,
                        NumberOfSlots = o.Itinerary.NumberOfSlots,
                        Delay = o.Itinerary.Delay,
                        LinkInId = o.Itinerary.LinkInId,
                        LinkOutId = o.Itinerary.LinkOutId,
                        ExtendedData = o.Itinerary.ExtendedData,
                        TrackingNumber = trackingNumber,
                        SubCategoryId = o.Itinerary.SubCategoryId,
                        TransactionConsentId = transactionConsentId,
                        TransactionId = transactionId
                    };
                    if (o is IProposerConsentPath p)
                    {
                        node.ProposerConsentId = p.ProposerConsentId;
                        node.ProposerId = p.ProposerId;
                    }
                    return node;
                }
            };
            lsDag.Add(itineraryDag);
            if (addActivitNodes)
            {
                ChainDag activityDag = new()
                {
                    Id = k => k.Id,
                    ParentEntityId = k => ((ItineraryActivityCommonDto)k).ParentActivityId,
                    EntityId = k => ((ItineraryActivityCommonDto)k).ActivityId!.Value,
                    CorrelationId = k => correlationId,
                    GetItems = (items, k) => ((ItineraryActivityCommonDto)k).Itinerary.ItineraryActivities.ToList<IKey>(),
                    TimeDuration = k => ((ItineraryActivityCommonDto)k).Activity,
                    NodeType = NodeType.Activity,
                    SetNode = k =>
                    {
                        var o = (ItineraryActivityCommonDto)k;
                        Node node = new()
                        {
                            Id = NewId.NextGuid(),
                            TemplateId = o.ActivityId!.Value,
                            CorrelationId = correlationId,
                            Entity = o.Activity,
                            Duration = o.Activity.TimeDuration ?? TimeSpan.Zero,
                            NodeType = NodeType.Activity,
                            ObjectConsentId = objectConsentId,
                            ObjectId = objectId,
                            Autorun = o.Activity.AutoRun.GetValueOrDefault(),
                            Name = o.Activity.Name,
                            Title = o.Activity.Title,
                            NumberOfSlots = o.Activity.NumberOfSlots,
                            Delay = o.Activity.Delay,
                            LinkInId = o.Activity.LinkInId,
                            LinkOutId = o.Activity.LinkOutId,
                            ExtendedData = o.Activity.ExtendedData,
                            TrackingNumber = trackingNumber,
                            SubCategoryId = o.Activity.SubCategoryId,
                            TransactionConsentId = transactionConsentId,
                            TransactionId = transactionId
                        };
                        if (o is IProposerConsentPath p)
                        {
                            node.ProposerConsentId = p.ProposerConsentId;
                            node.ProposerId = p.ProposerId;
                        }
                        return node;
                    }
                };
                lsDag.Add(activityDag);
            }
            finder!.CalculateDuration = k =>
            {
                CalculateCp(k, serviceHours);
            };

            var evt = await GetEvent(client, eventId);
            var root = GetRootNode(eventId, NodeType.Event, correlationId, objectConsentId, objectId, evt);
            // Unlike EventCp, the root here carries the event's Activity as its entity.
            root.Entity = evt.Activity;

            // The layers are passed as an array, in the order they were added.
            var chNode = finder.DAG(rsd.Cast<IKey>().ToList(), root, lsDag.ToArray());
            finder!.FindDagCriticalPath(chNode, startDuration, DateTime.Now.AddMinutes(10), false);
            chNode.ConvertNodeEntityToJson();
            return Ok(chNode);


        }


        [HttpGet("cp_itinerary")]
        public virtual async Task<IActionResult> ItineraryCp([FromQuery] Guid itineraryId, Guid correlationId, Guid objectConsentId, Guid objectId, Guid? subCategoryId, Guid? trackingNumber = null, double serviceHours = 8D, Guid? transactionConsentId = null, Guid? transactionId = null)
        {
            var finder = Provider.GetService<ICriticalPathFinder>();

            var client = Http.CreateClient("statem");
            var url = $"RoutingSlipDetail?$filter=Deleted ne true and (ParentItineraryId eq {itineraryId} or ItineraryId eq {itineraryId}) &$expand=Itinerary($expand=ItineraryActivities($expand=Activity), Activity)";

            var rsd = await client.GetFromJsonAsync<List<RoutingSlipDetailCommonDto>>(url);
            rsd!.Select(s => new Node(s)).ToList();

            ChainDag dag = new()
            {
                Id = k => k.Id,
                ParentEntityId = k => ((RoutingSlipDetailCommonDto)k).ParentItineraryId,
                EntityId = k => ((RoutingSlipDetailCommonDto)k).ItineraryId ?? Guid.Empty,
                CorrelationId = k => correlationId,
                GetItems = (items, k) => items,
                TimeDuration = k => ((RoutingSlipDetailCommonDto)k).Itinerary,
                NodeType = NodeType.Itinerary,
                SetNode = k =>
                {
                    var o = (ItineraryActivityCommonDto)k;
                    Node node = new()
                    {
                        Id = NewId.NextGuid(),
                        TemplateId = o.ItineraryId!.Value,
                        CorrelationId = correlationId,
                        Entity = null!,
                        Duration = o.Itinerary.TimeDuration ?? TimeSpan.Zero,
                        NodeType = NodeType.Itinerary,
                        ObjectConsentId = objectConsentId,
                        ObjectId = objectId,
                        Autorun = o.Itinerary.Activity.AutoRun.GetValueOrDefault(),
                        Name = o.Itinerary.Name,
                        Title = o.Itinerary.Title,
                        NumberOfSlots = o.Itinerary.NumberOfSlots,
                        Delay = o.Itinerary.Delay,
                        LinkInId = o.Itinerary.LinkInId,
                        LinkOutId = o.Itinerary.LinkOutId,
                        ExtendedData = o.Itinerary.ExtendedData,
                        TrackingNumber = trackingNumber,
                        SubCategoryId = subCategoryId,
                        TransactionConsentId = transactionConsentId,
                        TransactionId = transactionId
                    };
                    if (o is IProposerConsentPath p)
                    {
                        node.ProposerConsentId = p.ProposerConsentId;
                        node.ProposerId = p.ProposerId;
                    }
                    return node;
                }
            };
            finder!.CalculateDuration = k =>
            {
                CalculateCp(k, serviceHours);
            };

            var itn = await GetItinerary(client, itineraryId);
            var root = GetRootNode(itineraryId, NodeType.Itinerary, correlationId, objectConsentId, objectId, itn);

            var chNode=finder.DAG(rsd.Cast<IKey>().ToList(), root, dag);

            // Nodes are returned as built, without the ConvertNodeEntityToJson step the event
            // endpoints apply.
            finder!.FindDagCriticalPath(chNode, TimeSpan.Zero, DateTime.Now.AddMinutes(10), false);
            return Ok(chNode);


        }

        [HttpGet("cp_activity")]
        public virtual async Task<IActionResult> ActivityCp([FromQuery] Guid itineraryId, Guid correlationId, Guid objectConsentId, Guid objectId, Guid? subCategoryId, Guid? trackingNumber = null, double serviceHours = 8D, Guid? transactionConsentId = null, Guid? transactionId = null)
        {
            var finder = Provider.GetService<ICriticalPathFinder>();

            var client = Http.CreateClient("statem");
            // Soft-deleted activities are excluded, and only the Activity navigation is expanded.
            var url = $"ItineraryActivity?$filter=Deleted ne true and ItineraryId eq {itineraryId}&$expand=Activity";
            var rsd = await client.GetFromJsonAsync<List<ItineraryActivityCommonDto>>(url);
            rsd!.Select(s => new Node(s)).ToList();

            ChainDag dag = new()
            {
                Id = k => k.Id,
                ParentEntityId = k => ((ItineraryActivityCommonDto)k).ParentActivityId,
                EntityId = k =>  ((ItineraryActivityCommonDto)k).ActivityId!.Value,
                CorrelationId = k => correlationId,
                GetItems = (items, k) => items,
                TimeDuration = k => ((ItineraryActivityCommonDto)k).Activity,
                NodeType = NodeType.Activity,
                SetNode = k =>
                {
                    var o = (ItineraryActivityCommonDto)k;
                    Node node = new()
                    {
                        Id = NewId.NextGuid(),
                        TemplateId = o.ActivityId!.Value,
                        CorrelationId = correlationId,
                        Entity=null!,
                        Duration = o.Activity.TimeDuration ?? TimeSpan.Zero,
                        NodeType = NodeType.Activity,
                        ObjectConsentId = objectConsentId,
                        ObjectId = objectId,
                        Autorun=o.Activity.AutoRun.GetValueOrDefault(),
                        Name = o.Activity.Name,
                        Title = o.Activity.Title,
                        NumberOfSlots = o.Activity.NumberOfSlots,
                        Delay = o.Activity.Delay,
                        LinkInId = o.Activity.LinkInId,
                        LinkOutId= o.Activity.LinkOutId,
                        ExtendedData = o.Activity.ExtendedData,
                        TrackingNumber=trackingNumber,
                        SubCategoryId=subCategoryId,
                        TransactionConsentId= transactionConsentId,
                        TransactionId= transactionId
                    };
                    if (o is IProposerConsentPath p)
                    {
                        node.ProposerConsentId = p.ProposerConsentId;
                        node.ProposerId = p.ProposerId;
                    }
                    return node;
                }
            };
            finder!.CalculateDuration = k =>
            {
                // This inline rule skips CalculateCp's zero check, but the result is the same: 0
                // hours divided by serviceHours is 0 days, so early finish equals early start. A
                // serviceHours of 0 still throws.
                k.EarlyFinishDuration= k.EarlyStartDuration + TimeSpan.FromDays(k.Duration.TotalHours / serviceHours);

            };

            var itn = await GetItinerary(client, itineraryId);
            var root = GetRootNode(itineraryId, NodeType.Itinerary, correlationId, objectConsentId, objectId, itn);
            var chNode = finder.DAG(rsd.Cast<IKey>().ToList(), root, dag);
            finder!.FindDagCriticalPath(chNode, TimeSpan.Zero, DateTime.Now.AddMinutes(10), false);
            return Ok(chNode);


        }

        [HttpPost("csm")]
        public virtual async Task<IActionResult> CustomStateMachine([FromBody] CSMModel model)
        {

            var client = Provider.GetService<IRequestClient<IInitializeEvent>>()??throw new Exception("IRequestClient is failed to resolve");
            // MassTransit fills the IInitializeEvent message from anonymous properties with
            // matching names, so these property names must match the contract.
            await client.GetResponse<ActivityInquiryResponse>(new 
            {
                model.Root,
                model.StartDateTime,
                model.ParentCorrelationId,
                model.CorrelationId,
                State = model.State,
                model.ScheduleJobs,
                model.IsRootJobExists
            },timeout: RequestTimeout.After(s:30));

            if(model.ParentCorrelationId.HasValue)
            {
                var reqClient = Provider.GetService<IRequestClient<IInitializeChildState>>() ?? throw new Exception("IRequestClient is failed to resolve");
                await reqClient.GetResponse<RequestStatus>(new
                {
                    model.ParentCorrelationId,
                    model.CorrelationId,
                    State = model.State,
                    IsCompleted = false
                });
            }
            return Ok();
        }

        [HttpPost("update_child_sm")]
        public virtual async Task<IActionResult> UpdateChildStateMachine([FromBody] UpdateChildState model)
        {
            if (model.ParentCorrelationId == Guid.Empty)
            {
                return BadRequest("Parent Correlation Id is required");
            }
            var client = Provider.GetService<IRequestClient<IUpdateChildState>>() ?? throw new Exception("IRequestClient is failed to resolve");
            // The reply is typed with the CsmState payload, so the caller receives the state the
            // parent returned.
            var response = await client.GetResponse<Melvolin.Core.Domain.Contracts.RequestStatus<CsmState>>(new
            {
                model.ParentCorrelationId,
                model.CorrelationId,
                State = model.State,
                IsCompleted = model.IsCompleted
            });
            return Ok(response.Message);
        }

    }
}
