namespace LlmHelper.Audio;

/// <summary> Speech-to-text provider status. </summary>
public sealed record SttProviderStatus(string Id, bool HasCredentials, string DefaultModel, IReadOnlyList<LlmHelper.Core.Audio.SttModelInfo> Models, TimeSpan MaxChunk);
