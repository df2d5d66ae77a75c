/*
 * Persists the chosen question types and the per-page count as JSON in settings.json under the
 * user's application-data folder. Load gives null when the file is absent or cannot be read or
 * parsed. Save creates the folder first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MathPractice.Models
{
    public class UserSettings
    {
        public HashSet<QuestionType> SelectedQuestionTypes { get; set; } = new HashSet<QuestionType>();

        public int QuestionsPerPage { get; set; } = 4;

        // 设置文件保存在用户的应用数据目录下
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MathPractice", "settings.json");

        // 读取保存的设置，没有设置文件或无法读取时返回null
        public static UserSettings? Load()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Save()
        {
            // Unlike Load, Save lets IO and serialization exceptions reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
        }
    }
}
