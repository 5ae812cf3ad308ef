// Stand-in for DirectShow on Linux: the ffprobe/ffmpeg child processes that do the stand-in's
// real work (reading a file's properties, decoding frames and PCM, encoding the writer's output,
// decoding the compressed samples of a rendered GSSF).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DirectShowLib
{
    internal static class FFmpeg
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string Q(string path)
        {
            return "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        internal static Process Start(string exe, string args, bool readOutput, bool readErrors, bool writeInput = false)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = readOutput,
                RedirectStandardError = readErrors,
                RedirectStandardInput = writeInput,
            };
            return Process.Start(psi);
        }

        /// <summary>Reads until buf is full or the stream ends; returns the bytes read.</summary>
        internal static int ReadFull(Stream s, byte[] buf)
        {
            int n = 0, r;
            while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0)
                n += r;
            return n;
        }

        /// <summary>One bottom-up BGR24 frame at the given time and size, rows DWORD-aligned.</summary>
        internal static byte[] Frame(string file, double time, int width, int height)
        {
            string args = string.Format(Inv, "-v quiet -nostdin -ss {0:0.######} -i {1} -frames:v 1 -vf scale={2}:{3},vflip -pix_fmt bgr24 -f rawvideo -",
                Math.Max(0, time), Q(file), width, height);
            using (var p = Start("ffmpeg", args, true, false))
            {
                var tight = new byte[width * 3 * height];
                int n = ReadFull(p.StandardOutput.BaseStream, tight);
                p.WaitForExit();
                return n == tight.Length ? Pad(tight, width, height) : null;
            }
        }

        /// <summary>DirectShow RGB24 rows are padded to a multiple of four bytes.</summary>
        internal static int Stride(int width) { return (width * 3 + 3) & ~3; }

        internal static byte[] Pad(byte[] tight, int width, int height)
        {
            int row = width * 3, stride = Stride(width);
            if (row == stride) return tight;
            var padded = new byte[stride * height];
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(tight, y * row, padded, y * stride, row);
            return padded;
        }
    }

    /// <summary>What ffprobe reports of a file's first video and first audio stream.</summary>
    internal sealed class Probe
    {
        public string File;
        public bool HasVideo, HasAudio;
        public int Width, Height, Rate, Channels;
        public double Fps = 25, Duration;
        public uint Fourcc;

        /// <summary>Null when ffprobe finds no audio or video stream in the file.</summary>
        public static Probe Read(string file)
        {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                return null;
            string text;
            using (var p = FFmpeg.Start("ffprobe", "-v quiet -of flat -show_entries format=duration:stream=codec_type,codec_name,codec_tag,width,height,avg_frame_rate,r_frame_rate,sample_rate,channels " + FFmpeg.Q(file), true, false))
            {
                text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            var streams = new SortedDictionary<int, Dictionary<string, string>>();
            var probe = new Probe { File = file };
            foreach (Match m in Regex.Matches(text, "^(?:streams\\.stream\\.(\\d+)|format)\\.(\\w+)=\"?([^\"\\r\\n]*)\"?", RegexOptions.Multiline))
            {
                if (!m.Groups[1].Success)
                {
                    double.TryParse(m.Groups[3].Value, NumberStyles.Float, FFmpeg.Inv, out probe.Duration);
                    continue;
                }
                int i = int.Parse(m.Groups[1].Value);
                if (!streams.ContainsKey(i)) streams[i] = new Dictionary<string, string>();
                streams[i][m.Groups[2].Value] = m.Groups[3].Value;
            }
            foreach (var s in streams.Values)
            {
                if (s["codec_type"] == "video" && !probe.HasVideo)
                {
                    probe.HasVideo = true;
                    probe.Width = int.Parse(s["width"]);
                    probe.Height = int.Parse(s["height"]);
                    probe.Fps = Ratio(s["avg_frame_rate"]) > 0 ? Ratio(s["avg_frame_rate"]) : Ratio(s["r_frame_rate"]);
                    probe.Fourcc = Convert.ToUInt32(s["codec_tag"], 16);
                    if (probe.Fourcc == 0 && s["codec_name"] == "dvvideo")
                        probe.Fourcc = 0x64737664; // 'dvsd'
                }
                else if (s["codec_type"] == "audio" && !probe.HasAudio)
                {
                    probe.HasAudio = true;
                    probe.Rate = int.Parse(s["sample_rate"]);
                    probe.Channels = int.Parse(s["channels"]);
                }
            }
            if (probe.Fps <= 0) probe.Fps = 25;
            return probe.HasVideo || probe.HasAudio ? probe : null;
        }

        private static double Ratio(string r)
        {
            string[] p = r.Split('/');
            double n, d;
            return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, FFmpeg.Inv, out n)
                && double.TryParse(p[1], NumberStyles.Float, FFmpeg.Inv, out d) && d > 0 ? n / d : 0;
        }

        /// <summary>Start of the frame shown at the given time (frames lie on the 1/fps grid).</summary>
        public double FrameStart(double time)
        {
            return Math.Floor(time * Fps + 1e-6) / Fps;
        }
    }
}
