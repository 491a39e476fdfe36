using System;
using System.IO;
using System.Media;

namespace GhostSetup
{
    // five cues, synthesised here rather than shipped as audio files: a two-note rise
    // (ghost-pop), a bright ringing chime (ghost-chime), a low falling pair that says
    // something's wrong (ghost-error), a rising three-note sweep for connecting
    // (ghost-connect) and a falling one for disconnecting (ghost-disconnect).
    internal static class SoundArt
    {
        public static readonly string[] Names = new string[] { "ghost-pop", "ghost-chime", "ghost-error", "ghost-connect", "ghost-disconnect" };
        private const int Rate = 44100;

        public static void WriteAll(string dir)
        {
            Directory.CreateDirectory(dir);
            foreach (string n in Names) File.WriteAllBytes(Path.Combine(dir, n + ".wav"), Wav(n));
        }

        private static SoundPlayer player;
        public static void Play(string name)
        {
            try
            {
                // Only one player is kept, so starting a new cue disposes of the previous one and
                // any cue still playing is replaced.
                if (player != null) player.Dispose();
                player = new SoundPlayer(new MemoryStream(Wav(name)));
                player.Play();
            }
            catch { }
        }

        // ---- the score: each cue is a small stack of tones, a fundamental plus softer partials at 2x and 3.01x, and a 1.004x copy whose slow beat adds a touch of shimmer. an attack fade keeps it from ever clicking ----
        private struct Note { public double Start, Freq, Amp, Decay; }

        private static Note N(double start, double freq, double amp, double decay)
        { return new Note { Start = start, Freq = freq, Amp = amp, Decay = decay }; }

        private static Note[] Score(string name, out double length)
        {
            switch (name)
            {
                case "ghost-pop":                                          // two notes rising a fifth — the boop
                    length = 0.62;
                    return new[] { N(0, 880, 0.8, 0.110), N(0.075, 1318.5, 1.0, 0.200) };
                case "ghost-chime":                                        // a bright open stack, left to ring
                    length = 0.85;
                    return new[] { N(0, 784, 0.9, 0.28), N(0, 1174.7, 0.45, 0.22), N(0.09, 1568, 0.45, 0.26) };
                case "ghost-error":                                        // a falling fifth — the wobble
                    length = 0.8;
                    return new[] { N(0, 659.3, 0.9, 0.16), N(0.11, 440, 1.0, 0.300) };
                case "ghost-connect":                                      // three notes stepping up, ringing out on the last — the hello
                    length = 0.72;
                    return new[] { N(0, 1046.5, 0.75, 0.14), N(0.07, 1318.5, 0.75, 0.14), N(0.14, 1568, 1.0, 0.24) };
                // Any name not listed falls through to this cue, including names that aren't in
                // Names.
                default:                                                  // a small downward echo — the ghost drifting away
                    length = 0.72;
                    return new[] { N(0, 784, 0.75, 0.14), N(0.07, 659.3, 0.75, 0.14), N(0.14, 523.3, 1.0, 0.26) };
            }
        }

        public static byte[] Wav(string name)
        {
            double length;
            Note[] notes = Score(name, out length);
            // At 44100 Hz a 0.62 s cue is 27342 samples, and each sample takes two bytes in the
            // data chunk.
            int total = (int)(length * Rate);
            double[] buf = new double[total];
            foreach (var n in notes)
            {
                int s0 = (int)(n.Start * Rate);
                // Each note rings on to the end of the buffer rather than stopping, and its
                // exponential decay does the fade-out.
                for (int i = s0; i < total; i++)
                {
                    double t = (i - s0) / (double)Rate;
                    // The 6 ms attack ramp takes each note from 0 up to full level over roughly
                    // 265 samples.
                    double attack = Math.Min(1, t / 0.006);                // no click at the start
                    double tone = Math.Sin(2 * Math.PI * n.Freq * t) * Math.Exp(-t / n.Decay)
                                + 0.30 * Math.Sin(2 * Math.PI * n.Freq * 2 * t) * Math.Exp(-t / (n.Decay * 0.55))
                                + 0.10 * Math.Sin(2 * Math.PI * n.Freq * 3.01 * t) * Math.Exp(-t / (n.Decay * 0.35))
                                + 0.22 * Math.Sin(2 * Math.PI * n.Freq * 1.004 * t) * Math.Exp(-t / (n.Decay * 1.3));
                    buf[i] += tone * n.Amp * attack;
                }
            }
            double peak = 0;
            foreach (double v in buf) peak = Math.Max(peak, Math.Abs(v));
            // The mix is normalised so its loudest sample sits at 0.42 of full scale whatever the
            // notes add up to. An all-silent buffer stays at zero instead of dividing by zero.
            double scale = peak > 0 ? 0.42 / peak : 0;

            // This gives 1323 samples, 30 ms, of linear fade-out at the tail.
            const int fade = Rate * 3 / 100;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                // This is the RIFF header, where the size is the 36 header bytes after this field
                // plus the 16-bit mono data.
                w.Write(new byte[] { 82, 73, 70, 70 }); w.Write(36 + total * 2);
                w.Write(new byte[] { 87, 65, 86, 69 });
                w.Write(new byte[] { 102, 109, 116, 32 }); w.Write(16);
                w.Write((short)1); w.Write((short)1);                      // PCM, mono
                // The byte rate is Rate × 2 because there is one channel of 2-byte samples, and
                // the block align is 2.
                w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(new byte[] { 100, 97, 116, 97 }); w.Write(total * 2);
                for (int i = 0; i < total; i++)
                {
                    double v = buf[i] * scale;
                    if (i > total - fade) v *= (total - i) / (double)fade; // and no click at the end
                    // The clamp to ±1 guards the short cast, although normalisation already keeps
                    // values within ±0.42.
                    w.Write((short)Math.Round(Math.Max(-1, Math.Min(1, v)) * 32767));
                }
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
