/*
 * Holds one practice item: an expression ending in "= ", its answer text, and a flag saying
 * whether the answer is shown. The flag raises PropertyChanged only when its value really changes,
 * so a bound view can reveal the answer.
 */
using System.ComponentModel;

namespace MathPractice.Models
{
    public class Question : INotifyPropertyChanged
    {
        private bool _isAnswerVisible;

        public event PropertyChangedEventHandler? PropertyChanged;

        // 题目，如 "8 + 5 = "
        public string Expression { get; set; } = string.Empty;

        // 答案，紧接在题目后显示，如 "13"
        public string Answer { get; set; } = string.Empty;

        public bool IsAnswerVisible
        {
            get => _isAnswerVisible;
            set
            {
                // Assigning the value the flag already holds raises no event.
                if (_isAnswerVisible != value)
                {
                    _isAnswerVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAnswerVisible)));
                }
            }
        }
    }
}
