// Stand-in for Volo.Abp.Timing (not served): IClock over the local clock (ABP's default DateTimeKind.Unspecified).
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Timing;

public interface IClock
{
    DateTime Now { get; }
    DateTimeKind Kind { get; }
    bool SupportsMultipleTimezone { get; }
    DateTime Normalize(DateTime dateTime);
}

public class Clock : IClock, ISingletonDependency
{
    public DateTime Now => DateTime.Now;
    public DateTimeKind Kind => DateTimeKind.Unspecified;
    public bool SupportsMultipleTimezone => false;
    public DateTime Normalize(DateTime dateTime) => dateTime;
}
