/*
 * Evaluates the expression by recursive descent: EvaluateExpression creates a Parser that keeps
 * one cursor over the text, and each grammar level calls the next tighter one. ParseExpression
 * handles + and -, ParseTerm handles * / %, ParseUnary handles signs, ParsePower handles ^, and
 * ParsePrimary reads parentheses, numbers and names. Every failure is raised as a FormatException
 * and turned into the error text at the top level. After parsing, the caller checks that the whole
 * text was consumed.
 */
using System.Globalization;

namespace TELVIBEX.Common.Evaluator;

/// <summary>
/// Evaluates the arithmetic typed after "=" in value boxes, e.g. "10/3", "2*(4+1)^2" or
/// "sqrt(2)*25.4". Numbers use the invariant culture. Operators: + - * / % ^ (power, right
/// associative, binding tighter than a leading sign: -2^2 is -4) and parentheses. Names: pi, e
/// and the functions sqrt, abs, sin, cos, tan, asin, acos, atan (angles in degrees), round, floor,
/// ceil, min and max.
/// </summary>
public static class Evaluator
{
    /// <summary>
    /// The value of the expression, or null with a description in <paramref name="error"/> when
    /// the text is not a well-formed expression or its result is not a finite number.
    /// </summary>
    public static double? EvaluateExpression(string expression, out string? error)
    {
        // On success the error stays null; only a failed evaluation sets it.
        error = null;
        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "The expression is empty.";
            return null;
        }
        try
        {
            var parser = new Parser(expression);
            // ParseExpression stops at the first character it cannot use, so "2 3" returns 2 with
            // the cursor on '3'. The end check below then reports "Unexpected '3' at position 3."
            double value = parser.ParseExpression();
            parser.SkipSpaces();
            if (!parser.AtEnd)
                throw new FormatException($"Unexpected '{parser.Current}' at position {parser.Position + 1}.");
            // Division by zero does not throw for doubles ("1/0" gives infinity), and "sqrt(-1)"
            // gives NaN. Both are refused here.
            if (!double.IsFinite(value))
                throw new FormatException("The result is not a finite number.");
            return value;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return null;
        }
    }

    private sealed class Parser
    {
        private readonly string _Text;
        /// <summary>
        /// The index of the next unread character. Every parse method reads and advances it, and
        /// only ParseNumber moves it back.
        /// </summary>
        private int _Pos;

        public Parser(string text) => _Text = text;

        public bool AtEnd => _Pos >= _Text.Length;
        public char Current => _Text[_Pos];
        public int Position => _Pos;

        public void SkipSpaces()
        {
            while (!AtEnd && char.IsWhiteSpace(Current))
                _Pos++;
        }

        /// <summary>
        /// Skips whitespace before testing, so the callers never skip spaces themselves.
        /// </summary>
        private bool Accept(char c)
        {
            SkipSpaces();
            if (!AtEnd && Current == c)
            {
                _Pos++;
                return true;
            }
            return false;
        }

        private void Expect(char c)
        {
            if (!Accept(c))
                throw new FormatException(AtEnd
                    ? $"'{c}' expected at the end."
                    : $"'{c}' expected at position {_Pos + 1}.");
        }

        public double ParseExpression()
        {
            double value = ParseTerm();
            while (true)
            {
                // The loop makes + and - left associative: "10-3-2" is (10-3)-2 = 5.
                if (Accept('+')) value += ParseTerm();
                else if (Accept('-')) value -= ParseTerm();
                else return value;
            }
        }

        private double ParseTerm()
        {
            double value = ParseUnary();
            while (true)
            {
                if (Accept('*')) value *= ParseUnary();
                else if (Accept('/')) value /= ParseUnary();
                else if (Accept('%')) value %= ParseUnary();
                else return value;
            }
        }

        private double ParseUnary()
        {
            // A sign applies to a whole ParseUnary, so "--2" is 2. Because ^ is parsed below this
            // level, "-2^2" is -(2^2) = -4.
            if (Accept('-')) return -ParseUnary();
            if (Accept('+')) return ParseUnary();
            return ParsePower();
        }

        /// <summary>
        /// The exponent goes through ParseUnary, which reaches ParsePower again, so "2^3^2" is
        /// 2^(3^2) = 512.
        /// </summary>
        private double ParsePower()
        {
            double value = ParsePrimary();
            // The exponent may carry its own sign and chains to the right: 2^-1, 2^3^2.
            return Accept('^') ? Math.Pow(value, ParseUnary()) : value;
        }

        private double ParsePrimary()
        {
            SkipSpaces();
            if (AtEnd)
                throw new FormatException("The expression ends too early.");
            if (Accept('('))
            {
                double inner = ParseExpression();
                Expect(')');
                return inner;
            }
            char c = Current;
            // A leading '.' starts a number, so ".5" is 0.5. "1.2.3" is read as one token and
            // fails TryParse with "'1.2.3' is not a number."
            if (char.IsDigit(c) || c == '.')
                return ParseNumber();
            if (char.IsLetter(c))
                return ParseName();
            throw new FormatException($"Unexpected '{c}' at position {_Pos + 1}.");
        }

        private double ParseNumber()
        {
            int start = _Pos;
            while (!AtEnd && (char.IsDigit(Current) || Current == '.'))
                _Pos++;
            // An exponent is taken only when digits follow it, so "2e" is not read as a number.
            if (!AtEnd && (Current == 'e' || Current == 'E'))
            {
                // The mark keeps the position of the 'e' so it can be restored when no digits
                // follow. For "2e" the token is "2", and the top level then reports the 'e' as
                // unexpected at position 2.
                int mark = _Pos++;
                if (!AtEnd && (Current == '+' || Current == '-'))
                    _Pos++;
                if (!AtEnd && char.IsDigit(Current))
                {
                    while (!AtEnd && char.IsDigit(Current))
                        _Pos++;
                }
                else
                {
                    _Pos = mark;
                }
            }
            string token = _Text.Substring(start, _Pos - start);
            // No sign is allowed here because signs are handled by ParseUnary. The invariant
            // culture means ',' is never a decimal separator.
            if (!double.TryParse(token, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture, out double value))
                throw new FormatException($"'{token}' is not a number.");
            return value;
        }

        private double ParseName()
        {
            int start = _Pos;
            // Letters and digits after the first letter belong to the name, so "atan2" is read as
            // one unknown name.
            while (!AtEnd && char.IsLetterOrDigit(Current))
                _Pos++;
            // The name is lowercased, so "PI" and "Sqrt" are accepted.
            string name = _Text.Substring(start, _Pos - start).ToLowerInvariant();
            // Only pi and e may stand without parentheses; any other name must be followed by '('.
            switch (name)
            {
                case "pi": return Math.PI;
                case "e": return Math.E;
            }
            var args = new List<double>();
            Expect('(');
            // Empty parentheses give no arguments. One then reports "takes one argument", and min
            // and max need at least one.
            if (!Accept(')'))
            {
                do { args.Add(ParseExpression()); } while (Accept(','));
                Expect(')');
            }
            // The arguments are parsed before the name is checked, so "foo(1" reports the missing
            // ')' rather than the unknown function.
            return name switch
            {
                "sqrt" => One(args, name, Math.Sqrt),
                "abs" => One(args, name, Math.Abs),
                "sin" => One(args, name, a => Math.Sin(a * Math.PI / 180.0)),
                "cos" => One(args, name, a => Math.Cos(a * Math.PI / 180.0)),
                "tan" => One(args, name, a => Math.Tan(a * Math.PI / 180.0)),
                "asin" => One(args, name, a => Math.Asin(a) * 180.0 / Math.PI),
                "acos" => One(args, name, a => Math.Acos(a) * 180.0 / Math.PI),
                "atan" => One(args, name, a => Math.Atan(a) * 180.0 / Math.PI),
                "round" => One(args, name, a => Math.Round(a, MidpointRounding.AwayFromZero)),
                "floor" => One(args, name, Math.Floor),
                "ceil" => One(args, name, Math.Ceiling),
                "min" => args.Count > 0 ? args.Min() : throw new FormatException("min needs at least one argument."),
                "max" => args.Count > 0 ? args.Max() : throw new FormatException("max needs at least one argument."),
                _ => throw new FormatException($"Unknown function '{name}'."),
            };
        }

        /// <summary>
        /// Enforces exactly one argument for every single-argument function.
        /// </summary>
        private static double One(List<double> args, string name, Func<double, double> function) =>
            args.Count == 1 ? function(args[0]) : throw new FormatException($"{name} takes one argument.");
    }
}
