// Stand-in for the host platform's flow metadata (SDM.Flow.Abstractions.Metadata), which no
// registry serves. Only the members that the plug-in, the example and the tests call.
namespace SDM.Flow.Abstractions.Metadata
{
    /// <summary>What a flow parameter editor asks a provider for.</summary>
    public sealed record ParamOptionsQuery;

    public sealed class ParamOptionInfo
    {
        public string Value { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
    }

    /// <summary>Gives the choices of a flow parameter that names this provider.</summary>
    public interface IParamOptionsProvider
    {
        string Name { get; }

        IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query);
    }
}
