// Stand-in for Volo.Abp.EventBus (not served): local and distributed event buses that call the registered handlers in-process
// (when the current unit of work completes, or at once).
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler { }

    public interface IEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    /// <summary>The handler classes found while the services were registered.</summary>
    public class AbpEventHandlerTypes
    {
        public List<Type> Types { get; } = new();

        /// <summary>With onUnitOfWorkComplete and a current unit of work, the handlers run when it completes (after its save), else at once.</summary>
        public Task PublishAsync(IServiceProvider serviceProvider, Type handlerInterface, Type eventType, object eventData, bool onUnitOfWorkComplete)
        {
            var uow = serviceProvider.GetRequiredService<IUnitOfWorkManager>().Current;
            if (!onUnitOfWorkComplete || uow == null) return InvokeAsync(serviceProvider, handlerInterface, eventType, eventData);
            uow.AddEventToPublish(() => InvokeAsync(uow.ServiceProvider, handlerInterface, eventType, eventData));
            return Task.CompletedTask;
        }

        private async Task InvokeAsync(IServiceProvider serviceProvider, Type handlerInterface, Type eventType, object eventData)
        {
            foreach (var handlerType in Types.ToList())
            {
                foreach (var handled in handlerType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface
                                                                               && i.GenericTypeArguments[0].IsAssignableFrom(eventType)))
                {
                    var handler = serviceProvider.GetService(handlerType) ?? ActivatorUtilities.CreateInstance(serviceProvider, handlerType);
                    // A handler that throws here stops the handlers after it; ABP's event bus
                    // calls every handler and rethrows the collected exceptions once all have run.
                    await (Task)handled.GetMethod("HandleEventAsync")!.Invoke(handler, [eventData])!;
                }
            }
        }

        internal static bool IsHandler(Type type) => type.GetInterfaces().Any(i => i.IsGenericType
            && (i.GetGenericTypeDefinition() == typeof(ILocalEventHandler<>) || i.GetGenericTypeDefinition() == typeof(IDistributedEventHandler<>)));
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface ILocalEventBus : IEventBus { }

    public class LocalEventBus(IServiceProvider serviceProvider, AbpEventHandlerTypes handlerTypes) : ILocalEventBus, ITransientDependency
    {
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        public Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
            => handlerTypes.PublishAsync(serviceProvider, typeof(ILocalEventHandler<>), eventType, eventData, onUnitOfWorkComplete);
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus : IEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
    }

    /// <summary>No broker runs here: the events go to the handlers of this application.</summary>
    public class DistributedEventBus(IServiceProvider serviceProvider, AbpEventHandlerTypes handlerTypes) : IDistributedEventBus, ITransientDependency
    {
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        /// <summary>
        /// useOutbox is ignored in this stub; ABP's distributed bus writes the event to an outbox
        /// when one is configured and this flag is true.
        /// </summary>
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        public Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
            => handlerTypes.PublishAsync(serviceProvider, typeof(IDistributedEventHandler<>), eventType, eventData, onUnitOfWorkComplete);
    }
}
