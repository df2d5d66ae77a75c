/*
 * Builds random arithmetic practice questions by kind, and keeps each returned expression text in
 * a set so later calls avoid repeats until the set is cleared. GenerateQuestion asks
 * CreateQuestion for candidates. CreateQuestion draws operands from ranges built for each kind, or
 * redraws them until a carry, borrow or bound rule holds. It then formats them through Binary or a
 * dedicated builder. Calculate computes the answers and marks an inexact division with -1, which
 * MixedOperations' retry loop rejects.
 */
using System;
using System.Collections.Generic;

namespace MathPractice.Models
{
    public class QuestionGenerator
    {
        // 找不到未出过的题目时最多尝试的次数，之后允许重复
        private const int MaxTries = 100;

        private readonly Random _random = new Random();
        /// <summary>
        /// Shared by all question kinds and keyed by the full expression text; GenerateQuestion
        /// adds to it and ClearGeneratedQuestions empties it.
        /// </summary>
        private readonly HashSet<string> _generatedQuestions = new HashSet<string>();

        public void ClearGeneratedQuestions()
        {
            _generatedQuestions.Clear();
        }

        public Question GenerateQuestion(QuestionType type)
        {
            var question = CreateQuestion(type);
            // At most MaxTries candidates are drawn in all: the first plus 99 retries. If every
            // candidate was already used, the last one is returned anyway, so an exhausted kind
            // repeats rather than looping forever.
            for (int i = 1; i < MaxTries && _generatedQuestions.Contains(question.Expression); i++)
            {
                question = CreateQuestion(type);
            }
            _generatedQuestions.Add(question.Expression);
            return question;
        }

        /// <summary>
        /// In every case Next's min stays at or below its max for each value the first draw can
        /// take, since Random.Next throws otherwise.
        /// </summary>
        private Question CreateQuestion(QuestionType type)
        {
            int a, b;
            switch (type)
            {
                case QuestionType.AdditionWithin10:
                    a = Next(1, 9);
                    // b is at most 10 - a, so the sum never passes 10; for example, a = 7 allows b
                    // in 1..3.
                    return Binary(a, '+', Next(1, 10 - a));
                case QuestionType.SubtractionWithin10:
                    a = Next(1, 10);
                    return Binary(a, '-', Next(1, a));
                case QuestionType.AdditionWithin20NoCarry:
                    a = Next(10, 18);
                    // b stays within 9 minus a's ones digit, so the ones column cannot carry; for
                    // example, a = 13 allows b in 1..6, giving sums up to 19.
                    return Binary(a, '+', Next(1, 9 - a % 10));
                case QuestionType.AdditionWithin20WithCarry:
                    a = Next(2, 9);
                    // b starts at 10 - a, so the ones always carry; for example, a = 6 gives b in
                    // 4..9.
                    return Binary(a, '+', Next(10 - a, 9));
                case QuestionType.SubtractionWithin20NoBorrow:
                    a = Next(11, 19);
                    // b never exceeds a's ones digit; for example, 17 allows 1..7.
                    return Binary(a, '-', Next(1, a % 10));
                case QuestionType.SubtractionWithin20WithBorrow:
                    a = Next(11, 18);
                    // b is above a's ones digit, which forces a borrow. a stops at 18 so that a %
                    // 10 + 1..9 is never empty; for example, 13 allows 4..9.
                    return Binary(a, '-', Next(a % 10 + 1, 9));
                case QuestionType.AdditionWithin100NoCarry:
                    // Both numbers are redrawn until the ones digits sum to 9 or less; for
                    // example, 47 + 32 is kept and 47 + 35 is redrawn.
                    do
                    {
                        a = Next(10, 98);
                        b = Next(1, 99 - a);
                    }
                    while (a % 10 + b % 10 > 9);
                    return Binary(a, '+', b);
                case QuestionType.AdditionWithin100WithCarry:
                    // The pair is kept only when the ones digits carry. For example, 47 + 6 (7 + 6
                    // = 13) is kept, while a = 90 always leads to a redraw because b ≤ 10 keeps
                    // the ones sum below 10.
                    do
                    {
                        a = Next(10, 99);
                        b = Next(1, 100 - a);
                    }
                    while (a % 10 + b % 10 < 10);
                    return Binary(a, '+', b);
                case QuestionType.SubtractionWithin100NoBorrow:
                    // For example, 58 - 23 passes and 52 - 7 is redrawn; with a = 10 only b = 10
                    // passes.
                    do
                    {
                        a = Next(10, 99);
                        b = Next(1, a);
                    }
                    while (a % 10 < b % 10);
                    return Binary(a, '-', b);
                case QuestionType.SubtractionWithin100WithBorrow:
                    // b's ones digit must exceed a's, as in 52 - 7 or 100 - 37.
                    do
                    {
                        a = Next(11, 100);
                        b = Next(1, a);
                    }
                    while (a % 10 >= b % 10);
                    return Binary(a, '-', b);
                case QuestionType.MixedAdditionSubtractionWithin20:
                    return AdditionSubtractionChain(20);
                case QuestionType.MixedAdditionSubtractionWithin100:
                    return AdditionSubtractionChain(100);
                case QuestionType.MultiplicationTable:
                    return Binary(Next(1, 9), '×', Next(1, 9));
                case QuestionType.DivisionTable:
                    b = Next(1, 9);
                    // The dividend is the divisor times a quotient in 1..9, so the division is
                    // exact and the answer is that quotient.
                    return Binary(b * Next(1, 9), '÷', b);
                case QuestionType.DivisionWithRemainder:
                    {
                        b = Next(2, 9);
                        int quotient = Next(1, 9);
                        int remainder = Next(1, b - 1);
                        return new Question
                        {
                            Expression = $"{b * quotient + remainder} ÷ {b} = ",
                            Answer = $"{quotient}……{remainder}"
                        };
                    }
                case QuestionType.MultiplicationTwoDigitByOneDigit:
                    return Binary(Next(10, 99), '×', Next(2, 9));
                case QuestionType.MultiplicationThreeDigitByOneDigit:
                    return Binary(Next(100, 999), '×', Next(2, 9));
                case QuestionType.MultiplicationTwoDigitByTwoDigit:
                    return Binary(Next(10, 99), '×', Next(10, 99));
                case QuestionType.DivisionTwoDigitByOneDigit:
                    b = Next(2, 9);
                    // The quotient runs from ceil(10 / b) to floor(99 / b), so the dividend has
                    // two digits; for example, b = 7 gives quotients 2..14 and dividends 14..98.
                    return Binary(b * Next((10 + b - 1) / b, 99 / b), '÷', b);
                case QuestionType.DivisionThreeDigitByOneDigit:
                    b = Next(2, 9);
                    // Same bounds for three digits: b = 7 gives quotients 15..142 and dividends
                    // 105..994.
                    return Binary(b * Next((100 + b - 1) / b, 999 / b), '÷', b);
                case QuestionType.AdditionWithin1000:
                    a = Next(100, 999);
                    return Binary(a, '+', Next(1, 1000 - a));
                case QuestionType.SubtractionWithin1000:
                    a = Next(100, 1000);
                    return Binary(a, '-', Next(1, a));
                case QuestionType.MixedOperations:
                    return MixedOperations();
                case QuestionType.FillInTheBlank:
                    return FillInTheBlank();
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        // 含两端的随机整数
        private int Next(int min, int max)
        {
            return _random.Next(min, max + 1);
        }

        private static Question Binary(int a, char op, int b)
        {
            return new Question
            {
                Expression = $"{a} {op} {b} = ",
                Answer = Calculate(a, op, b).ToString()
            };
        }

        // 除不尽时返回-1，由调用方重新出题
        private static int Calculate(int a, char op, int b)
        {
            // Any operator other than +, - and × is handled as division; every caller draws the
            // divisor from 1 upward.
            return op switch
            {
                '+' => a + b,
                '-' => a - b,
                '×' => a * b,
                _ => a % b == 0 ? a / b : -1
            };
        }

        private char AdditionOrSubtraction()
        {
            return _random.Next(2) == 0 ? '+' : '-';
        }

        // 连加连减：每一步的结果都在0到max之间
        private Question AdditionSubtractionChain(int max)
        {
            int a, b, c, step, result;
            char op1, op2;
            // All five choices are redrawn until both the intermediate and the final result lie in
            // 0..max; with max 20, 15 + 9 - 7 is rejected because 24 is over 20.
            do
            {
                a = Next(1, max);
                b = Next(1, max);
                c = Next(1, max);
                op1 = AdditionOrSubtraction();
                op2 = AdditionOrSubtraction();
                step = Calculate(a, op1, b);
                result = Calculate(step, op2, c);
            }
            while (step < 0 || step > max || result < 0 || result > max);

            return new Question
            {
                Expression = $"{a} {op1} {b} {op2} {c} = ",
                Answer = result.ToString()
            };
        }

        // 四则混合运算：一个加减号和一个乘除号，先算加减时加括号，每一步的结果都在0到100之间
        private Question MixedOperations()
        {
            int a, b, c, step, result;
            // The operators and the bracket choice are fixed before the loop; only the numbers are
            // redrawn.
            char op1 = AdditionOrSubtraction();
            char op2 = _random.Next(2) == 0 ? '×' : '÷';
            bool bracket = _random.Next(2) == 0;
            do
            {
                a = Next(1, 100);
                // Without brackets, b op2 c is computed first and then combined with a, as in 30 +
                // 7 × 6: step 42, result 72.
                b = Next(1, bracket ? 100 : 20);
                c = Next(2, 9);
                // An inexact division yields -1, which fails the range check and forces a redraw:
                // (50 - 14) ÷ 4 gives 36 then 9, while (50 - 13) ÷ 4 is redrawn.
                step = bracket ? Calculate(a, op1, b) : Calculate(b, op2, c);
                result = bracket ? Calculate(step, op2, c) : Calculate(a, op1, step);
            }
            while (step < 0 || step > 100 || result < 0 || result > 100);

            return new Question
            {
                Expression = bracket ? $"({a} {op1} {b}) {op2} {c} = " : $"{a} {op1} {b} {op2} {c} = ",
                Answer = result.ToString()
            };
        }

        // 填空题：100以内加减法，把其中一个数换成括号
        private Question FillInTheBlank()
        {
            char op = AdditionOrSubtraction();
            int a = Next(1, 99);
            int b = op == '+' ? Next(1, 100 - a) : Next(1, a);
            int result = Calculate(a, op, b);
            bool blankFirst = _random.Next(2) == 0;
            // The answer is whichever number was hidden; for example, a = 7, b = 5, '+' with the
            // blank first gives "(  ) + 5 = 12，(  ) = " with answer 7.
            return new Question
            {
                Expression = blankFirst ? $"(  ) {op} {b} = {result}，(  ) = " : $"{a} {op} (  ) = {result}，(  ) = ",
                Answer = (blankFirst ? a : b).ToString()
            };
        }
    }
}
