/*
 * Checks QuestionGenerator by parsing its output. For each question kind, 300 questions are
 * re-evaluated with a small precedence-aware parser, compared with the stated answer, and matched
 * against a rule for that kind covering operand ranges, operators, carries or borrows, and
 * intermediate results. A second test checks that the repeat-avoidance set yields distinct
 * expressions, stops retrying quickly once exhausted, and resets on clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using MathPractice.Models;
using Xunit;

namespace MathPractice.Tests
{
    public class QuestionGeneratorTests
    {
        [Fact]
        public void EveryTypeGivesItsAnswerWithinItsRule()
        {
            foreach (var type in Enum.GetValues<QuestionType>())
            {
                // A fresh generator for each kind; kinds with fewer than 300 possible expressions,
                // such as AdditionWithin10, exhaust the set and repeat, which the rules allow.
                var generator = new QuestionGenerator();
                for (int i = 0; i < 300; i++)
                {
                    var question = generator.GenerateQuestion(type);
                    string text = question.Expression + question.Answer;
                    Assert.EndsWith("= ", question.Expression);

                    // 填空题把答案填回括号再核对等式，有余数的除法核对被除数，其余题目计算等号左边
                    string left = question.Expression.Split(" = ")[0];
                    int value;
                    if (type == QuestionType.FillInTheBlank)
                    {
                        left = left.Replace("(  )", question.Answer);
                        // Splitting on " = " yields three parts here; the middle one, "12，(  )",
                        // is cut at the full-width comma, so "(  ) + 5 = 12，(  ) = " with answer 7
                        // checks 7 + 5 against 12.
                        value = int.Parse(question.Expression.Split(" = ")[1].Split('，')[0]);
                    }
                    else if (type != QuestionType.DivisionWithRemainder)
                    {
                        value = int.Parse(question.Answer);
                    }
                    else
                    {
                        var parts = question.Answer.Split("……").Select(int.Parse).ToArray();
                        var operands = left.Split(" ÷ ").Select(int.Parse).ToArray();
                        // Rebuilds the dividend as divisor × quotient + remainder, for example 7 ×
                        // 4 + 3 = 31, and requires 1 ≤ remainder < divisor.
                        Assert.True(operands[1] >= 2 && operands[1] <= 9 && parts[0] >= 1 && parts[0] <= 9
                            && parts[1] >= 1 && parts[1] < operands[1] && operands[0] == operands[1] * parts[0] + parts[1], text);
                        continue;
                    }

                    var steps = new List<int>();
                    // steps collects each intermediate result in evaluation order, for the
                    // mixed-kind rules below.
                    Assert.True(Evaluate(left, steps) == value, text);
                    // n holds the left side's numbers in order and ops its operator signs joined
                    // together; "(50 - 14) ÷ 4" gives [50, 14, 4] and "-÷".
                    var n = Regex.Matches(left, @"\d+").Select(m => int.Parse(m.Value)).ToArray();
                    string ops = string.Concat(Regex.Matches(left, "[-+×÷]").Select(m => m.Value));
                    // The ones digits of the first and last number, which are the two operands in
                    // two-operand questions; 47 + 6 gives 13, meaning a carry.
                    int ones = n[0] % 10 + n[^1] % 10;
                    // The default arm makes any kind without a rule fail.
                    bool ok = type switch
                    {
                        QuestionType.AdditionWithin10 => ops == "+" && value <= 10,
                        QuestionType.SubtractionWithin10 => ops == "-" && n[0] <= 10 && value >= 0,
                        QuestionType.AdditionWithin20NoCarry => ops == "+" && n.Max() >= 10 && n.Max() <= 19 && n.Min() >= 1 && n.Min() <= 9 && ones <= 9,
                        QuestionType.AdditionWithin20WithCarry => ops == "+" && ones >= 10 && value <= 20,
                        QuestionType.SubtractionWithin20NoBorrow => ops == "-" && n[0] >= 10 && n[0] <= 20 && n[0] % 10 >= n[1] % 10 && value >= 0,
                        QuestionType.SubtractionWithin20WithBorrow => ops == "-" && n[0] >= 11 && n[0] <= 20 && n[0] % 10 < n[1] % 10 && value >= 0,
                        QuestionType.AdditionWithin100NoCarry => ops == "+" && n.Max() >= 10 && ones <= 9 && value <= 99,
                        QuestionType.AdditionWithin100WithCarry => ops == "+" && n.Max() >= 10 && ones >= 10 && value <= 100,
                        QuestionType.SubtractionWithin100NoBorrow => ops == "-" && n[0] >= 10 && n[0] <= 99 && n[0] % 10 >= n[1] % 10 && value >= 0,
                        QuestionType.SubtractionWithin100WithBorrow => ops == "-" && n[0] <= 100 && n[0] % 10 < n[1] % 10 && value >= 0,
                        QuestionType.MixedAdditionSubtractionWithin20 => Regex.IsMatch(ops, "^[-+]{2}$") && steps.All(s => s >= 0 && s <= 20),
                        QuestionType.MixedAdditionSubtractionWithin100 => Regex.IsMatch(ops, "^[-+]{2}$") && steps.All(s => s >= 0 && s <= 100),
                        QuestionType.MultiplicationTable => ops == "×" && n.All(x => x >= 1 && x <= 9),
                        QuestionType.DivisionTable => ops == "÷" && n[1] >= 1 && n[1] <= 9 && value >= 1 && value <= 9,
                        QuestionType.MultiplicationTwoDigitByOneDigit => ops == "×" && n[0] >= 10 && n[0] <= 99 && n[1] >= 2 && n[1] <= 9,
                        QuestionType.MultiplicationThreeDigitByOneDigit => ops == "×" && n[0] >= 100 && n[0] <= 999 && n[1] >= 2 && n[1] <= 9,
                        QuestionType.MultiplicationTwoDigitByTwoDigit => ops == "×" && n.All(x => x >= 10 && x <= 99),
                        QuestionType.DivisionTwoDigitByOneDigit => ops == "÷" && n[0] >= 10 && n[0] <= 99 && n[1] >= 2 && n[1] <= 9,
                        QuestionType.DivisionThreeDigitByOneDigit => ops == "÷" && n[0] >= 100 && n[0] <= 999 && n[1] >= 2 && n[1] <= 9,
                        QuestionType.AdditionWithin1000 => ops == "+" && n.Max() >= 100 && value <= 1000,
                        QuestionType.SubtractionWithin1000 => ops == "-" && n[0] >= 100 && n[0] <= 1000 && value >= 0,
                        QuestionType.MixedOperations => Regex.IsMatch(ops, "^([-+][×÷]|[×÷][-+])$") && steps.All(s => s >= 0 && s <= 100),
                        QuestionType.FillInTheBlank => question.Expression.EndsWith("，(  ) = ") && Regex.IsMatch(ops, "^[-+]$") && n.All(x => x <= 100) && value >= 0 && value <= 100,
                        _ => false
                    };
                    Assert.True(ok, $"{type}: {text}");
                }
            }
        }

        [Fact]
        public void NoExpressionRepeatsUntilCleared()
        {
            var generator = new QuestionGenerator();
            // AdditionWithin10 has 45 possible expressions (9 + 8 + … + 1 for a = 1..9), so each
            // of the 30 calls still has unused ones to find.
            var first = Enumerable.Range(0, 30).Select(_ => generator.GenerateQuestion(QuestionType.AdditionWithin10).Expression).ToList();
            Assert.Equal(30, first.Distinct().Count());

            // 10以内加法远少于200道，用完后也要很快返回
            var watch = Stopwatch.StartNew();
            // Calls after the 45 expressions are used up run all 100 attempts; the time limit
            // checks that the cap ends each call.
            for (int i = 0; i < 200; i++)
            {
                generator.GenerateQuestion(QuestionType.AdditionWithin10);
            }
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));

            generator.ClearGeneratedQuestions();
            var second = Enumerable.Range(0, 30).Select(_ => generator.GenerateQuestion(QuestionType.AdditionWithin10).Expression).ToList();
            Assert.Equal(30, second.Distinct().Count());
            // Two sets of 30 distinct expressions out of 45 must share at least 15, so this
            // overlap is certain once clearing empties the set.
            Assert.NotEmpty(first.Intersect(second));
        }

        // 按先乘除后加减、括号优先计算，记录每一步的结果；除不尽时失败
        private static int Evaluate(string expression, List<int> steps)
        {
            // Tokens are whole numbers or single non-space characters; "(50 - 14) ÷ 4" becomes
            // "(", "50", "-", "14", ")", "÷", "4".
            var tokens = Regex.Matches(expression, @"\d+|\S").Select(m => m.Value).ToList();
            int position = 0;

            // The three local functions share tokens and position: Sum handles + and -, Product
            // handles × and ÷, and Factor reads a number or a bracketed Sum, which gives × and ÷
            // the higher precedence.
            int Factor()
            {
                if (tokens[position] != "(")
                {
                    return int.Parse(tokens[position++]);
                }
                position++;
                int inner = Sum();
                // Steps over the closing bracket without checking it.
                position++;
                return inner;
            }

            int Product()
            {
                int result = Factor();
                while (position < tokens.Count && (tokens[position] == "×" || tokens[position] == "÷"))
                {
                    string op = tokens[position++];
                    int right = Factor();
                    Assert.True(op == "×" || result % right == 0, expression);
                    result = op == "×" ? result * right : result / right;
                    // Recorded after each operator is applied, so (50 - 14) ÷ 4 records 36 then 9.
                    steps.Add(result);
                }
                return result;
            }

            int Sum()
            {
                int result = Product();
                while (position < tokens.Count && (tokens[position] == "+" || tokens[position] == "-"))
                {
                    string op = tokens[position++];
                    int right = Product();
                    result = op == "+" ? result + right : result - right;
                    steps.Add(result);
                }
                return result;
            }

            return Sum();
        }
    }
}
