/*
 * Checks that revealing a generated question's answer raises exactly one PropertyChanged named
 * IsAnswerVisible; the list comparison fails on a missing, extra or differently named
 * notification.
 */
using System.Collections.Generic;
using MathPractice.Models;
using Xunit;

namespace MathPractice.Tests
{
    public class QuestionTests
    {
        // 卡片上的答案绑定IsAnswerVisible，只有发出变更通知才会显示出来
        [Fact]
        public void RevealingAnAnswerNotifiesTheCard()
        {
            var question = new QuestionGenerator().GenerateQuestion(QuestionType.AdditionWithin10);
            var changed = new List<string?>();
            question.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            question.IsAnswerVisible = true;

            Assert.Equal(new[] { nameof(Question.IsAnswerVisible) }, changed);
        }
    }
}
