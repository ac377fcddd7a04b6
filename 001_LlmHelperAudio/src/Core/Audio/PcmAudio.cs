using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NLayer;

namespace LlmHelper.Core.Audio;

/// <summary>
/// The audio pipeline's one format: mono float samples, at 24 kHz unless a caller asks for another
/// rate (transcription reads at 16 kHz). Reads WAV through NAudio, MP3 through NLayer and anything
/// else, or what those two can't decode, through ffmpeg; writes 16-bit WAV, and MP3 through ffmpeg.
/// </summary>
public static class PcmAudio
{
    public const int SampleRate = 24000;

    /// <summary>Peak level that <see cref="NormalizePeak"/> aims at: -1 dBFS.</summary>
    private const float TargetPeak = 0.891f;

    /// <summary>Below this level (-40 dBFS) a sample counts as silence for <see cref="SoundBounds"/>.</summary>
    private const float SoundThreshold = 0.01f;

    /// <summary>Any audio file as mono samples at <paramref name="sampleRate"/>. What NAudio or NLayer can't
    /// decode goes to <paramref name="ffmpeg"/>, else ffmpeg on the PATH; a file that none of them reads
    /// throws <see cref="IOException"/> naming it.</summary>
    public static float[] ReadFile(string path, int sampleRate = SampleRate, string? ffmpeg = null)
    {
        try
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                {
                    using var reader = new WaveFileReader(path);
                    var provider = reader.ToSampleProvider();
                    var interleaved = ReadAll(provider.Read, provider.WaveFormat.SampleRate * provider.WaveFormat.Channels);
                    return Resample(Downmix(interleaved, provider.WaveFormat.Channels), provider.WaveFormat.SampleRate, sampleRate);
                }
                case ".mp3":
                {
                    using var mpeg = new MpegFile(path);
                    var interleaved = ReadAll(mpeg.ReadSamples, mpeg.SampleRate * mpeg.Channels);
                    return Resample(Downmix(interleaved, mpeg.Channels), mpeg.SampleRate, sampleRate);
                }
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidDataException or IOException)
        {
            // NAudio refuses extensible (24-bit, multichannel) WAV and NLayer odd MP3s; ffmpeg may read them.
        }
        var exe = ffmpeg ?? Ffmpeg.OnPath()
            ?? throw new IOException(
                $"Can't read '{Path.GetFileName(path)}' without ffmpeg (only plain WAV and MP3 are read without it): "
                + "install ffmpeg or set ffmpegPath in settings.json.");
        try
        {
            return Ffmpeg.Decode(exe, path, sampleRate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            throw new IOException(ex.Message, ex);
        }
    }

    /// <summary>A provider's 16-bit PCM as samples at <see cref="SampleRate"/>.</summary>
    public static float[] FromTtsResult(TtsResult result)
    {
        var samples = new float[result.Pcm16.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = BitConverter.ToInt16(result.Pcm16, i * 2) / 32768f;
        }
        return Resample(samples, result.SampleRate, SampleRate);
    }

    /// <summary>16-bit mono WAV, written beside the target and moved in, so a reader never sees half a file.</summary>
    public static void WriteWav(string path, float[] samples, int sampleRate = SampleRate)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        using (var writer = new WaveFileWriter(temp, new WaveFormat(sampleRate, 16, 1)))
        {
            var bytes = ToPcm16(samples);
            writer.Write(bytes, 0, bytes.Length);
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>An MP3 at the given bitrate through ffmpeg; <see cref="NotSupportedException"/> when no
    /// encoder can be found or it fails, so the caller can write WAV instead.</summary>
    public static void WriteMp3(string path, float[] samples, int bitrateKbps, string? ffmpeg = null)
    {
        var exe = ffmpeg ?? Ffmpeg.OnPath()
            ?? throw new NotSupportedException("No MP3 encoder: ffmpeg isn't installed or on the PATH.");
        Ffmpeg.EncodeMp3(exe, samples, SampleRate, bitrateKbps, path);
    }

    public static float[] Silence(int ms) => new float[(long)Math.Max(0, ms) * SampleRate / 1000];

    public static float[] Concat(IEnumerable<float[]> pieces)
    {
        var list = pieces.ToList();
        var all = new float[list.Sum(p => (long)p.Length)];
        long at = 0;
        foreach (var piece in list)
        {
            piece.CopyTo(all, at);
            at += piece.Length;
        }
        return all;
    }

    /// <summary>Cuts <paramref name="startSeconds"/> off the front and <paramref name="endSeconds"/> off
    /// the back; nothing is left when the two meet.</summary>
    public static float[] Trim(float[] samples, double startSeconds, double endSeconds)
    {
        var from = (int)Math.Min(samples.Length, Math.Round(Math.Max(0, startSeconds) * SampleRate));
        var to = samples.Length - (int)Math.Min(samples.Length, Math.Round(Math.Max(0, endSeconds) * SampleRate));
        return from >= to ? [] : samples[from..to];
    }

    public static float[] Gain(float[] samples, double db)
    {
        var factor = (float)Math.Pow(10, db / 20);
        return samples.Select(s => s * factor).ToArray();
    }

    /// <summary>Scales so the loudest sample sits at -1 dBFS; silence stays silence.</summary>
    public static float[] NormalizePeak(float[] samples)
    {
        var peak = samples.Length == 0 ? 0 : samples.Max(Math.Abs);
        return peak <= 0 ? samples : samples.Select(s => s * (TargetPeak / peak)).ToArray();
    }

    public static TimeSpan Duration(float[] samples, int sampleRate = SampleRate)
        => TimeSpan.FromSeconds(samples.Length / (double)sampleRate);

    /// <summary>Seconds from the clip's start to its first and past its last sound; nulls for a
    /// silent clip.</summary>
    public static (double? Start, double? End) SoundBounds(float[] samples)
    {
        var first = Array.FindIndex(samples, s => Math.Abs(s) >= SoundThreshold);
        if (first < 0)
        {
            return (null, null);
        }
        var last = Array.FindLastIndex(samples, s => Math.Abs(s) >= SoundThreshold);
        return (Math.Round(first / (double)SampleRate, 3), Math.Round((last + 1) / (double)SampleRate, 3));
    }

    internal static byte[] ToPcm16(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue));
        }
        return bytes;
    }

    private static float[] ReadAll(Func<float[], int, int, int> read, int blockSize)
    {
        var all = new List<float>();
        var buffer = new float[Math.Max(1, blockSize)];
        int n;
        while ((n = read(buffer, 0, buffer.Length)) > 0)
        {
            all.AddRange(buffer.AsSpan(0, n));
        }
        return [.. all];
    }

    private static float[] Downmix(float[] interleaved, int channels)
    {
        if (channels <= 1)
        {
            return interleaved;
        }
        var mono = new float[interleaved.Length / channels];
        for (int i = 0; i < mono.Length; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
            {
                sum += interleaved[i * channels + c];
            }
            mono[i] = sum / channels;
        }
        return mono;
    }

    private static float[] Resample(float[] mono, int from, int to)
    {
        if (from == to || mono.Length == 0)
        {
            return mono;
        }
        var resampler = new WdlResamplingSampleProvider(new ArraySource(mono, from), to);
        return ReadAll(resampler.Read, to);
    }

    /// <summary>Mono samples in memory as an NAudio sample source, for the resampler.</summary>
    private sealed class ArraySource(float[] samples, int sampleRate) : ISampleProvider
    {
        private int position;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            var n = Math.Min(count, samples.Length - this.position);
            Array.Copy(samples, this.position, buffer, offset, n);
            this.position += n;
            return n;
        }
    }
}
