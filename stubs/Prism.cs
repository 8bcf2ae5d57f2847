// Stand-in for Prism (Prism.Events, Prism.Ioc, Prism.Modularity), which no registry serves here.
// Only the members that the plug-in, the example and the tests call.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    public abstract class EventBase
    {
    }

    /// <summary>Keeps one instance of each event type.</summary>
    public sealed class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEvent), out EventBase? existing))
                {
                    existing = new TEvent();
                    _events.Add(typeof(TEvent), existing);
                }

                return (TEvent)existing;
            }
        }
    }

    /// <summary>Calls every subscriber synchronously on Publish; disposing a token unsubscribes.</summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new();

        public IDisposable Subscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }

            return new SubscriptionToken(() =>
            {
                lock (_subscribers)
                {
                    _subscribers.Remove(action);
                }
            });
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] snapshot;
            lock (_subscribers)
            {
                snapshot = _subscribers.ToArray();
            }

            foreach (Action<TPayload> subscriber in snapshot)
            {
                subscriber(payload);
            }
        }

        private sealed class SubscriptionToken(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        /// <summary>The registrations that the container is built from on its first resolve.</summary>
        IServiceCollection Services { get; }
    }

    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    /// <summary>The host's container: a ServiceCollection whose ServiceProvider is built on first resolve.</summary>
    public sealed class ServiceCollectionContainer : IContainerRegistry, IContainerProvider
    {
        private ServiceProvider? _provider;

        public IServiceCollection Services { get; } = new ServiceCollection();

        public T Resolve<T>()
        {
            _provider ??= Services.BuildServiceProvider();
            return _provider.GetRequiredService<T>();
        }
    }

    public static class ContainerRegistryExtensions
    {
        /// <summary>Records the view under the navigation name, as a keyed registration.</summary>
        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name)
            where TView : class
        {
            registry.Services.AddKeyedTransient<object, TView>(name);
        }
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}
