/*
 * Scene-free tests for the serialization deep clone, the WAV to AudioClip converter fed hand-built
 * RIFF files, and the file pickers, which answer from console input here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class CloneTests
{
    [Serializable]
    public class Node { public string Name; public List<Node> Children = new List<Node>(); }

    public class NotSerializable { }

    [Fact]
    public void Clone_DeepCopiesSerializableGraphs()
    {
        var source = new Node { Name = "root", Children = { new Node { Name = "child" } } };
        // Copies are new objects at every level; null gives null and a type without [Serializable]
        // raises ArgumentException.
        var copy = CdgLib.Extension.Clone(source);
        Assert.NotSame(source, copy);
        Assert.NotSame(source.Children[0], copy.Children[0]);
        Assert.Equal("child", copy.Children[0].Name);

        Assert.Null(CdgLib.Extension.Clone<Node>(null));
        Assert.Throws<ArgumentException>(() => CdgLib.Extension.Clone(new NotSerializable()));
    }
}

public class WavTests
{
    /// <summary>
    /// Writes the 44-byte header: RIFF size, a 16-byte fmt chunk with byte rate and block align
    /// derived from the bits, then the data chunk, whose size declaredDataSize can overstate.
    /// </summary>
    private static byte[] Wav(int format, int channels, int rate, int bits, byte[] data, int? declaredDataSize = null)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + data.Length); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)format); w.Write((short)channels);
        w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        w.Write("data"u8.ToArray()); w.Write(declaredDataSize ?? data.Length); w.Write(data);
        return ms.ToArray();
    }

    [Fact]
    public void Pcm16_24_32_BecomeClips()
    {
        // Little-endian 16-bit values are divided by 32768: 0x4000 is 0.5, 0xC000 is -0.5, 0x8000
        // is -1. Eight bytes over two channels make two frames.
        var pcm16 = Wav(1, 2, 44100, 16, new byte[] { 0x00, 0x40, 0x00, 0xC0, 0xFF, 0x7F, 0x00, 0x80 });
        Assert.True(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(pcm16, "s", out var clip));
        Assert.Equal((2, 44100, 2), (clip.channels, clip.frequency, clip.samples));
        var samples = new float[4];
        clip.GetData(samples, 0);
        Assert.Equal(new[] { 0.5f, -0.5f, 32767f / 32768f, -1f }, samples);

        // 24-bit: 0x800000 gives -1 and 0x400000 gives 0.5; a null name becomes "wav".
        Assert.True(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(Wav(1, 1, 8000, 24, new byte[] { 0, 0, 0x80, 0, 0, 0x40 }), null, out clip));
        clip.GetData(samples = new float[2], 0);
        Assert.Equal(new[] { -1f, 0.5f }, samples);
        Assert.Equal("wav", clip.name);

        Assert.True(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(Wav(1, 1, 8000, 32, BitConverter.GetBytes(int.MinValue / 2)), "x", out clip));
        clip.GetData(samples = new float[1], 0);
        Assert.Equal(-0.5f, samples[0]);
    }

    [Fact]
    public void NonPcm_8Bit_Truncated_AndNonRiff_AreRefused()
    {
        var data = new byte[8];
        // Refused: format 3 (IEEE float in the WAV standard) with a null clip, 8-bit data, a data
        // chunk claiming 1000 of 8 bytes, a file cut inside its header, and a non-RIFF tag.
        Assert.False(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(Wav(3, 1, 8000, 32, data), "f", out var clip));
        Assert.Null(clip);
        Assert.False(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(Wav(1, 1, 8000, 8, data), "b", out _));
        Assert.False(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(Wav(1, 1, 8000, 16, data, declaredDataSize: 1000), "t", out _));
        Assert.False(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(Wav(1, 1, 8000, 16, data).Take(40).ToArray(), "t", out _));
        var notRiff = Wav(1, 1, 8000, 16, data);
        notRiff[0] = (byte)'X';
        Assert.False(Vocalize.PackageEditor.WavAudioClip.TryCreateClip(notRiff, "r", out _));
    }
}

public class FilePickerTests
{
    [Fact]
    public async Task Pickers_GiveTheChosenPathWithForwardSlashes_OrEmptyOnCancel()
    {
        var original = Console.In;
        try
        {
            // Each call takes one console line with backslashes turned to forward slashes; the
            // empty line and the exhausted input both give "". Console.In is process-wide, hence
            // the restore.
            Console.SetIn(new StringReader("C:\\Music\\song.kfn\nC:\\Music\\Folder\n\n"));
            Assert.Equal("C:/Music/song.kfn", await FilePickerQuAn.OpenFileDialogAsync(new[] { "kfn", "mp3" }));
            Assert.Equal("C:/Music/Folder", await FilePickerQuAn.OpenFolderDialogAsync());
            Assert.Equal("", await FilePickerQuAn.OpenFileDialogAsync("ttf"));
            Assert.Equal("", await FilePickerQuAn.OpenFileDialogAsync());
        }
        finally
        {
            Console.SetIn(original);
        }
    }
}
