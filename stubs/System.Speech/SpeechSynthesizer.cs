// Stand-in for Windows' System.Speech.Synthesis (the speech device), for builds and runs off
// Windows. It speaks nothing: it writes what it would say, with the voice hints, to standard
// output, and raises SpeakCompleted for the spoken Prompt from a background thread once the
// speaking time has passed (or at once, marked cancelled, for SpeakAsyncCancelAll).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace System.Speech.Synthesis
{
    public enum VoiceGender
    {
        NotSet,
        Male,
        Female,
        Neutral
    }

    public enum VoiceAge
    {
        NotSet = 0,
        Child = 10,
        Teen = 15,
        Adult = 30,
        Senior = 65
    }

    public class Prompt
    {
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        public SpeakCompletedEventArgs(Prompt prompt, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            Prompt = prompt;
        }

        public Prompt Prompt { get; }
    }

    public sealed class SpeechSynthesizer
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Timer, Prompt> _pending = new Dictionary<Timer, Prompt>();
        private string _voice = "NotSet/NotSet";

        public int Volume { get; set; } = 100;

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        public void SelectVoiceByHints(VoiceGender gender, VoiceAge age, int voiceAlternate, CultureInfo culture)
        {
            _voice = gender + "/" + age + "/" + voiceAlternate + "/" + culture?.Name;
        }

        /// <summary>
        /// A null text is accepted here and spoken as empty, whereas System.Speech throws
        /// ArgumentNullException.
        /// </summary>
        public Prompt SpeakAsync(string textToSpeak)
        {
            Console.WriteLine("[System.Speech stand-in] voice=" + _voice + " volume=" + Volume + " text=" + textToSpeak);
            // 1 文字 60ms 程度を話す時間とみなす
            int duration = Math.Min(200 + 60 * (textToSpeak ?? "").Length, 5000);
            var prompt = new Prompt();
            Timer timer = null;
            timer = new Timer(_ =>
            {
                lock (_lock)
                {
                    if (!_pending.Remove(timer)) return;
                }
                timer.Dispose();
                // System.Speech raises SpeakCompleted through the synchronization context of the
                // thread that created the synthesizer; this stub raises it on a thread-pool
                // thread.
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt, null, false, null));
            });
            lock (_lock)
            {
                _pending.Add(timer, prompt);
            }
            timer.Change(duration, Timeout.Infinite);
            return prompt;
        }

        public void SpeakAsyncCancelAll()
        {
            List<KeyValuePair<Timer, Prompt>> cancelled;
            lock (_lock)
            {
                cancelled = new List<KeyValuePair<Timer, Prompt>>(_pending);
                _pending.Clear();
            }
            foreach (var pending in cancelled)
            {
                pending.Key.Dispose();
                ThreadPool.QueueUserWorkItem(_ => SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(pending.Value, null, true, null)));
            }
        }
    }
}
