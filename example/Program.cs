// A micro-service as a user of this library writes it: one entity, its models, context, mapping
// and controller; everything else comes from Melvolin.Core.Api (and, here, the stand-ins in stubs/).
using AutoMapper;
using MassTransit;
using Melvolin.Core.Api.Controllers;
using Melvolin.Core.Api.Startup;
using Melvolin.Core.Api.Stubs;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
// Enables the $select, $filter, $expand, $orderby and $count OData query options and caps $top at
// 100. A request asking for more than 100 fails validation.
builder.Services.AddControllers().AddOData(o => o.Select().Filter().Expand().OrderBy().Count().SetMaxTop(100));
// Scans this assembly (NoteProfile) and the assembly that holds BaseDbContext for AutoMapper
// profiles.
builder.Services.AddAutoMapper(_ => { }, typeof(Program).Assembly, typeof(BaseDbContext).Assembly);
// A named CORS policy that allows any origin, header and method. Only code that refers to the name
// "SiteCorsPolicy" uses it.
builder.Services.AddCors(o => o.AddPolicy("SiteCorsPolicy", p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
// The Quartz database name comes from the PG_QUARTZ_DB_NAME setting. The configuration indexer
// gives null when that key is missing.
builder.Services.MelvolinAddCommonServices(builder.Configuration, "Melvolin.Example", useDefaultQuartzDb: false,
    customQuartzDbName: builder.Configuration["PG_QUARTZ_DB_NAME"]);
// Registers ExampleDbContext as the application context. Its BaseDbContext base brings the shared
// tables, such as AppSettings, which DbAppSettingProvider reads.
builder.Services.AddDefaultDbContext(builder.Configuration, typeof(ExampleDbContext));
builder.Services.MelvolinAddBackgroundServices();
builder.Services.MelvolinAddQuartzJobs();
// ContractService looks this metadata up by API key 1 with First, so asking for any key not
// registered this way throws. Amount is the only property listed.
builder.Services.AddSingleton(new ContractMetaData { ContractApiKey = 1, ContractModel = typeof(Melvolin.Example.NoteContract), ContractProperties = [nameof(Note.Amount)] });
builder.Services.AddMassTransit(x =>
{
    // Registers every consumer found in the assembly that defines StubExtensions.
    x.AddConsumers(typeof(StubExtensions).Assembly);
    // With the in-memory transport, messages stay inside this process. ConfigureEndpoints creates
    // a receive endpoint for each registered consumer.
    x.UsingInMemory((context, cfg) => cfg.ConfigureEndpoints(context));
});
builder.Services.AddStubs();

var app = builder.Build();
app.MelvolinApplicationBuilderConfigure(app.Environment, app.Configuration);
app.MapStubs();
app.Run();

public partial class Program;

public class Note : MainBaseEntity, IMassTransitRoute, INavigationAccessPath
{
    /// <summary>
    /// This is the property that the contract metadata lists, and NoteContract has a matching
    /// Amount.
    /// </summary>
    public decimal Amount { get; set; }
    public Guid? EventId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ActionId { get; set; }
    public Guid? TransactionConsentId { get; set; }
    public Guid? TransactionId { get; set; }
    public Guid? ObjectConsentId { get; set; }
    public Guid? ObjectId { get; set; }
    public Guid? ProposerConsentId { get; set; }
    public Guid? ProposerId { get; set; }
}

/// <summary>
/// The request body for creating a note. NoteProfile's map copies its members onto Note by name.
/// </summary>
public class NotePostModel : IKey, IApprobationBase, ITransitRoute, IDataSynchronization
{
    public Guid Id { get; set; }
    public int ConsentKey { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public decimal Amount { get; set; }
    public Guid? EventId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ActionId { get; set; }
    public Guid? CorrelationId { get; set; }
    public Guid? TrackingNumber { get; set; }
    public Guid? TransactionId { get; set; }
    public bool? IsRequisite { get; set; }
    public bool IsBroadcast { get; set; }
}

public class NotePutModel : IKey, IMainBaseEntity
{
    public Guid Id { get; set; }
    public int ConsentKey { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// These are explicit interface members, so request binding by the concrete type does not see
    /// them as public properties and never reads them from a body.
    /// </summary>
    bool IBaseEntity.IsBin { get; set; }
    bool IBaseEntity.Deleted { get; set; }
    public int? NameLingoKey { get; set; }
    public int? TitleLingoKey { get; set; }
}

/// <summary>
/// The same shape as the put model under its own type, so NoteProfile maps it separately.
/// </summary>
public class NotePatchModel : NotePutModel;

public class NoteViewModel
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public decimal Amount { get; set; }
    public int? NameLingoKey { get; set; }
    public int? TitleLingoKey { get; set; }
}

namespace Melvolin.Example
{
    // Message types published on the bus need a namespace.
    public class NoteContract : ContractBase
    {
        public decimal Amount { get; set; }
    }
}

public class ExampleDbContext(DbContextOptions<ExampleDbContext> options) : BaseDbContext(options)
{
    /// <summary>
    /// The notes table, added to the tables that BaseDbContext shares.
    /// </summary>
    public DbSet<Note> Notes { get; set; }
}

public class NoteProfile : Profile
{
    public NoteProfile()
    {
        // Maps run only from the request models to Note and from Note to the view model. There is
        // no map from Note back to any input model.
        CreateMap<NotePostModel, Note>();
        CreateMap<NotePutModel, Note>();
        CreateMap<NotePatchModel, Note>();
        CreateMap<Note, NoteViewModel>();
    }
}

/// <summary>
/// Routed at api/notes. Every action comes from FutureBaseController, closed over Note (passed
/// twice), the post, put and patch models, and the view model.
/// </summary>
[Route("api/[controller]")]
public class NotesController(IRepository<Note> repository, ILogger<Note> logger, IMapper mapper, IProjectMetadata metadata,
    IPublishEndpoint publish, IHttpClientFactory http, IServiceProvider provider)
    : FutureBaseController<Note, Note, NotePostModel, NotePutModel, NotePatchModel, NoteViewModel>(repository, logger, mapper, metadata, publish, http, provider);
