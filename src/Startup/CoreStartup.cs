/*
 * Builds the service's dependency-injection setup and HTTP pipeline as extension methods on
 * IServiceCollection and IApplicationBuilder. The common-services method is the main entry point.
 * It optionally adds Swagger, then builds and registers the project metadata. It then wires
 * messaging, authentication, MongoDB, repositories, Quartz and storage, feeding the metadata's
 * QuartzDbName into the Quartz connection string. Database contexts, hosted background services
 * and job types are added by separate calls, and the application-builder method fixes the
 * middleware order. Private helpers assemble the Postgres, audit, MongoDB and Quartz connection
 * strings from flat configuration keys.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi.Models;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Quartz;
using Serilog;
using MassTransit;
using Microsoft.AspNetCore.SignalR;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Quartz.Spi;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql;
using Swashbuckle.AspNetCore.SwaggerGen;
using Melvolin.Core.Api.Filters;
using Melvolin.Core.Api.HostedServices;
using Melvolin.Core.Api.Models;
using Melvolin.Core.Api.Services;
using Melvolin.Core.Api.Services.CloudStorage;
using Melvolin.Core.Api.Services.CloudStorage.GoogleCloud;
using Melvolin.Core.Api.Services.CloudStorage.Translation;
using Melvolin.Core.Api.Services.Clients;
using Melvolin.Core.Api.Services.File;
using Melvolin.Core.Api.Services.Schedule;
using Melvolin.Core.Api.Services.Schedule.Jobs;
using Melvolin.Core.Api.Services.Security;
using Melvolin.Core.Api.Services.SignedUrl;
using Melvolin.Core.Api.Services.Sync;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Business.Mapping;
using Melvolin.Core.Business.MongoDb.Settings;
using Melvolin.Core.Business.Services;
using Melvolin.Core.Business.Services.Interfaces;
using Melvolin.Core.Common.Constants;
using Melvolin.Core.Component.Jobs;
using Melvolin.Core.Component.Services;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Contracts.DataSync;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Interfaces.Serialization;
using Melvolin.Core.Domain.Models;
using Melvolin.Core.Domain.Models.Google;
using Melvolin.Core.Domain.Models.Options;
using Melvolin.Core.Domain.Services;
using Melvolin.Core.Domain.Services.Google;
using Melvolin.Core.Domain.Services.Security;
using IHostEnvironment = Microsoft.Extensions.Hosting.IHostEnvironment;
namespace Melvolin.Core.Api.Startup;

public static class CoreStartup
{
    /// <summary>
    /// Registers the critical-path finder, the "statem" named HttpClient and ActivityJob, then
    /// builds the project metadata and returns it so that callers can read values such as
    /// QuartzDbName. It throws ArgumentNullException for a null configuration before any service is
    /// added.
    /// </summary>
    public static IProjectMetadata MelvolinProjectMetaData(this 
        IServiceCollection services, string appName, 
        IConfiguration configuration, bool useDefaultQuartzDb = true, string customQuartzDbName = null)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        
        services.AddTransient<ICriticalPathFinder, CriticalPathFinder>();
        // ConfigureSection returns an already bound ApiURLs instance, so the StateManagement URL
        // can be captured here at registration time. A missing or relative value only makes new
        // Uri throw when the "statem" client is first created.
        var apiUrls = services.ConfigureSection<ApiURLs>(configuration);
        services.AddHttpClient("statem",client =>
        {
            client.BaseAddress = new Uri(apiUrls.StateManagement);
            client.DefaultRequestHeaders.Add("Accept", "application/json");
        });

        // Registered as a concrete transient so the job type can be resolved directly from the
        // container.
        services.AddTransient<ActivityJob>();
        //MetaData for project
        var projectMeta = new ProjectMetaData
        {
            BaseUrl = "http://company.example",
            Name = appName,
            PublishAppGuardData = true,
            BusinessProject = appName + ".Business",
            ComponentProject = appName + ".Component",
            DomainProject = appName + ".Domain",
            RootDirectory = Directory.GetCurrentDirectory(),
            BinDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
            QuartzDbName = useDefaultQuartzDb ? "quartz" : customQuartzDbName.IsNullOrEmpty()? appName.ToLower()+"-quartz" : customQuartzDbName
        };
        
        //Try add for extended projects
        services.TryAddSingleton<IProjectMetadata>(f => projectMeta);
        
        // QuartzDbName is "quartz" when useDefaultQuartzDb is true. When it is false and
        // customQuartzDbName is null or empty, appName "Orders" gives "orders-quartz"; otherwise
        // the custom name is used. TryAddSingleton keeps any IProjectMetadata registered earlier,
        // yet the new instance is still returned here.
        return projectMeta;
    }
    
    /// <summary>
    /// Creates TOptions through its parameterless constructor, so Activator throws if there is
    /// none. It registers the section for IOptions&lt;TOptions&gt; and binds the same section into
    /// the new instance immediately. With no sectionName, ApiURLs reads the section "ApiURLs". The
    /// returned object is a snapshot: later configuration reloads reach IOptions consumers but not
    /// it.
    /// </summary>
    public static TOptions ConfigureSection<TOptions>(this IServiceCollection services,
        IConfiguration configuration, string? sectionName = null) where TOptions : class
    {
        var options = Activator.CreateInstance<TOptions>();
        sectionName = sectionName ?? typeof(TOptions).Name; // Default to the type name if no section name is provided

        services.Configure<TOptions>(configuration.GetSection(sectionName));
        configuration.GetSection(sectionName).Bind(options);

        return options;
    }

    /// <summary>
    /// Registers configure delegates that run when the options are first resolved, then the message
    /// service under three service types.
    /// </summary>
    public static IServiceCollection RegisterMessagingServices(this 
        IServiceCollection services, IConfiguration config)
    {
        // Configure<IConfiguration> resolves IConfiguration from the container when the options
        // are built, not from the config argument. When no nested SMS_OPTIONS section exists, flat
        // keys such as "SMS_OPTIONS_API_KEY" are read instead.
        services.AddOptions<SMS_OPTIONS>().Configure<IConfiguration>((options, configuration) =>
        {
            if (!configuration.GetSection("SMS_OPTIONS").Exists())
            {
                var prefix = "SMS_OPTIONS";
                options.FROM_PHONE_NUMBER = configuration[prefix + "_FROM_PHONE_NUMBER"];
                options.API_SECRET = configuration[prefix + "_API_SECRET"];
                options.API_KEY = configuration[prefix + "_API_KEY"];
            }
            else
            {
                configuration.GetSection("SMS_OPTIONS").Bind(options);
            }
            // Binding a section that does not exist sets nothing, so flat-key values read in the
            // first branch survive this call.
            configuration.GetSection("SMS_OPTIONS").Bind( options);
        });
        services.AddOptions<SMS_OPTIONS>().Configure<IConfiguration>((options, configuration) =>
        {
            if (!configuration.GetSection("SMS_OPTIONS").Exists())
            {
                var prefix = "SMS_OPTIONS";
                options.FROM_PHONE_NUMBER = configuration[prefix + "_FROM_PHONE_NUMBER"];
                options.API_SECRET = configuration[prefix + "_API_SECRET"];
                options.API_KEY = configuration[prefix + "_API_KEY"];
            }
            else
            {
                configuration.GetSection("SMS_OPTIONS").Bind(options);
            }
            configuration.GetSection("SMS_OPTIONS").Bind( options);
        });
        // This delegate reads the config captured at registration and ignores the resolved
        // IConfiguration passed as the discarded parameter.
        services.AddOptions<EMAIL_OPTIONS>().Configure<IConfiguration>((options, _) =>
        {
            if (!config.GetSection("EMAIL_OPTIONS").Exists())
            {
                var prefix = "EMAIL_OPTIONS";
                options.FROM_EMAIL = config[prefix + "_FROM_EMAIL"];
                // PORT defaults to 465 when the key is absent. A present non-numeric value makes
                // int.Parse throw FormatException when the options are first resolved.
                options.PORT = config[prefix + "_PORT"] == null? 465: int.Parse(config[prefix  + "_PORT"]);
                options.SERVER = config[prefix + "_SERVER"];
                options.PASSWORD = config[prefix + "_PASSWORD"];
                options.API_KEY= config[prefix + "_API_KEY"];
                options.API_SECRET = config[prefix + "_API_SECRET"];
                // ENABLE_SSL defaults to true when absent. bool.Parse accepts "true" or "false" in
                // any case and throws FormatException on anything else.
                options.ENABLE_SSL = config[prefix + "_ENABLE_SSL"] == null ? true: bool.Parse(config[prefix  + "_ENABLE_SSL"]);
                options.FROM_DISPLAY_NAME = config[prefix + "_FROM_DISPLAY_NAME"];
                options.USER_ID= config[prefix + "_USER_ID"];

            }
            else
            {
                config.GetSection("EMAIL_OPTIONS").Bind(options);
            }
            config.GetSection("EMAIL_OPTIONS").Bind( options);
        });
        // Each AddSingleton with an implementation type builds its own instance, so ISmsService,
        // IEmailService and MessageService resolve to three separate MessageService objects.
        services.AddSingleton<ISmsService, MessageService>();
        services.AddSingleton<IEmailService, MessageService>();
        services.AddSingleton<MessageService>();
        return services;
    }

    /// <summary>
    /// With no setupAction, builds a v1 document titled with the given title, a bearer security
    /// scheme and two operation filters. A supplied setupAction replaces all of that default setup.
    /// </summary>
    public static IServiceCollection AddSwaggerGenExt(this IServiceCollection services, string title, Action<SwaggerGenOptions> setupAction = null)
    {
        if (setupAction == null)
            services.AddSwaggerGen(c =>
            {
                c.IgnoreObsoleteActions();
                c.IgnoreObsoleteProperties();
                // When several actions share the same route and HTTP method, only the first
                // description is documented, so document generation does not fail on the conflict.
                c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
                c.SwaggerDoc("v1", new OpenApiInfo { Title = title, Version = "v1" });
                c.AddSecurityDefinition("bearer", new OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Description = "JWT Authorization header using the Bearer scheme. \r\n\r\n Enter 'Bearer' [space] and then your token in the text input below.\r\n\r\nExample: \"Bearer 12345abcdef\"",
                    In = ParameterLocation.Header,
                    Scheme = "bearer",
                    Type = SecuritySchemeType.Http,
                    BearerFormat = "JWT"
                });
                c.OperationFilter<SwaggerAuthenticationRequirementsOperationFilter>();
                c.OperationFilter<ODataParametersSwaggerDefinition>();
            });
        else
            services.AddSwaggerGen(setupAction);

        return services;
    }

    /// <summary>
    /// Sets up a policy scheme that sends each request either to JWT bearer validation or to the
    /// Identity application cookie, together with the standard Identity cookie schemes.
    /// </summary>
    public static IServiceCollection AddIdentityAuthenticationExt(this IServiceCollection services, IConfiguration configuration, bool addGoogle = false)
    {
        var issuer = configuration["JWT_ISSUER"];
        var audience = configuration["JWT_AUDIENCE"];
        // Clearing the inbound map keeps short claim names such as "role" and "name" as they
        // appear in the token. Without it, they are rewritten to long URI claim types and the
        // RoleClaimType and NameClaimType below would not match.
        JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();
        
        services.AddAuthentication(options =>
            {
                options.DefaultScheme = "JWT_OR_COOKIE";
                // With addGoogle, challenges go to a scheme named "Google". That scheme is not
                // added in this method, so the caller must register it.
                if(addGoogle) options.DefaultChallengeScheme = "Google";
                else options.DefaultChallengeScheme = "JWT_OR_COOKIE";
                options.DefaultAuthenticateScheme = "JWT_OR_COOKIE";
                // External logins sign in to the short-lived external cookie registered below.
                options.DefaultSignInScheme = IdentityConstants.ExternalScheme;
            })
            .AddPolicyScheme("JWT_OR_COOKIE", "JWT_OR_COOKIE", options =>
            {
                // A header "Bearer eyJ..." is forwarded to the JWT handler. No header, or a
                // differently cased prefix such as "bearer ", falls through to the application
                // cookie, because StartsWith here is case-sensitive.
                options.ForwardDefaultSelector = context =>
                {
                    string authorization = context.Request.Headers[HeaderNames.Authorization];
                    if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer "))
                    {
                        return "Bearer";
                    }
                
                    return IdentityConstants.ApplicationScheme;
                };
            })
            .AddJwtBearer("Bearer", opt =>
            {
                // The key is built from the UTF-8 bytes of JWT_API_KEY, and GetBytes throws
                // ArgumentNullException if that setting is absent. The same key both validates
                // signatures and decrypts encrypted tokens.
                var key = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(configuration["JWT_API_KEY"]));
                
                opt.RequireHttpsMetadata = false;
                // SaveToken stores the raw token in the authentication properties, so handlers can
                // read it back with GetTokenAsync("access_token").
                opt.SaveToken = true;   
                opt.TokenValidationParameters = new TokenValidationParameters
                {
                    RoleClaimType = "role",                             //Set Role Claim
                    NameClaimType = "name",
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = issuer,
                    ValidAudience = audience,
                    IssuerSigningKey = key,
                    TokenDecryptionKey = key,
                    ClockSkew = TimeSpan.FromMinutes(5) // <- allow 5 minutes of clock problems
                };
            })
            .AddCookie("Cookies", opt =>
            {
            })
            .AddCookie(IdentityConstants.ApplicationScheme, o =>
            { 
                // The login redirect is turned into a 401 by ConfigureApplicationCookie below, so
                // this path only appears in the Location header.
                o.LoginPath = new PathString("/Account/Login");
                // Security-stamp validation periodically re-checks the cookie principal against
                // the stored user's stamp and rejects the cookie once the stamp has changed.
                o.Events = new CookieAuthenticationEvents
                {
                    OnValidatePrincipal = SecurityStampValidator.ValidatePrincipalAsync
                };
            })
            .AddCookie(IdentityConstants.ExternalScheme, o =>
            {
                o.Cookie.Name = IdentityConstants.ExternalScheme;
                // The external cookie only bridges an external-login callback to the account step,
                // hence the five-minute lifetime.
                o.ExpireTimeSpan = TimeSpan.FromMinutes(5);
            })
            .AddCookie(IdentityConstants.TwoFactorRememberMeScheme, o =>
            {
                o.Cookie.Name = IdentityConstants.TwoFactorRememberMeScheme;
                // The remember-me cookie for two-factor is validated against the two-factor
                // security stamp, so it stops working when that stamp changes.
                o.Events = new CookieAuthenticationEvents
                {
                    OnValidatePrincipal = SecurityStampValidator.ValidateAsync<ITwoFactorSecurityStampValidator>
                };
            })
            .AddCookie(IdentityConstants.TwoFactorUserIdScheme, o =>
            {
                o.Cookie.Name = IdentityConstants.TwoFactorUserIdScheme;
                o.ExpireTimeSpan = TimeSpan.FromMinutes(5);
            });
        
           
        // This configures the same named options as the IdentityConstants.ApplicationScheme cookie
        // and runs after that AddCookie delegate. It therefore modifies the Events object created
        // there and keeps OnValidatePrincipal.
        services.ConfigureApplicationCookie(options =>
        {
            options.Cookie.Name = ".AspNetCoreIdentityCookie";
            // API callers get a 401 with Location set to the login URL, for example
            // "/Account/Login?ReturnUrl=...", instead of a 302 redirect.
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.Headers["Location"] = context.RedirectUri;
                context.Response.StatusCode = 401;
                return Task.CompletedTask;
            };

            // Access denied is reported as 403, with the access-denied URL in Location, instead of
            // a redirect.
            options.Events.OnRedirectToAccessDenied = context =>
            {
                context.Response.Headers["Location"] = context.RedirectUri;
                context.Response.StatusCode = 403;
                return Task.CompletedTask;
            };
        });
        
        return services;
    }

    /// <summary>
    /// Order matters: the metadata is built before Quartz because its QuartzDbName feeds the Quartz
    /// connection string. Authentication is added without the Google challenge.
    /// </summary>
    public static IProjectMetadata MelvolinAddCommonServices(this IServiceCollection services, IConfiguration configuration, 
        string appName, bool useSwagger = true, bool useDefaultQuartzDb = true, string customQuartzDbName = null){

        // Uses the default Swagger setup with the application name as the document title.
        if (useSwagger)AddSwaggerGenExt(services, appName);
        var projectMeta = MelvolinProjectMetaData(services, appName, configuration, 
            useDefaultQuartzDb, customQuartzDbName);
        services.RegisterMessagingServices(configuration);
        // TryAdd keeps any endpoint-name formatter registered before this call.
        services.TryAddSingleton<IEndpointNameFormatter>(KebabCaseEndpointNameFormatter.Instance);
        services.AddSingleton<IAppSettingProvider, DbAppSettingProvider>();
        services.AddSingleton<TaskCompletionNotifier>();
        services.AddSingleton<IJsonStoreConverter, DefaultJsonStoreConverter>();
        services.AddSignalR();
        services.AddHttpContextAccessor();
        services.AddIdentityAuthenticationExt(configuration);
        services.Configure<MongoDbSettings>(x =>
        {
            // The MongoDB settings are computed when the options are first built. appName "Orders"
            // gives the database name "OrdersDb".
            x.ConnectionString = MongoDbConnectionString(configuration);
            x.DatabaseName = appName + "Db";
        });
            
        // Exposes the same options value as IMongoDbSettings for consumers that do not take
        // IOptions.
        services.AddSingleton<IMongoDbSettings>(serviceProvider => serviceProvider.GetRequiredService<IOptions<MongoDbSettings>>().Value);
        // An open-generic singleton gives one instance per closed type argument.
        services.AddSingleton(typeof(ConnectionMapping<>));
        services.AddTransient(typeof(IRepository), typeof(EfRepository));
        services.AddTransient(typeof(IRepository<>),typeof(EfRepository<>));
        
        services.AddScoped(typeof(IMongoRepository<>), typeof(MongoRepository<>));
        
        services.AddScoped<IAppGuardService, AppGuardService>();
        // A second AddScoped with the implementation type means ISyncService and IAppGuardService
        // get separate AppGuardService instances within one scope.
        services.AddScoped<ISyncService, AppGuardService>();

        // Calls this file's AddQuartz overload. QuartzDbName is never empty on this path, so the
        // PG_QUARTZ_DB_NAME fallback in the helper is not reached.
        services.AddQuartz(QuartzConnectionString(configuration,
            projectMeta.QuartzDbName), appName);
        
        services.AddSingleton<InMemoryQueue>();
        services.AddSingleton<IContractService, ContractService>();
        services.AddTransient<ILingoClientService, LingoClientService>();
        services.AddTransient<LingoClientService>();
        services.AddSingleton<GoogleCloudTranslationService>();
        // The factory forwards to the concrete registration, so ITranslationService and
        // GoogleCloudTranslationService share one singleton.
        services.AddSingleton<ITranslationService, GoogleCloudTranslationService>(f => f.GetService<GoogleCloudTranslationService>());
        services.MelvolinStorageServices();
        services.MelvolinConfigureAppSettings();
        services.AddSingleton<ICsvFileService, CsvFileService>();
        services.AddTransient<BackgroundTaskService>();
        // A transient forward still creates a new BackgroundTaskService on each resolution; it
        // only lets both types resolve.
        services.AddTransient<IBackgroundTaskService, BackgroundTaskService>(f => f.GetService<BackgroundTaskService>());
        services.AddSingleton<ISignedUrlService, SignedUrlService>();
        services.AddTransient<IActionProcessingService, ActionProcessingService>();
        return projectMeta;
    }


    /// <summary>
    /// Each flag opts a hosted service in. The host starts hosted services in registration order,
    /// so the migration host starts before the seeders and the sync service.
    /// </summary>
    public static IServiceCollection MelvolinAddBackgroundServices(this 
        IServiceCollection services, bool runSeedAppGuardData = true, bool runSeedData = true, bool runDataSyncService = true,
        bool runApplicationMigrationHost = true, bool signalRClient = true)
    {
        if(runApplicationMigrationHost)services.AddHostedService<ApplicationContextMigrationHost>();
        // TryAdd keeps a caller's own IBackgroundJobService registration.
        services.TryAddTransient<IBackgroundJobService, QuartzBackgroundJobService>();
        if(runSeedAppGuardData) services.AddHostedService<SeedAppGuardData>();
        if(runSeedData) services.AddHostedService<SeedData>();
        if(runDataSyncService)services.AddHostedService<DataSyncService>();
        if(signalRClient)services.AddHostedService<MelvolinGeneralBackgroundServices>();
        return services;
    }
    
    /// <summary>
    /// Registers ActionProcessingJob and each given job type as transient so each can be resolved
    /// from the container. An empty jobTypes adds only ActionProcessingJob.
    /// </summary>
    public static IServiceCollection MelvolinAddQuartzJobs(this IServiceCollection services, params Type[] jobTypes)
    {
        services.AddTransient<ActionProcessingJob>();
        
        foreach (var jobType in jobTypes)
        {
            services.AddTransient(jobType);
        }
        
        return services;
    }


    /// <summary>
    /// Registers the given context type behind several abstractions, then adds EF Core's context
    /// registration and the audit context. applicationDbContextType is expected to implement
    /// IDbContext, IDbSyncContext and BaseDbContext.
    /// </summary>
    public static IServiceCollection AddDefaultDbContext(this IServiceCollection services, 
        IConfiguration configuration,
        Type applicationDbContextType, 
        bool enableDetailedErrors = true, bool enableSensitiveDataLogging = true)
    {
        // These registrations build the context directly from its type, so within one scope they
        // are separate instances from the one that AddDbContext supplies for the concrete type.
        services.AddScoped(typeof(IDbContext), applicationDbContextType);
        services.AddScoped(typeof(IDbContext), applicationDbContextType);
        services.AddScoped(typeof(IDbSyncContext), applicationDbContextType);
        services.AddScoped(typeof(BaseDbContext), applicationDbContextType);
        services.AddScoped<ISyncRepository, SyncRepository>();
        services.TryAddScoped<ISyncImportService, SyncImportService>();

        // The path comes from JsonFilePath, falling back to the content root. A content root of
        // "/app" gives "/app/data/syncinformation.json".
        services.AddScoped<IJsonDataFileProvider, JsonDataFileProvider>(provider =>
        {
            var env = provider.GetService<IHostEnvironment>();
            var defaultValue = Path.Combine(env.ContentRootPath, "data", "syncinformation.json");
            var config = provider.GetService<IConfiguration>();
            var path = config.GetValue<string>("JsonFilePath", defaultValue);
            return new JsonDataFileProvider(path);
        });
        CallAddDbContextUsingReflection(services, configuration, applicationDbContextType, enableDetailedErrors, enableSensitiveDataLogging);
        // Hands the audit connection string to BaseDbContext statically, at registration time,
        // before any context is resolved.
        BaseDbContext.SetAuditContext(AuditDbConnectionString(configuration));
        // Uses this file's string-based AddDbContext overload with its default logging flags.
        services.AddDbContext<AuditContext>(AuditDbConnectionString(configuration));
        
        services.AddSingleton<IRawSqlService, PostgresRawSqlService>();
        return services;
    }
    
    /// <summary>
    /// The context type is only known at runtime, so this finds EF Core's
    /// AddDbContext&lt;TContext&gt; overload. That overload takes services, an
    /// Action&lt;DbContextOptionsBuilder&gt; and two lifetimes, and is matched by name, parameter
    /// count and second parameter type. It is then closed over dbContextType.
    /// </summary>
    public static void CallAddDbContextUsingReflection(
        IServiceCollection services,
        IConfiguration configuration,
        Type dbContextType,
        bool enableDetailedErrors,
        bool enableSensitiveDataLogging)
    {
        // Find the generic AddDbContext method
        var addDbContextMethod = typeof(EntityFrameworkServiceCollectionExtensions)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => 
                m.Name == nameof(EntityFrameworkServiceCollectionExtensions.AddDbContext) &&
                m.GetParameters().Length == 4 &&
                m.GetParameters()[1].ParameterType == typeof(Action<DbContextOptionsBuilder>)
            );

        // Stops startup early if the expected overload is not present in the loaded EF Core
        // assembly.
        if (addDbContextMethod == null)
            throw new InvalidOperationException("AddDbContext method not found.");

        // Make it generic for the target DbContext
        var genericMethod = addDbContextMethod.MakeGenericMethod(dbContextType);
    
        // The options action builds the connection string each time the options are configured, so
        // configuration changes seen by IConfiguration are picked up then.
        Action<DbContextOptionsBuilder> optionsAction = (DbContextOptionsBuilder options) =>
        {
            // Npgsql provider configuration
            options.UseNpgsql(PostgresConnectionString(configuration), x =>
                {
                    // NetTopologySuite support
                    x.UseNetTopologySuite();
                })
                .EnableDetailedErrors(enableDetailedErrors)
                .EnableSensitiveDataLogging(enableSensitiveDataLogging);
        };

        // Invoke AddDbContext
        genericMethod.Invoke(null, new object[]
        {
            services,
            optionsAction,
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped
        });
    }
    
    
    /// <summary>
    /// Generic counterpart used for contexts known at compile time, with an explicit connection
    /// string and the same Npgsql and NetTopologySuite setup.
    /// </summary>
    public static IServiceCollection AddDbContext<TDbContext>(this 
        IServiceCollection services, string connectionString, 
        bool enableDetailedErrors= true, bool enableSensitiveDataLogging = true)
        where TDbContext : DbContext
    {
        services.AddDbContext<TDbContext>(options => 
        {
            options.UseNpgsql(connectionString,
                    x => x.UseNetTopologySuite())
                .EnableDetailedErrors(enableDetailedErrors)
                .EnableSensitiveDataLogging(enableSensitiveDataLogging);
        });
        return services;
    }

    /// <summary>
    /// Registers the job factory and a clustered Postgres job store under the application's
    /// scheduler name, then starts the scheduler with the host.
    /// </summary>
    public static IServiceCollection AddQuartz(this IServiceCollection services, string quartzConnectionString, string appName)
    {
        services.AddSingleton<IJobFactory, GenericJobFactory>();

        services.AddQuartz(q =>
        {
            q.SchedulerName = appName;
            // "AUTO" lets Quartz generate a unique instance id per node, which clustered
            // schedulers need.
            q.SchedulerId = "AUTO";

            // Job data is serialized with Newtonsoft JSON. Setting UseProperties to true below
            // requires JobDataMap values to be strings.
            q.Properties.Add("quartz.serializer.type", "newtonsoft");
            q.UseJobFactory<GenericJobFactory>();
            q.UsePersistentStore(s =>
            {
                s.UseProperties = true;
                // Schema validation checks the Quartz tables at scheduler startup, and a failed
                // store connection is retried every 15 seconds.
                s.PerformSchemaValidation = true;
                s.RetryInterval = TimeSpan.FromSeconds(15);
                s.UsePostgres(quartzConnectionString);
                s.UseClustering(c =>
                {
                    // Each node checks in every 15 seconds. The misfire threshold applies to the
                    // checks that detect and recover the jobs of nodes that stop checking in.
                    c.CheckinMisfireThreshold = TimeSpan.FromSeconds(20);
                    c.CheckinInterval = TimeSpan.FromSeconds(15);
                });
            });
        });
        // The hosted service starts and stops the scheduler with the application host.
        services.AddQuartzHostedService();
        return services;
    }

    /// <summary>
    /// Sets the middleware order. Routing must precede CORS, authentication, the guards and
    /// authorization, and these must precede endpoint execution.
    /// </summary>
    public static void MelvolinApplicationBuilderConfigure(this 
        IApplicationBuilder app, IWebHostEnvironment env, 
        IConfiguration configuration, bool useSwagger = true)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
            if(useSwagger)
            {
                app.UseSwagger();
                app.UseSwaggerUI(c =>
                {
                    // The endpoint path matches the "v1" document name registered in the default
                    // Swagger setup.
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "DiaryManagement.Api v1");
                });
            }
            
        }
        else
        {
            // Outside development, requests are redirected to HTTPS, exceptions are re-executed at
            // "/Error", and HSTS headers are sent.
            app.UseHttpsRedirection();
            app.UseExceptionHandler("/Error");
            app.UseHsts();

            
        }
        app.UseStaticFiles();
        app.UseRouting();
        // A CORS policy named "SiteCorsPolicy" must be registered by the caller.
        app.UseCors("SiteCorsPolicy");
        app.UseAuthentication();
        // UseSecurityGuard's result is passed into UseODataGuard. Both run after authentication,
        // so they see the signed-in user, and before authorization.
        app.UseODataGuard(app.UseSecurityGuard());
        app.UseAuthorization();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllersExt(configuration);
        });  
    }

    public static ControllerActionEndpointConventionBuilder MapControllersExt(this IEndpointRouteBuilder endpoints, IConfiguration configuration)
    {
        var securityGuard = false;
        // A missing or unparsable SecurityGuard setting counts as true. "false", in any case,
        // makes every controller allow anonymous access.
        if(!bool.TryParse(configuration["SecurityGuard"], out securityGuard)) securityGuard = true;
        if(securityGuard) return endpoints.MapControllers();
            
        return endpoints.MapControllers().AllowAnonymous();
    }

    public static IServiceCollection MelvolinConfigureAppSettings(this IServiceCollection services)
    {
        // Registered as transient, so each consumer gets a fresh LingoSettings.
        services.AddTransient<LingoSettings>();
        return services;
    }

    public static IServiceCollection MelvolinStorageServices(this IServiceCollection services)
    {
        services.AddScoped<IGoogleCloudFactory, GoogleCloudFactory>();
        services.AddScoped<ISignedUrlProvider, GoogleDriveSignedUrlProvider>();
        services.AddSingleton<StorageFactory>();
        // The factory forwards to the concrete singleton, so IStorageFactory and StorageFactory
        // resolve to the same object.
        services.AddSingleton<IStorageFactory, StorageFactory>(f => f.GetService<StorageFactory>());
        return services;
    }
    
     #region ConnectionStrings
    
    /// <summary>
    /// Values are inserted verbatim from flat keys. POSTGRES_HOST "db" and POSTGRES_PORT "5432"
    /// give "Host=db;...;Port=5432", and a missing key leaves its value empty.
    /// </summary>
    private static string PostgresConnectionString(IConfiguration configuration)
    {
        return $"Host={configuration["POSTGRES_HOST"]};Database={configuration["PG_MICROSERVICE_DB_NAME"]};"+
               $"Username={configuration["PG_MICROSERVICE_DB_USER"]};Password={configuration["PG_MICROSERVICE_DB_PASS"]};"+
        $"Port={configuration["POSTGRES_PORT"]}";
    }

    /// <summary>
    /// Shares host and port with the main database but uses its own database name and credentials.
    /// </summary>
    private static string AuditDbConnectionString(IConfiguration configuration)
    {
        return $"Host={configuration["POSTGRES_HOST"]};Database={configuration["PG_AUDIT_DB_NAME"]};"+
               $"Username={configuration["PG_AUDIT_DB_USERNAME"]};Password={configuration["PG_AUDIT_DB_PASSWORD"]};"+
               $"Port={configuration["POSTGRES_PORT"]}";
    }

    private static string MongoDbConnectionString(IConfiguration configuration)
    {
        // Credentials are percent-encoded so reserved characters survive the URI, for example
        // "p@ss" becomes "p%40ss". The empty-string fallback keeps null away from
        // EscapeDataString, which would throw.
        var username = Uri.EscapeDataString(configuration["MONGO_APP_USERNAME"] ?? string.Empty);
        var password = Uri.EscapeDataString(configuration["MONGO_APP_PASSWORD"] ?? string.Empty);
        var host = configuration["MONGODB_HOST"];
        var port = configuration["MONGODB_PORT"];
        return !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) ? 
            $"mongodb://{username}:{password}@{host}:{port}" : "mongodb://"+configuration["MONGODB_HOST"]+":" + port;
    }
    
     private static string QuartzConnectionString(IConfiguration configuration, string dbName = null)
    {
        // An empty dbName falls back to PG_QUARTZ_DB_NAME. Enlist=false keeps Npgsql connections
        // out of ambient System.Transactions transactions.
        return $"Host={configuration["POSTGRES_HOST"]};Database={(dbName.IsNullOrEmpty()? configuration["PG_QUARTZ_DB_NAME"] :  dbName)};" +
        $"Username={configuration["PG_QUARTZ_DB_USER"]};Password={configuration["PG_QUARTZ_DB_PASS"]};Port={configuration["POSTGRES_PORT"]};Enlist=false";
    }
    
    #endregion
}
