/*
 * Decodes a RIFF/WAVE byte array into interleaved float samples plus channel count and sample
 * rate. Decode walks the chunks after the 12-byte header and keeps the format from "fmt ". It
 * converts the first "data" chunk that follows, using Tag to read each four-byte chunk id; a
 * format that comes after its data throws.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace ElbeTec.Audio
{
    internal static class WavPcm16
    {
        /// <summary>
        /// Reads a RIFF/WAVE file whose "fmt " chunk is 16-bit PCM. Other chunks are skipped;
        /// samples stay interleaved and are scaled to -1..1. Anything else throws.
        /// </summary>
        internal static Pcm16AudioData Decode(byte[] bytes)
        {
            // The RIFF size field at offset 4 is not read; the walk is bounded by the array length
            // alone.
            if (bytes == null || bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
                throw new InvalidDataException("Not a RIFF/WAVE file.");
            int channels = 0, rate = 0;
            // A tail shorter than a chunk header ends the walk.
            for (var offset = 12; offset + 8 <= bytes.Length;)
            {
                var id = Tag(bytes, offset);
                var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4));
                var body = offset + 8;
                // Comparing against bytes.Length - body instead of body + size keeps a huge size
                // from overflowing int.
                if (size < 0 || size > bytes.Length - body)
                    throw new InvalidDataException("WAVE chunk runs past the end: " + id);
                if (id == "fmt ")
                {
                    // Format tag 1 is PCM; bits per sample sit at body + 14.
                    if (size < 16 || BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body)) != 1 ||
                        BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 14)) != 16)
                        throw new InvalidDataException("WAVE is not 16-bit PCM.");
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 2));
                    rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(body + 4));
                    if (channels < 1 || rate < 1) throw new InvalidDataException("WAVE format has no channels or rate.");
                }
                else if (id == "data")
                {
                    if (channels == 0) throw new InvalidDataException("WAVE data comes before its format.");
                    // A trailing partial frame is dropped.
                    var frames = size / (2 * channels);
                    if (frames < 1) throw new InvalidDataException("WAVE holds no samples.");
                    var samples = new float[frames * channels];
                    // For example, raw -32768 gives -1 and 32767 gives about 0.99997, so +1 is
                    // never reached.
                    for (var i = 0; i < samples.Length; i++)
                        samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(body + i * 2)) / 32768f;
                    return new Pcm16AudioData(samples, channels, rate);
                }
                // Chunks are padded to an even length.
                offset = body + size + (size & 1);
            }
            throw new InvalidDataException("WAVE has no data chunk.");
        }

        static string Tag(byte[] bytes, int offset) => Encoding.ASCII.GetString(bytes, offset, 4);
    }
}
