#nullable disable
using AutoMapper;
using Melvolin.Core.Component.Models;
using Melvolin.Core.Domain.Models;

namespace Melvolin.Core.Business.Mapping;

/// <summary>
/// The maps between this library's own types (add it with AddAutoMapper(typeof(CoreMappingProfile))).
/// </summary>
public class CoreMappingProfile : Profile
{
    public CoreMappingProfile()
    {
        CreateMap<SubModel, CustomStateModel>()
            .ForMember(d => d.CorrelationId, o => o.MapFrom(s => s.Id));
    }
}
