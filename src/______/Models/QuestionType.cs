/*
 * Lists the question kinds; QuestionGenerator handles each of them and throws
 * ArgumentOutOfRangeException for any other value, and the generator test walks every member.
 */
namespace MathPractice.Models
{
    // 题目类型，名称与MainWindow.xaml中复选框的Tag一致
    public enum QuestionType
    {
        /// <summary>
        /// UserSettings serializes with default JsonSerializer options, which write enum members as
        /// numbers, so inserting or reordering members changes what saved settings mean.
        /// </summary>
        AdditionWithin10,
        SubtractionWithin10,
        AdditionWithin20NoCarry,
        AdditionWithin20WithCarry,
        SubtractionWithin20NoBorrow,
        SubtractionWithin20WithBorrow,
        AdditionWithin100NoCarry,
        AdditionWithin100WithCarry,
        SubtractionWithin100NoBorrow,
        SubtractionWithin100WithBorrow,
        MixedAdditionSubtractionWithin20,
        MixedAdditionSubtractionWithin100,
        MultiplicationTable,
        DivisionTable,
        DivisionWithRemainder,
        MultiplicationTwoDigitByOneDigit,
        MultiplicationThreeDigitByOneDigit,
        MultiplicationTwoDigitByTwoDigit,
        DivisionTwoDigitByOneDigit,
        DivisionThreeDigitByOneDigit,
        AdditionWithin1000,
        SubtractionWithin1000,
        MixedOperations,
        FillInTheBlank
    }
}
