// Stand-in for Volo.Abp.Timing (not served): IClock over the local clock.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Timing;

public interface IClock
{
    DateTime Now { get; }
}

public class Clock : IClock, ISingletonDependency
{
    public DateTime Now => DateTime.Now;
}
