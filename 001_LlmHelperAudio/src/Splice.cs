using LlmHelper.Core.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LlmHelper.Audio;

/// <summary>One element of a splice: a wav, its trim handles, level, and the gap after it.</summary>
public sealed record SpliceInput(
    string Path,
    double TrimStart = 0,
    double TrimEnd = 0,
    double GainDb = 0,
    int GapAfterMs = 0);

/// <summary>Properties of an audio file: length, sample rate, channels, and peak level.</summary>
public sealed record AudioFileInfo(
    string Path,
    double Seconds,
    int SampleRate,
    int Channels,
    double PeakDb);
