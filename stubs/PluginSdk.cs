// Stand-in for the host platform's plug-in SDK (SDM.Plugin.SDK), which no registry serves.
// Only the members that the plug-in, the example and the tests call.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a class that the host registers as a singleton.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    /// <summary>Marks a class that the host registers as a singleton of <typeparamref name="TService"/>.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }

    /// <summary>Marks a module that the host loads by itself.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    public static class RegistrationExtensions
    {
        /// <summary>Resolves TService to the same singleton instance as TImplementation.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());

        /// <summary>Copies every registration into the container.</summary>
        public static void Populate(this IContainerRegistry registry, IServiceCollection services)
        {
            foreach (ServiceDescriptor descriptor in services)
            {
                registry.Services.Add(descriptor);
            }
        }
    }
}

namespace SDM.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Normal,
    }

    public sealed record RuntimeParticipantDescriptor(
        string Id,
        string DisplayName,
        RuntimeCriticality Criticality,
        IReadOnlyList<string> DependsOn);

    /// <summary>A part of the runtime that the host initialises, starts and stops with the application.</summary>
    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }

        Task InitializeAsync(CancellationToken ct);

        Task StartAsync(CancellationToken ct);

        Task OnApplicationReadyAsync(CancellationToken ct);

        Task StopAsync(CancellationToken ct);
    }
}

namespace SDM.Plugin.SDK.Navigation
{
    /// <summary>An entry of a workspace's task bar that opens a view.</summary>
    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; init; } = string.Empty;
        public string WorkspaceId { get; init; } = string.Empty;
        public string ViewId { get; init; } = string.Empty;
        public string DefaultIntent { get; init; } = string.Empty;
        public string TextKey { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
        public bool ShowInWorkspaceTaskBar { get; init; }
    }
}
