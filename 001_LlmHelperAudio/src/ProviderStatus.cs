using LlmHelper.Core.Audio;

namespace LlmHelper.Audio;

/// <summary>One provider's identity, credential state, and catalogued models.</summary>
public sealed record ProviderStatus(
    string Id,
    bool HasCredentials,
    string DefaultModel,
    IReadOnlyList<TtsModelInfo> Models);
