/*
 * Parses a RIFF/WAVE byte array in one pass. It walks the chunks after the 12-byte header, takes
 * the format from the fmt chunk and the sample region from the first data chunk, then converts
 * each sample to a float of about -1 to 1 and creates an AudioClip. On failure it returns false,
 * leaves clip null and puts a Japanese reason in error.
 */
using System;
using System.Text;
using UnityEngine;

/// <summary>
/// 汎用 WAV（RIFF/WAVE）のバイト列から AudioClip を作る。
/// 対応: PCM 8/16/24/32bit、IEEE float 32/64bit（WAVE_FORMAT_EXTENSIBLE を含む）。
/// </summary>
public static class RM_WavUtility
{
    private const int FormatPcm = 1;
    private const int FormatIeeeFloat = 3;
    private const int FormatExtensible = 0xFFFE;

    public static bool TryCreateAudioClip(byte[] wavBytes, string clipName, out AudioClip clip, out string error)
    {
        clip = null;
        error = string.Empty;

        if (wavBytes == null || wavBytes.Length < 12
            || Encoding.ASCII.GetString(wavBytes, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(wavBytes, 8, 4) != "WAVE")
        {
            error = "RIFF/WAVE ヘッダーがありません";
            return false;
        }

        int format = 0, channels = 0, sampleRate = 0, bitsPerSample = 0;
        int dataOffset = -1, dataLength = 0;
        // Chunks follow the 12-byte header; each is padded to an even size.
        int pos = 12;
        while (pos + 8 <= wavBytes.Length)
        {
            string id = Encoding.ASCII.GetString(wavBytes, pos, 4);
            // Sizes are read as signed; a negative size ends the walk.
            int size = BitConverter.ToInt32(wavBytes, pos + 4);
            int body = pos + 8;
            if (size < 0) break;

            // Only an fmt chunk that appears before the data chunk counts, because the loop stops
            // at data.
            if (id == "fmt " && size >= 16 && body + 16 <= wavBytes.Length)
            {
                format = BitConverter.ToUInt16(wavBytes, body);
                channels = BitConverter.ToUInt16(wavBytes, body + 2);
                sampleRate = BitConverter.ToInt32(wavBytes, body + 4);
                // Bits per sample sits at offset 14 of the fmt body, after the byte rate and block
                // align.
                bitsPerSample = BitConverter.ToUInt16(wavBytes, body + 14);
                // The extensible form keeps the real format in the first two bytes of its sub-format GUID.
                if (format == FormatExtensible && size >= 40 && body + 26 <= wavBytes.Length)
                    format = BitConverter.ToUInt16(wavBytes, body + 24);
            }
            else if (id == "data")
            {
                dataOffset = body;
                // A streamed writer may leave the size too large; only the bytes present are read.
                dataLength = Math.Min(size, wavBytes.Length - body);
                break;
            }
            // Odd sizes get one pad byte: a 7-byte chunk at 12 moves the next header to 12 + 8 + 7
            // + 1 = 28.
            pos = body + size + (size & 1);
        }

        // These checks run after the walk, so a missing fmt chunk is reported ahead of a missing
        // data chunk.
        if (channels <= 0 || sampleRate <= 0 || bitsPerSample <= 0)
        {
            error = "fmt チャンクがありません";
            return false;
        }
        // Float needs 32 or 64 bits and PCM 8, 16, 24 or 32; any other combination, including an
        // extensible header whose sub-format could not be read, is rejected.
        bool isFloat = format == FormatIeeeFloat && (bitsPerSample == 32 || bitsPerSample == 64);
        bool isPcm = format == FormatPcm && (bitsPerSample == 8 || bitsPerSample == 16 || bitsPerSample == 24 || bitsPerSample == 32);
        if (!isFloat && !isPcm)
        {
            error = $"未対応の WAV 形式です (format={format}, bits={bitsPerSample})";
            return false;
        }
        if (dataOffset < 0)
        {
            error = "data チャンクがありません";
            return false;
        }

        int bytesPerSample = bitsPerSample / 8;
        // Partial frames are dropped: 1003 bytes of 16-bit stereo give 1003 / 4 = 250 frames.
        int frames = dataLength / (bytesPerSample * channels);
        if (frames <= 0)
        {
            error = "サンプルがありません";
            return false;
        }

        var samples = new float[frames * channels];
        for (int i = 0; i < samples.Length; i++)
        {
            int p = dataOffset + i * bytesPerSample;
            // 8-bit PCM is unsigned around 128; the other integer widths are signed and divided by
            // 2^(bits-1), with 24-bit samples sign-extended through the sbyte cast of the top
            // byte. The default arm is reached only for 64-bit float.
            samples[i] = bitsPerSample switch
            {
                8 when !isFloat => (wavBytes[p] - 128) / 128f,
                16 => BitConverter.ToInt16(wavBytes, p) / 32768f,
                24 => ((wavBytes[p] | (wavBytes[p + 1] << 8) | ((sbyte)wavBytes[p + 2] << 16))) / 8388608f,
                32 when isFloat => BitConverter.ToSingle(wavBytes, p),
                32 => BitConverter.ToInt32(wavBytes, p) / 2147483648f,
                _ => (float)BitConverter.ToDouble(wavBytes, p),
            };
        }

        // Creates a non-streaming clip; a null or empty name falls back to "wav".
        clip = AudioClip.Create(string.IsNullOrEmpty(clipName) ? "wav" : clipName, frames, channels, sampleRate, false);
        clip.SetData(samples, 0);
        return true;
    }
}
