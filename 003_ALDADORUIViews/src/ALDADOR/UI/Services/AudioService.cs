/*
 * Plays the short notification chime. The project ships no sound file, so the chime is built in
 * code: two soft sine notes with a fading envelope, written as a 16-bit mono WAV in memory, with a
 * pitch chosen by category. SoundSettingsService decides whether a category may sound at all.
 * Playback runs on a pool thread, so the caller never waits, and any audio failure is ignored.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Services
{
    public static class AudioService
    {
        private const int SampleRate = 22050;

        /// <summary>
        /// One WAV per category, built on first use and reused afterwards.
        /// </summary>
        private static readonly ConcurrentDictionary<SoundNotificationCategory, byte[]> _chimes = new();

        public static void PlayNotificationChime(SoundNotificationCategory category)
        {
            if (!SoundSettingsService.Instance.IsCategoryEnabled(category)) return;

            var wav = _chimes.GetOrAdd(category, BuildChime);
            Task.Run(() =>
            {
                try
                {
                    using var ms = new MemoryStream(wav);
                    using var player = new SoundPlayer(ms);
                    player.PlaySync();
                }
                catch
                {
                    // No audio device or playback error: the chime is optional.
                }
            });
        }

        private static byte[] BuildChime(SoundNotificationCategory category)
        {
            // Two rising notes (Hz); billing and auth sound lower, successes brighter.
            (double firstNote, double secondNote) = category switch
            {
                SoundNotificationCategory.Billing => (659.25, 880.00),
                SoundNotificationCategory.Auth => (587.33, 783.99),
                SoundNotificationCategory.NewFamily => (783.99, 1046.50),
                SoundNotificationCategory.Announcement => (698.46, 932.33),
                SoundNotificationCategory.Success => (880.00, 1318.51),
                _ => (880.00, 1174.66),
            };

            const double noteSeconds = 0.14;
            int noteSamples = (int)(SampleRate * noteSeconds);
            int total = noteSamples * 2;
            var samples = new short[total];
            for (int i = 0; i < total; i++)
            {
                bool second = i >= noteSamples;
                int n = second ? i - noteSamples : i;
                double t = (double)n / SampleRate;
                double f = second ? secondNote : firstNote;
                // Short attack, exponential decay: a bell-like tone without clicks.
                double env = Math.Min(1.0, n / (SampleRate * 0.005)) * Math.Exp(-t * 18.0);
                double v = Math.Sin(2 * Math.PI * f * t) + 0.3 * Math.Sin(4 * Math.PI * f * t);
                samples[i] = (short)(v / 1.3 * env * 0.35 * short.MaxValue);
            }

            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            int dataBytes = total * 2;
            w.Write("RIFF"u8.ToArray());
            w.Write(36 + dataBytes);
            w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray());
            w.Write(16);               // PCM header size
            w.Write((short)1);         // PCM
            w.Write((short)1);         // mono
            w.Write(SampleRate);
            w.Write(SampleRate * 2);   // bytes per second
            w.Write((short)2);         // block align
            w.Write((short)16);        // bits per sample
            w.Write("data"u8.ToArray());
            w.Write(dataBytes);
            foreach (var s in samples) w.Write(s);
            w.Flush();
            return ms.ToArray();
        }
    }
}
