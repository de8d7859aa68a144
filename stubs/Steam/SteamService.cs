// Stand-in for the Steam service behind SteamController: cloud files are kept in
// "<Application.persistentDataPath>/cloud", user stats and leaderboard scores in memory.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Steam
{
    public static class SteamService
    {
        static readonly Dictionary<string, float> stats = new Dictionary<string, float>();
        /// <summary>Best score per leaderboard name.</summary>
        public static readonly Dictionary<string, int> LeaderboardScores = new Dictionary<string, int>();

        static string CloudPath(string fileName)
        {
            string folder = Path.Combine(Application.persistentDataPath, "cloud");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        public static void FileWrite(string fileName, byte[] data)
        {
            File.WriteAllBytes(CloudPath(fileName), data);
        }

        /// <summary>The file's bytes, or null when the cloud has no such file.</summary>
        public static byte[] FileRead(string fileName)
        {
            string path = CloudPath(fileName);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public static float GetStat(string name)
        {
            float value;
            return stats.TryGetValue(name, out value) ? value : 0f;
        }

        public static void SetStat(string name, float value)
        {
            stats[name] = value;
        }

        /// <summary>Keeps the better of the stored and the new score.</summary>
        public static void UploadLeaderboardScore(string board, int score)
        {
            int best;
            if (!LeaderboardScores.TryGetValue(board, out best) || score > best)
            {
                LeaderboardScores[board] = score;
            }
        }
    }
}
