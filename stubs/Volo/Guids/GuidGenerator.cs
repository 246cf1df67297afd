// Stand-in for Volo.Abp.Guids (not served): IGuidGenerator giving time-ordered (version 7) Guids.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Guids;

public interface IGuidGenerator { Guid Create(); }

public class SequentialGuidGenerator : IGuidGenerator, ISingletonDependency
{
    public Guid Create() => Guid.CreateVersion7();
}
