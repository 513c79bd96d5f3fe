/*
 * Stand-in for the capture helper. The real one captures what the Spotify desktop app plays through
 * Windows' audio capture, and neither can be had here, so this one plays the PCM WAV file named by
 * the CAPTURE_WAV variable in real time, standing for what the app plays, and writes what the
 * helper writes: one JSON report a line. Each "features" report holds nine values computed from
 * the samples of one 50 ms frame, in this order:
 *   0 level (RMS), 1 peak, 2 low (RMS under about 250 Hz), 3 mid (about 250 Hz to 2.5 kHz),
 *   4 high (over 2.5 kHz), 5 onset (the rise of level since the frame before), 6 zero crossings
 *   per sample, 7 stereo width (side over mid and side, 0 for mono), 8 crest (peak over level).
 * While no file is named or the file is not there it reports "waiting-for-spotify" once a second,
 * and "capture-error" once a second while the file can't be read as PCM WAV. The file plays in a
 * loop, as the app would go on playing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

static class Capture {
  static void Main() {
    try {
      while (true) {
        string? path = Environment.GetEnvironmentVariable("CAPTURE_WAV");
        Wav? wav = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) Console.WriteLine("{\"state\":\"waiting-for-spotify\"}");
        else try { wav = Wav.Read(path!); } catch (Exception) { Console.WriteLine("{\"state\":\"capture-error\"}"); }
        // A file with no samples would otherwise be read again at once, over and over.
        if (wav is null || wav.Frames == 0) Thread.Sleep(1000);
        else Play(wav);
      }
    } catch (IOException) {
      // The player closed the pipe: nobody is listening any more.
    }
  }

  static void Play(Wav wav) {
    int size = Math.Max(1, wav.Rate / 20);
    // One-pole low-pass filters split the bands.
    double lowK = 1 - Math.Exp(-2 * Math.PI * 250 / wav.Rate), midK = 1 - Math.Exp(-2 * Math.PI * 2500 / wav.Rate);
    double lp1 = 0, lp2 = 0, last = 0, before = 0;
    var clock = Stopwatch.StartNew();
    for (int start = 0; start < wav.Frames; start += size) {
      int n = Math.Min(size, wav.Frames - start);
      double sum = 0, peak = 0, low = 0, mid = 0, high = 0, side = 0, cross = 0;
      for (int i = start; i < start + n; i++) {
        double l = wav.Sample(i, 0), r = wav.Sample(i, wav.Channels - 1), x = (l + r) / 2;
        lp1 += lowK * (x - lp1); lp2 += midK * (x - lp2);
        sum += x * x; peak = Math.Max(peak, Math.Abs(x)); side += (l - r) * (l - r) / 4;
        low += lp1 * lp1; mid += (lp2 - lp1) * (lp2 - lp1); high += (x - lp2) * (x - lp2);
        if (x >= 0 != before >= 0) cross++;
        before = x;
      }
      double level = Math.Sqrt(sum / n), width = Math.Sqrt(side / n);
      double[] v = [level, peak, Math.Sqrt(low / n), Math.Sqrt(mid / n), Math.Sqrt(high / n),
        Math.Max(0, level - last), cross / n, level + width > 0 ? width / (level + width) : 0, level > 0 ? peak / level : 0];
      last = level;
      // Each report goes out when its frame has finished playing.
      long due = (start + n) * 1000L / wav.Rate - clock.ElapsedMilliseconds;
      if (due > 0) Thread.Sleep((int)due);
      Console.WriteLine("{\"state\":\"features\",\"v\":[" +
        string.Join(",", v.Select(x => x.ToString("0.#####", CultureInfo.InvariantCulture))) + "]}");
    }
  }

  sealed class Wav {
    public int Channels, Rate, Bits, Frames;
    byte[] data = [];
    int offset;

    public static Wav Read(string path) {
      byte[] b = File.ReadAllBytes(path);
      string Tag(int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);
      if (b.Length < 12 || Tag(0) != "RIFF" || Tag(8) != "WAVE") throw new InvalidDataException("Not a WAV file.");
      var wav = new Wav { data = b };
      int format = 0, length = -1;
      for (int at = 12, size; at + 8 <= b.Length && (size = BitConverter.ToInt32(b, at + 4)) >= 0; at += 8 + size + (size & 1)) {
        if (Tag(at) == "fmt " && size >= 16 && at + 24 <= b.Length) {
          format = BitConverter.ToUInt16(b, at + 8);
          wav.Channels = BitConverter.ToUInt16(b, at + 10);
          wav.Rate = BitConverter.ToInt32(b, at + 12);
          wav.Bits = BitConverter.ToUInt16(b, at + 22);
          // WAVE_FORMAT_EXTENSIBLE names its real format at the start of the sub-format GUID.
          if (format == 0xFFFE && size >= 40 && at + 34 <= b.Length) format = BitConverter.ToUInt16(b, at + 32);
        } else if (Tag(at) == "data") {
          wav.offset = at + 8;
          length = Math.Min(size, b.Length - at - 8);
        }
      }
      if (format != 1 || wav.Channels < 1 || wav.Rate < 1 || wav.Bits is not (8 or 16 or 24 or 32) || length < 0)
        throw new InvalidDataException("Not PCM WAV.");
      wav.Frames = length / (wav.Channels * wav.Bits / 8);
      return wav;
    }

    public double Sample(int frame, int channel) {
      int at = offset + (frame * Channels + channel) * (Bits / 8);
      return Bits switch {
        8 => (data[at] - 128) / 128.0,
        16 => BitConverter.ToInt16(data, at) / 32768.0,
        24 => ((data[at] | data[at + 1] << 8 | data[at + 2] << 16) << 8 >> 8) / 8388608.0,
        _ => BitConverter.ToInt32(data, at) / 2147483648.0
      };
    }
  }
}
