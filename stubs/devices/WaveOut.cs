// Stand-in for the sound-card player (winmm waveOut) that the real host's machine has: there is no
// sound device here, so it keeps the sounds loaded under their keys and prints what it is asked to play.
using System;
using System.Collections.Generic;

namespace CommonUtil
{
    public class WaveOut : IDisposable
    {
        private readonly Dictionary<char, string> sounds = new Dictionary<char, string>();

        public void Load(char key, string resName, int loop = 1)
        {
            sounds[key] = loop > 1 ? resName + "*" + loop : resName;
        }

        public void Open()
        {
        }

        public void Play(string keys)
        {
            var played = new List<string>();
            foreach (var key in keys)
            {
                // An unloaded key is skipped, as a player with no such buffer plays nothing.
                if (sounds.TryGetValue(key, out var name)) played.Add(name);
            }
            Console.WriteLine("SOUND " + keys + " " + string.Join(" ", played));
        }

        public void Pause()
        {
            Console.WriteLine("SOUND pause");
        }

        public void Close()
        {
            sounds.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
