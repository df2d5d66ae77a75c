/*
 * Exercises UserSettings through its real file path, redirected for each test. xUnit builds a new
 * class instance for every test, so each test gets its own temporary folder. Dispose puts back the
 * environment variable, which is process-wide, and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MathPractice.Models;
using Xunit;

namespace MathPractice.Tests
{
    // Linux上应用数据目录取自XDG_CONFIG_HOME，测试把它指向临时目录，不碰用户的真实设置
    public class UserSettingsTests : IDisposable
    {
        private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _configHome = Directory.CreateTempSubdirectory().FullName;

        public UserSettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            Directory.Delete(_configHome, true);
        }

        [Fact]
        public void SaveThenLoadKeepsTypesAndCount()
        {
            var settings = new UserSettings
            {
                SelectedQuestionTypes = new HashSet<QuestionType> { QuestionType.DivisionWithRemainder, QuestionType.FillInTheBlank },
                QuestionsPerPage = 16
            };
            settings.Save();

            var loaded = UserSettings.Load();
            Assert.NotNull(loaded);
            // SetEquals compares membership only, so the order the set is written and read back in
            // does not matter.
            Assert.True(settings.SelectedQuestionTypes.SetEquals(loaded.SelectedQuestionTypes));
            Assert.Equal(16, loaded.QuestionsPerPage);
        }

        [Fact]
        public void LoadGivesNullWithoutFileOrWithCorruptFile()
        {
            // The fresh temporary folder has no settings file yet, so this covers the missing-file
            // branch.
            Assert.Null(UserSettings.Load());

            Directory.CreateDirectory(Path.Combine(_configHome, "MathPractice"));
            // Text that is not valid JSON makes Deserialize throw, and Load turns that into null.
            File.WriteAllText(Path.Combine(_configHome, "MathPractice", "settings.json"), "{ 不是JSON");
            Assert.Null(UserSettings.Load());
        }
    }
}
