using AutoMapper;

namespace GALREVAN.Framework.Common;

public static class AutoMapperUtils
{
    /// <summary>
    /// A mapper from TSource to TDestination that leaves out source members that are null.
    /// </summary>
    public static IMapper GetIgnoreNullMapper<TSource, TDestination>()
    {
        var configuration = new MapperConfiguration(cfg =>
            cfg.CreateMap<TSource, TDestination>()
                .ForAllMembers(options => options.Condition((source, destination, sourceMember) => sourceMember != null)));
        return configuration.CreateMapper();
    }
}
