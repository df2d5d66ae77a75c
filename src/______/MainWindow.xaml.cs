/*
 * Builds the main practice window, which shows randomly generated arithmetic questions on cards in
 * a grid and lets the user reveal answers one at a time, all at once, or by clicking a card.
 * Selected question types and questions per page live in a lazily loaded UserSettings object, and
 * every handler that changes them saves it straight away. Regenerating fills the observable
 * _questions collection, which is bound to QuestionsPanel. It then sizes the UniformGrid rows and
 * columns, the panel margin and each card's font size and minimum height from the question count.
 * The grid and card passes are deferred on the dispatcher until the item containers exist. A
 * separate export path writes a fresh set of questions and their answers to a two-sheet Excel
 * workbook through EPPlus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MathPractice.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Border = System.Windows.Controls.Border;

namespace MathPractice
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by the on-screen generation and the Excel export; GenerateQuestions_Click clears
        /// its generated-question record before each new page.
        /// </summary>
        private readonly QuestionGenerator _questionGenerator;
        /// <summary>
        /// Null until EnsureSettings first runs; all code that needs settings goes through
        /// EnsureSettings so it can never see a null instance.
        /// </summary>
        private UserSettings? _settings;
        /// <summary>
        /// Bound as QuestionsPanel.ItemsSource, so Clear and Add here drive the card list on screen
        /// directly.
        /// </summary>
        private readonly ObservableCollection<Question> _questions;
        /// <summary>
        /// Tracks how far the reveal has gone: reset to 0 on regeneration, set past the last
        /// revealed card by the reveal handlers, and set to the full count after showing all
        /// answers.
        /// </summary>
        private int _currentAnswerIndex;
        /// <summary>
        /// One instance is reused for every random pick of a question type, both on screen and in
        /// the export.
        /// </summary>
        private readonly Random _random;
        /// <summary>
        /// One-shot timer with a 1.5 second interval; Timer_Tick stops it before regenerating, so
        /// each Start produces a single regeneration.
        /// </summary>
        private readonly DispatcherTimer _timer;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the bound type-selection properties; their setters call it
        /// after saving so bindings reread the getters.
        /// </summary>
        protected virtual void OnPropertyChanged(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Field setup sits outside the try so the readonly fields are always assigned even if
        /// InitializeComponent throws. In that case a message box is shown and the window stays
        /// without its handlers.
        /// </summary>
        public MainWindow()
        {
            _questionGenerator = new QuestionGenerator();
            _questions = new ObservableCollection<Question>();
            _random = new Random();
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            
            try
            {
                InitializeComponent();
                // Settings are loaded here, before Loaded fires, so the captured settings variable
                // is available to the Loaded handler below.
                _timer.Tick += Timer_Tick;
                
                // 加载保存的设置
                var settings = EnsureSettings();
                
                // 设置数据绑定
                QuestionsPanel.ItemsSource = _questions;

                // 添加窗口大小改变事件处理
                SizeChanged += MainWindow_SizeChanged;

                // The Loaded handler runs in this order: sync checkboxes, sync the count radio,
                // lay out the grid, then generate the first page. Syncing first keeps generation
                // from running on an empty type set, and it needs the named panels to be
                // populated.
                Loaded += (s, e) =>
                {
                    try
                    {
                        InitializeQuestionTypes();
                        InitializeQuestionCount();
                        
                        // 立即应用保存的布局设置
                        if (settings != null)
                        {
                            UpdateGridLayout(settings.QuestionsPerPage);
                        }
                        
                        // Reuses the button handler to build the first page; sender and event args
                        // are not read by it.
                        GenerateQuestions_Click(this, new RoutedEventArgs());
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"初始化失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show($"程序初始化失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Re-lays out the cards only when the size changes by more than a threshold. The threshold
        /// is 10 pixels with 25 or more questions and 20 pixels otherwise. Example: a 15 pixel
        /// widening triggers a re-layout with 25 questions but is ignored with 9.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 动态调整题目块大小
            int threshold = _questions.Count >= 25 ? 10 : 20;
            
            if (Math.Abs(e.PreviousSize.Width - e.NewSize.Width) > threshold || 
                Math.Abs(e.PreviousSize.Height - e.NewSize.Height) > threshold)
            {
                if (_questions.Count > 0)
                {
                    // 找出最长的题目
                    int maxLength = 0;
                    foreach (var question in _questions)
                    {
                        // The card length is the expression length plus the answer length. It is
                        // the same measure GenerateQuestions_Click computes, so both feed
                        // AdjustFontSizeForCards the same kind of value.
                        int questionLength = question.Expression.Length + question.Answer.Length;
                        maxLength = Math.Max(maxLength, questionLength);
                    }
                    
                    // 重新调整布局
                    UpdateGridLayout(_questions.Count);
                    
                    // 调整文字大小
                    AdjustFontSizeForCards(maxLength, _questions.Count);
                }
            }
        }

        /// <summary>
        /// Loads settings once and caches them. If loading yields null, it falls back to a new
        /// UserSettings. A missing type set is filled with every QuestionType value, and the result
        /// is saved so the store matches what the UI will show. Later calls return the cached
        /// object untouched.
        /// </summary>
        private UserSettings EnsureSettings()
        {
            if (_settings == null)
            {
                _settings = UserSettings.Load();
                if (_settings == null)
                {
                    _settings = new UserSettings();
                }
                
                if (_settings.SelectedQuestionTypes == null)
                {
                    _settings.SelectedQuestionTypes = new HashSet<QuestionType>(Enum.GetValues<QuestionType>());
                }
                
                _settings.Save();
            }
            return _settings;
        }

        /// <summary>
        /// Makes the type checkboxes mirror the saved set. It first replaces an empty or null set
        /// with all types. It then checks each box whose Tag parses as a QuestionType contained in
        /// the set. Boxes whose Tag does not parse are left as they are.
        /// </summary>
        private void InitializeQuestionTypes()
        {
            try
            {
                var settings = EnsureSettings();
                
                // 确保有默认选中的题目类型
                if (settings.SelectedQuestionTypes == null || !settings.SelectedQuestionTypes.Any())
                {
                    settings.SelectedQuestionTypes = new HashSet<QuestionType>(Enum.GetValues<QuestionType>());
                    settings.Save();
                }

                // 更新UI显示
                var checkBoxes = QuestionTypesPanel.Children.OfType<CheckBox>();
                // checkBoxes is a lazy query over the panel's children, so each loop and the Any
                // test below enumerate the panel again.
                foreach (var checkBox in checkBoxes)
                {
                    if (checkBox.Tag != null && Enum.TryParse<QuestionType>(checkBox.Tag.ToString(), out var type))
                    {
                        checkBox.IsChecked = settings.SelectedQuestionTypes.Contains(type);
                    }
                }

                // 如果没有选中的类型，选中所有类型
                if (!checkBoxes.Any(cb => cb.IsChecked ?? false))
                {
                    foreach (var checkBox in checkBoxes)
                    {
                        checkBox.IsChecked = true;
                        if (checkBox.Tag != null && Enum.TryParse<QuestionType>(checkBox.Tag.ToString(), out var type))
                        {
                            settings.SelectedQuestionTypes.Add(type);
                        }
                    }
                    settings.Save();
                }
            }
            catch (Exception ex)
            {
                // On failure it still checks every box, but it does not touch the saved set, so
                // the UI and settings can differ until the user toggles a box.
                MessageBox.Show($"初始化题目类型失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // 确保发生错误时至少有一种题目类型被选中
                var checkBoxes = QuestionTypesPanel.Children.OfType<CheckBox>();
                foreach (var checkBox in checkBoxes)
                {
                    checkBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Checks the single radio button whose numeric Tag equals QuestionsPerPage and stops at
        /// the first match. If no Tag matches, no radio is checked and the saved count still
        /// applies. It returns early with a warning when no type is selected.
        /// </summary>
        private void InitializeQuestionCount()
        {
            try
            {
                var settings = EnsureSettings();
                
                // 确保至少选择了一种题目类型
                if (!settings.SelectedQuestionTypes.Any())
                {
                    MessageBox.Show("请至少选择一种题目类型！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // 更新UI显示
                var radioButtons = QuestionCountPanel.Children.OfType<RadioButton>();
                foreach (var radioButton in radioButtons)
                {
                    if (int.TryParse(radioButton.Tag?.ToString(), out int count) && count == settings.QuestionsPerPage)
                    {
                        radioButton.IsChecked = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"初始化题目数量失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops first so the timer does not keep firing every 1.5 seconds while new questions are
        /// generated.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            GenerateQuestions_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Keeps the saved type set in step with one checkbox. A checked box adds its type and an
        /// unchecked box removes it; HashSet ignores duplicate adds and missing removes. The set
        /// can become empty here, and the generate and export paths then refuse to run.
        /// </summary>
        private void QuestionType_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox checkBox && checkBox.Tag != null)
                {
                    var settings = EnsureSettings();
                    if (Enum.TryParse<QuestionType>(checkBox.Tag.ToString(), out var type))
                    {
                        if (checkBox.IsChecked ?? false)
                        {
                            settings.SelectedQuestionTypes.Add(type);
                        }
                        else
                        {
                            settings.SelectedQuestionTypes.Remove(type);
                        }
                        settings.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"更新题目类型失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Select-all/none toggle. If every box is checked, all are unchecked and their types
        /// removed; otherwise all are checked and added. Example: with 3 of 5 checked, a press
        /// checks all 5. Settings are saved once after the loop.
        /// </summary>
        private void ToggleAllQuestionTypes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var checkBoxes = QuestionTypesPanel.Children.OfType<CheckBox>().ToList();
                var settings = EnsureSettings();
                
                // 检查是否所有复选框都已选中
                bool allChecked = checkBoxes.All(cb => cb.IsChecked ?? false);
                
                // 根据当前状态切换所有复选框
                foreach (var checkBox in checkBoxes)
                {
                    checkBox.IsChecked = !allChecked;
                    if (checkBox.Tag != null && Enum.TryParse<QuestionType>(checkBox.Tag.ToString(), out var type))
                    {
                        if (!allChecked)
                        {
                            settings.SelectedQuestionTypes.Add(type);
                        }
                        else
                        {
                            settings.SelectedQuestionTypes.Remove(type);
                        }
                    }
                }
                
                settings.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"切换题目类型选择状态失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Acts only for the radio that became checked and has a numeric Tag, so events from
        /// unchecking a radio are ignored. With no type selected it warns and leaves
        /// QuestionsPerPage unchanged.
        /// </summary>
        private void QuestionCount_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is RadioButton radioButton && radioButton.Tag != null)
                {
                    if (radioButton.IsChecked == true && int.TryParse(radioButton.Tag.ToString(), out int count))
                    {
                        var settings = EnsureSettings();
                        
                        // 确保至少选择了一种题目类型
                        if (!settings.SelectedQuestionTypes.Any())
                        {
                            MessageBox.Show("请至少选择一种题目类型！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        
                        // Order matters: save the new count, resize the grid, then regenerate, so
                        // GenerateQuestions_Click reads the new QuestionsPerPage.
                        settings.QuestionsPerPage = count;
                        settings.Save();
                        
                        // 更新布局
                        UpdateGridLayout(count);
                        
                        // 强制重新生成题目
                        GenerateQuestions_Click(sender, e);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"更新题目数量失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a new page of QuestionsPerPage questions. Each slot picks a type uniformly from
        /// the selected set and asks the generator for a question. The longest
        /// expression-plus-answer length is tracked along the way for font sizing. An empty type
        /// set stops it with a warning before the current page is cleared.
        /// </summary>
        private void GenerateQuestions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = EnsureSettings();
                
                // 确保配置已正确初始化并且至少有一种题目类型被选中
                if (!settings.SelectedQuestionTypes.Any())
                {
                    MessageBox.Show("请至少选择一种题目类型！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Clearing the bound collection removes the old cards. New Question objects are
                // created with their answers in whatever visibility state the generator gives
                // them, and the reveal handlers rely on that starting state.
                _questions.Clear();
                _currentAnswerIndex = 0;
                
                // 清除已生成的题目记录
                _questionGenerator.ClearGeneratedQuestions();

                // The set is copied to a list so a random index can select from it; set order does
                // not matter because the pick is random.
                var selectedTypes = settings.SelectedQuestionTypes.ToList();
                int maxLength = 0;

                for (int i = 0; i < settings.QuestionsPerPage; i++)
                {
                    var type = selectedTypes[_random.Next(selectedTypes.Count)];
                    var question = _questionGenerator.GenerateQuestion(type);
                    
                    // 计算题目的总长度（表达式长度 + 答案长度）
                    int questionLength = question.Expression.Length + question.Answer.Length;
                    maxLength = Math.Max(maxLength, questionLength);
                    
                    _questions.Add(question);
                }
                
                // 先更新布局，确保所有题目都出现在窗口中
                UpdateGridLayout(settings.QuestionsPerPage);
                
                // 然后调整题目块的大小
                AdjustFontSizeForCards(maxLength, settings.QuestionsPerPage);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"生成题目失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Computes one font size for all cards. It estimates a card's size as a fraction of the
        /// window, picks a base size from the longest content, and scales it against a 200x120
        /// reference card. The result goes into each card Border's Tag, and the card minimum height
        /// is set at the same time. Any failure is swallowed, so cards keep their previous size.
        /// </summary>
        private void AdjustFontSizeForCards(int maxLength, int questionCount)
        {
            try
            {
                // 根据窗口大小和题目数量计算合适的字体大小
                double fontSize;
                
                // 获取窗口实际可用宽度和高度
                double availableWidth = this.ActualWidth;
                // The 200 pixels taken off the height reserve room for the title and button rows.
                // For a window shorter than that, availableHeight goes negative and the 0.6 floor
                // below takes over.
                double availableHeight = this.ActualHeight - 200; // 减去标题栏和按钮栏的高度
                
                // 根据不同的题目数量计算每个题目块应占用的空间
                double cardWidth = 0;
                double cardHeight = 0;
                
                // Fractions per layout: 0.7 for one card, then width 0.45 for 2 and 4, 0.32 for 9,
                // 0.24 for 16 and 0.19 for 25. Other counts use the same square-ish grid as
                // UpdateGridLayout at 90% of a cell. Example: 6 questions gives 3 columns and 2
                // rows.
                switch (questionCount)
                {
                    case 1:
                        // 单题模式，充分利用窗口空间
                        cardWidth = availableWidth * 0.7; // 减少宽度占比，确保不会太宽
                        cardHeight = availableHeight * 0.7; // 减少高度占比，确保不会太高
                        break;
                    case 2:
                        cardWidth = availableWidth * 0.45;
                        cardHeight = availableHeight * 0.7;
                        break;
                    case 4:
                        cardWidth = availableWidth * 0.45;
                        cardHeight = availableHeight * 0.45;
                        break;
                    case 9:
                        cardWidth = availableWidth * 0.32;
                        cardHeight = availableHeight * 0.32;
                        break;
                    case 16:
                        cardWidth = availableWidth * 0.24;
                        cardHeight = availableHeight * 0.24;
                        break;
                    case 25:
                        cardWidth = availableWidth * 0.19;
                        cardHeight = availableHeight * 0.19;
                        break;
                    default:
                        int cols = (int)Math.Ceiling(Math.Sqrt(questionCount));
                        int rows = (int)Math.Ceiling((double)questionCount / cols);
                        cardWidth = (availableWidth / cols) * 0.9;
                        cardHeight = (availableHeight / rows) * 0.9;
                        break;
                }
                
                // 根据内容长度确定基础字体大小
                double baseFontSize = 30; // 默认大字体
                
                // Longer content gets a smaller base size: over 15 characters gives 20, 13–15
                // gives 24, 11–12 gives 26, and 10 or fewer gives 30.
                if (maxLength > 15) // 超长内容
                    baseFontSize = 20;
                else if (maxLength > 12) // 很长内容
                    baseFontSize = 24;
                else if (maxLength > 10) // 较长内容
                    baseFontSize = 26;
                else // 普通内容
                    baseFontSize = 30;
                
                // 根据容器大小调整字体
                // 假设一个标准大小的容器能够容纳30号字体
                // 计算当前容器大小与基准容器大小的比例，每个方向的比例不小于0.6
                double scaleFactor = Math.Min(
                    Math.Max(cardWidth / 200, 0.6), // 基准宽度为200
                    Math.Max(cardHeight / 120, 0.6)  // 基准高度为120
                );
                
                // 对于多题模式，进一步缩小缩放系数，确保字体不会过大
                if (questionCount >= 16)
                {
                    // The two reductions stack. At 25 questions the scale is multiplied by 0.81
                    // overall. Example: 1000x800 gives a 190x114 card, scale 0.95 × 0.81 ≈ 0.77,
                    // and a base of 30 gives about 23.1.
                    scaleFactor *= 0.9; // 对于16题及以上，额外缩小10%
                }
                
                if (questionCount >= 25)
                {
                    scaleFactor *= 0.9; // 对于25题，额外缩小10%
                }
                
                // 根据比例调整基础字体大小
                fontSize = Math.Max(14, Math.Min(40, baseFontSize * scaleFactor));

                // 在UI线程上更新字体大小
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    // Runs at Loaded priority so that the item containers for the newly added
                    // questions have been generated by the preceding layout pass. Items without a
                    // container are skipped.
                    try
                    {
                        foreach (var item in QuestionsPanel.ItemContainerGenerator.Items)
                        {
                            if (QuestionsPanel.ItemContainerGenerator.ContainerFromItem(item) is ContentPresenter container)
                            {
                                var border = container.FindVisualChild<Border>();
                                if (border != null)
                                {
                                    // The font size reaches the card only through the Border's
                                    // Tag; nothing here sets a FontSize directly.
                                    border.Tag = fontSize;
                                    AdjustCardMinHeight(border, questionCount);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // 忽略布局更新时的异常
                    }
                }));
            }
            catch (Exception)
            {
                // 忽略字体调整时的异常
            }
        }
        
        /// <summary>
        /// Sets a floor on card height by layout: 120 for 1–2 cards, 80 for 4 or 9, 60 for 16, 50
        /// for 25, and 60 for any other count.
        /// </summary>
        private void AdjustCardMinHeight(Border card, int questionCount)
        {
            try
            {
                // 根据题目数量调整卡片最小高度
                switch (questionCount)
                {
                    case 1:
                    case 2:
                        card.MinHeight = 120;
                        break;
                    case 4:
                    case 9:
                        card.MinHeight = 80;
                        break;
                    case 16:
                        card.MinHeight = 60;
                        break;
                    case 25:
                        card.MinHeight = 50;
                        break;
                    default:
                        card.MinHeight = 60;
                        break;
                }
            }
            catch (Exception)
            {
                // 忽略调整时的异常
            }
        }

        /// <summary>
        /// Reveals the first hidden answer after the leading run of visible ones; when every answer
        /// is already visible, it generates a new page instead. TakeWhile counts only the unbroken
        /// visible prefix. Example: if cards 0 and 2 were opened by clicking, the count is 1 and
        /// card 1 is revealed; the next press counts 3 and reveals card 3.
        /// </summary>
        private void ShowOneAnswer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                // 如果所有答案都显示了，重新生成新题目
                if (_questions.All(q => q.IsAnswerVisible))
                {
                    // Also runs when _questions is empty, because All is true for an empty
                    // collection. The button text is reset to its normal label.
                    GenerateQuestions_Click(sender, e);
                    if (button != null)
                    {
                        button.Content = "显示一个答案";
                    }
                    return;
                }

                var visibleAnswerCount = _questions.TakeWhile(q => q.IsAnswerVisible).Count();
                if (visibleAnswerCount < _questions.Count)
                {
                    _questions[visibleAnswerCount].IsAnswerVisible = true;
                    _currentAnswerIndex = visibleAnswerCount + 1;
                    
                    // 如果是最后一个答案，更新按钮文本
                    if (_questions.All(q => q.IsAnswerVisible) && button != null)
                    {
                        // Once the last hidden answer is shown, the same button becomes the
                        // next-page button, which the all-visible check at the top handles.
                        button.Content = "下一批题目";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"显示答案失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reveals every answer and turns the button into the next-page button. A second press,
        /// with all answers visible, regenerates and restores the label.
        /// </summary>
        private void ShowAllAnswers_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                // 如果所有答案都显示了，重新生成新题目
                if (_questions.All(q => q.IsAnswerVisible))
                {
                    GenerateQuestions_Click(sender, e);
                    if (button != null)
                    {
                        button.Content = "显示所有答案";
                    }
                    return;
                }

                // 显示所有答案
                foreach (var question in _questions)
                {
                    question.IsAnswerVisible = true;
                }
                _currentAnswerIndex = _questions.Count;
                
                // 更新按钮文本
                if (button != null)
                {
                    button.Content = "下一批题目";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"显示所有答案失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clicking a card toggles its answer. Revealing raises _currentAnswerIndex to at least the
        /// card's position plus one, but hiding never lowers it. Example: revealing card 4 (index
        /// 4) while the index is 2 sets it to 5.
        /// </summary>
        private void QuestionCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border)
                {
                    var question = border.DataContext as Question;
                    if (question != null)
                    {
                        question.IsAnswerVisible = !question.IsAnswerVisible;
                        
                        if (question.IsAnswerVisible)
                        {
                            _currentAnswerIndex = Math.Max(_currentAnswerIndex, 
                                _questions.IndexOf(question) + 1);
                        }
                        
                        // 更新显示所有答案按钮的文本
                        bool allAnswersVisible = _questions.All(q => q.IsAnswerVisible);
                        // Keeps the show-all button's label consistent with the cards: it reads as
                        // next-page only while every answer is visible. The show-one button's
                        // label is not updated here.
                        if (ShowAllAnswersButton != null)
                        {
                            ShowAllAnswersButton.Content = allAnswersVisible ? "下一批题目" : "显示所有答案";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"显示答案失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets the UniformGrid rows and columns for the question count and adjusts the panel
        /// margin. It returns early when the panel or its ItemsPanel is not yet available. The grid
        /// lookup is deferred because the UniformGrid is created by the ItemsControl only once it
        /// is laid out. The margin change runs immediately.
        /// </summary>
        private void UpdateGridLayout(int questionCount)
        {
            try
            {
                // 获取主面板
                if (QuestionsPanel?.ItemsPanel == null)
                    return;

                // 确保在UI线程上更新布局
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    try
                    {
                        // 寻找 UniformGrid
                        var panel = QuestionsPanel?.FindVisualChild<UniformGrid>();
                        if (panel != null)
                        {
                            // 根据题目数量设置适合的网格布局
                            switch (questionCount)
                            {
                                case 1:
                                    panel.Columns = 1;
                                    panel.Rows = 1;
                                    break;
                                case 2:
                                    panel.Columns = 2;
                                    panel.Rows = 1;
                                    break;
                                case 4:
                                    panel.Columns = 2;
                                    panel.Rows = 2;
                                    break;
                                case 9:
                                    panel.Columns = 3;
                                    panel.Rows = 3;
                                    break;
                                case 16:
                                    panel.Columns = 4;
                                    panel.Rows = 4;
                                    break;
                                case 25:
                                    panel.Columns = 5;
                                    panel.Rows = 5;
                                    break;
                                default:
                                    // Near-square grid for counts without a preset. Example: 7
                                    // questions gives ceil(√7) = 3 columns and ceil(7/3) = 3 rows,
                                    // leaving two cells empty.
                                    int cols = (int)Math.Ceiling(Math.Sqrt(questionCount));
                                    panel.Columns = cols;
                                    panel.Rows = (int)Math.Ceiling((double)questionCount / cols);
                                    break;
                            }
                            
                            // 立即刷新布局
                            panel.UpdateLayout();
                        }
                    }
                    catch (Exception)
                    {
                        // 忽略布局更新时的异常
                    }
                }));

                // 根据题目数量调整ItemsControl的对齐方式和边距
                AdjustItemsAlignment(questionCount);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"更新布局失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetCardSizeResources(int questionCount)
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => 
                {
                }));
            }
            catch (Exception)
            {
                // 忽略资源修改时的异常
            }
        }
        
        /// <summary>
        /// The panel stretches to fill its container, and the margin shrinks as the card count
        /// grows: 30 for 1–2 cards, 20 for 4, 15 for 9, 10 for 16, 5 for 25 and 10 otherwise.
        /// </summary>
        private void AdjustItemsAlignment(int questionCount)
        {
            try
            {
                // 设置对齐方式和边距
                QuestionsPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                QuestionsPanel.VerticalAlignment = VerticalAlignment.Stretch;
                
                // 特殊处理单卡片和二卡片模式
                switch (questionCount)
                {
                    case 1:
                    case 2:
                        QuestionsPanel.Margin = new Thickness(30);
                        break;
                    case 4:
                        QuestionsPanel.Margin = new Thickness(20);
                        break;
                    case 9:
                        QuestionsPanel.Margin = new Thickness(15);
                        break;
                    case 16:
                        QuestionsPanel.Margin = new Thickness(10);
                        break;
                    case 25:
                        QuestionsPanel.Margin = new Thickness(5);
                        break;
                    default:
                        QuestionsPanel.Margin = new Thickness(10);
                        break;
                }
            }
            catch (Exception)
            {
                // 忽略调整时的异常
            }
        }

        /// <summary>
        /// Bindable flag for one question type. The getter reports false until settings are loaded.
        /// The setter forces loading, adds or removes the type, saves, and notifies bindings.
        /// </summary>
        public bool AdditionWithin100NoCarrySelected
        {
            get => _settings?.SelectedQuestionTypes.Contains(QuestionType.AdditionWithin100NoCarry) ?? false;
            set
            {
                var settings = EnsureSettings();
                if (value)
                    settings.SelectedQuestionTypes.Add(QuestionType.AdditionWithin100NoCarry);
                else
                    settings.SelectedQuestionTypes.Remove(QuestionType.AdditionWithin100NoCarry);
                settings.Save();
                OnPropertyChanged(nameof(AdditionWithin100NoCarrySelected));
            }
        }

        /// <summary>
        /// Same pattern as the addition flag, for the subtraction type.
        /// </summary>
        public bool SubtractionWithin100NoBorrowSelected
        {
            get => _settings?.SelectedQuestionTypes.Contains(QuestionType.SubtractionWithin100NoBorrow) ?? false;
            set
            {
                var settings = EnsureSettings();
                if (value)
                    settings.SelectedQuestionTypes.Add(QuestionType.SubtractionWithin100NoBorrow);
                else
                    settings.SelectedQuestionTypes.Remove(QuestionType.SubtractionWithin100NoBorrow);
                settings.Save();
                OnPropertyChanged(nameof(SubtractionWithin100NoBorrowSelected));
            }
        }

        /// <summary>
        /// Blocks typed text that does not parse as an int. Example: "7" passes; "a" or "." is
        /// marked handled and never reaches the box. Pasted text is not checked here.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !int.TryParse(e.Text, out _);
        }

        /// <summary>
        /// The Enter key in the count box runs the export, the same as the button.
        /// </summary>
        private void ExportQuestionCount_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ExportToExcel_Click(sender, e);
            }
        }

        /// <summary>
        /// Exports a separate random set to a new .xlsx file. The worksheet "练习题" holds the
        /// expressions and "答案" holds each expression followed by its answer, in identical
        /// positions on both sheets. The on-screen questions are not used. Any failure, including
        /// the file being locked, is reported in a message box.
        /// </summary>
        private void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = EnsureSettings();
                
                // 确保至少选择了一种题目类型
                if (!settings.SelectedQuestionTypes.Any())
                {
                    MessageBox.Show("请至少选择一种题目类型！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 获取要导出的题目数量
                int questionCount = 20; // 默认20题
                if (!string.IsNullOrWhiteSpace(ExportQuestionCount.Text) && 
                    int.TryParse(ExportQuestionCount.Text, out int inputCount) && 
                    inputCount > 0)
                {
                    questionCount = inputCount;
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel文件|*.xlsx",
                    Title = "保存Excel文件",
                    FileName = $"数学练习题_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // Disposed at the end of the if block, after SaveAs has written the file.
                    using var package = new ExcelPackage();
                    var worksheet = package.Workbook.Worksheets.Add("练习题");
                    var answerSheet = package.Workbook.Worksheets.Add("答案");

                    // 设置列宽
                    worksheet.Column(1).Width = 30;
                    worksheet.Column(2).Width = 30;
                    answerSheet.Column(1).Width = 30;
                    answerSheet.Column(2).Width = 30;

                    // 添加标题
                    using (var titleRange = worksheet.Cells[1, 1, 1, 2])
                    {
                        titleRange.Merge = true;
                        titleRange.Value = "数学练习题";
                        titleRange.Style.Font.Size = 16;
                        titleRange.Style.Font.Bold = true;
                        titleRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        titleRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    }

                    using (var titleRange = answerSheet.Cells[1, 1, 1, 2])
                    {
                        titleRange.Merge = true;
                        titleRange.Value = "数学练习题答案";
                        titleRange.Style.Font.Size = 16;
                        titleRange.Style.Font.Bold = true;
                        titleRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        titleRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    }

                    // 生成题目
                    var selectedTypes = settings.SelectedQuestionTypes.ToList();
                    var questions = new List<Question>();
                    for (int i = 0; i < questionCount; i++)
                    {
                        var type = selectedTypes[_random.Next(selectedTypes.Count)];
                        var question = _questionGenerator.GenerateQuestion(type);
                        questions.Add(question);
                    }

                    // 填充题目和答案
                    for (int i = 0; i < questions.Count; i++)
                    {
                        // Two questions per row, starting below the merged title row. Example:
                        // index 0 goes to row 2 column 1, index 1 to row 2 column 2, and index 2
                        // to row 3 column 1.
                        int row = i / 2 + 2; // 从第2行开始，每行2个题目
                        int col = i % 2 + 1; // 1或2列

                        // 题目
                        var questionCell = worksheet.Cells[row, col];
                        questionCell.Value = questions[i].Expression;
                        questionCell.Style.Font.Size = 14;
                        questionCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        questionCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        questionCell.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                        questionCell.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                        questionCell.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                        questionCell.Style.Border.Right.Style = ExcelBorderStyle.Thin;

                        // 答案
                        var answerCell = answerSheet.Cells[row, col];
                        // The answer cell puts the expression and the answer text together with
                        // nothing between them, so any separator has to come from the Expression
                        // string itself.
                        answerCell.Value = $"{questions[i].Expression}{questions[i].Answer}";
                        answerCell.Style.Font.Size = 14;
                        answerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        answerCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        answerCell.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                        answerCell.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                        answerCell.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                        answerCell.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    }

                    // 设置行高
                    for (int i = 2; i <= (questions.Count + 1) / 2 + 1; i++)
                    {
                        worksheet.Row(i).Height = 30;
                        answerSheet.Row(i).Height = 30;
                    }

                    // 保存文件
                    package.SaveAs(new FileInfo(saveFileDialog.FileName));
                    MessageBox.Show("Excel文件导出成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出Excel失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
