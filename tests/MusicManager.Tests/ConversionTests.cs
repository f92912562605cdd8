/*
 * Converts generated tone files with the ffmpeg found on this machine and reads each result back
 * with TagLib. A WAV is expected to be encoded at a constant 192 kbps. An MP3 already at 128 kbps
 * is expected to be copied without re-encoding, and an m4a file is expected to be re-encoded as
 * MPEG Layer 3 at VBR V0.
 */
using MusicManager.Application.Models;
using MusicManager.Infrastructure.Audio;

namespace MusicManager.Tests;

public class ConversionTests
{
    private readonly string _directory = TestFiles.NewDirectory();
    private readonly FfmpegAudioConversionService _service = new(new FfmpegDetector());

    [Fact]
    public async Task Wav_IsEncodedToMp3_AtTheAskedBitrate()
    {
        var wav = TestFiles.Tone(_directory, "tone.wav");

        var result = await _service.ConvertToMp3Async(new AudioConversionRequest
        {
            SourceFilePath = wav,
            TargetFilePath = Path.Combine(_directory, "tone.mp3"),
            TargetBitrate = AudioBitrate.Cbr192
        });

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.True(result.WasReEncoded);
        Assert.Equal(192, result.OutputBitrateKbps);
        using var file = TagLib.File.Create(result.TargetFilePath!);
        Assert.Equal(TagLib.MediaTypes.Audio, file.Properties.MediaTypes);
        Assert.Equal(192, file.Properties.AudioBitrate);
    }

    [Fact]
    public async Task Mp3_ThatHasTheBitrateAlready_IsCopied_AndAacIsReEncoded()
    {
        // Cbr128 is asked for below and WasReEncoded is expected false, so this relies on
        // TestFiles.Tone making a 128 kbps MP3.
        var mp3 = TestFiles.Tone(_directory, "tone.mp3");
        var m4a = TestFiles.Tone(_directory, "tone.m4a");

        var copied = await _service.ConvertToMp3Async(new AudioConversionRequest
        {
            SourceFilePath = mp3,
            TargetFilePath = Path.Combine(_directory, "copy.mp3"),
            TargetBitrate = AudioBitrate.Cbr128
        });
        var fromAac = await _service.ConvertToMp3Async(new AudioConversionRequest
        {
            SourceFilePath = m4a,
            TargetFilePath = Path.Combine(_directory, "tone-from-aac.mp3"),
            TargetBitrate = AudioBitrate.VbrV0
        });

        Assert.True(copied.IsSuccess, copied.ErrorMessage);
        Assert.False(copied.WasReEncoded);
        Assert.Equal(128, copied.OutputBitrateKbps);
        Assert.True(fromAac.IsSuccess, fromAac.ErrorMessage);
        Assert.True(fromAac.WasReEncoded);
        using var file = TagLib.File.Create(fromAac.TargetFilePath!);
        // A VBR file has no single bitrate to compare, so "Layer 3" in TagLib's description is
        // what shows the output is MP3.
        Assert.Contains("Layer 3", file.Properties.Description);
    }
}
