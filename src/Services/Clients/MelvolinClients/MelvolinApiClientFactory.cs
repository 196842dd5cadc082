/*
 * Hands out API clients per project name. The project record is read from the database once per
 * factory instance and then cached. The read runs in a fresh async DI scope, so the DbContext it
 * resolves is disposed right after. An unknown project throws. Each call returns a new client
 * wrapping the named HTTP client whose name is the project name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using Melvolin.Core.Domain.Entities.Common;
using Melvolin.Core.Domain.Services.Clients;

namespace Melvolin.Core.Api.Services.Clients.MelvolinClients
{

    public class MelvolinApiClientFactory : IMelvolinApiClientFactory
    {
        private IHttpClientFactory _clientFactory;
        private IServiceProvider _serviceProvider; 
        /// <summary>
        /// Concurrent first requests for the same project both read it; the first one stored stays.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MelvolinProjectInformation> _projectCache;
        public MelvolinApiClientFactory(IHttpClientFactory clientFactory, IServiceProvider serviceProvider )
        {
            _clientFactory = clientFactory;
            _serviceProvider = serviceProvider; 
            _projectCache = new System.Collections.Concurrent.ConcurrentDictionary<string, MelvolinProjectInformation>();
        }

        public async Task<IMelvolinApiClient> GetMelvolinClient(string projectName)
        {
            if(!_projectCache.TryGetValue(projectName, out var projectInformation))
            {
                
                // A new scope is needed to resolve the scoped DbContext here, because the factory
                // holds only the root provider.
                await using(var scope = _serviceProvider.CreateAsyncScope())
                {
                    var dbContext = scope.ServiceProvider.GetService<Melvolin.Core.Business.DataAccess.BaseDbContext>();

                    projectInformation = await dbContext.MelvolinProjectInformation.FirstOrDefaultAsync(f => f.Name == projectName);

                    if(projectInformation == null)
                    {
                        // Nothing is cached on failure, so a later call for the same name queries
                        // the database again.
                        throw new Exception($"Project {projectName} is not found in the database. Please add project information in MelvolinProjectInformation table");
                    }
                    _projectCache.TryAdd(projectName, projectInformation); 
                }
            }

            // A new client object is built on every call, even when the project information comes
            // from the cache.
            return new MelvolinApiClient(_clientFactory.CreateClient(projectName), projectInformation);
        }
    }
}
