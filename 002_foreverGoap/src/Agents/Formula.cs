/*
 * Parses a text expression once into a tree of nodes and evaluates that tree against a host
 * context as often as needed. Parse hands the text to a recursive-descent Parser whose methods run
 * from lowest to highest precedence (ternary, ||, &&, comparison, additive, multiplicative, unary,
 * primary), each calling the next for its operands, and ExpectEnd rejects any trailing text.
 * Evaluate walks the tree recursively over doubles, where nonzero means true and logical or
 * comparison operators yield 1 or 0. Bare names and calls to non-built-in functions are resolved
 * through IFormulaContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace forever.Goap.Agents
{
    public sealed class Formula
    {
        private enum NodeKind
        {
            Number,
            Identifier,
            Call,
            Unary,
            Binary,
            Ternary,
        }

        /// <summary>
        /// Shared result for blank input; its Text is "0", so a formula parsed from whitespace does
        /// not keep the original text.
        /// </summary>
        public static readonly Formula Zero = new Formula("0", new Node { Kind = NodeKind.Number, Value = 0 });

        /// <summary>
        /// One class for every node kind: Number uses Value, Identifier and Call use Name, Unary
        /// and Binary use Op, and Unary, Binary, Ternary and Call use Children.
        /// </summary>
        private sealed class Node
        {
            public NodeKind Kind;
            public double Value;
            public string Name = "";
            public string Op = "";
            public Node[] Children = Array.Empty<Node>();
        }

        private readonly Node root;

        public string Text { get; }

        private Formula(string text, Node root) { Text = text; this.root = root; }

        // An empty string evaluates to zero.
        public static Formula Parse(string text)
        {
            // Whitespace-only text counts as blank here too, and the parser is never built for it.
            if (string.IsNullOrWhiteSpace(text))
                return Zero;
            var p = new Parser(text);
            var node = p.ParseExpression();
            // Without this check, text such as "1 2" would parse as 1 and silently drop the rest.
            p.ExpectEnd();
            return new Formula(text, node);
        }

        public double Evaluate(IFormulaContext context) => Eval(root, context);

        public override string ToString() => Text;

        // Short-circuits || and &&.
        private static double Eval(Node n, IFormulaContext ctx)
        {
            switch (n.Kind)
            {
                case NodeKind.Number:
                    return n.Value;
                case NodeKind.Identifier:
                    return ctx.Identifier(n.Name);
                case NodeKind.Unary:
                {
                    var v = Eval(n.Children[0], ctx);
                    // Negation maps 0 to 1 and any nonzero value to 0, so !2.5 gives 0; any other
                    // unary op is arithmetic minus.
                    return n.Op == "!" ? (v == 0 ? 1 : 0) : -v;
                }
                case NodeKind.Ternary:
                    // Only the chosen branch is evaluated, so the other branch never calls into
                    // the context.
                    return Eval(n.Children[0], ctx) != 0
                        ? Eval(n.Children[1], ctx)
                        : Eval(n.Children[2], ctx);
                case NodeKind.Binary:
                    switch (n.Op)
                    {
                        case "&&": return Eval(n.Children[0], ctx) != 0 && Eval(n.Children[1], ctx) != 0 ? 1 : 0;
                        case "||": return Eval(n.Children[0], ctx) != 0 || Eval(n.Children[1], ctx) != 0 ? 1 : 0;
                    }
                    // Both operands are evaluated left to right before the operator is chosen, so
                    // context calls in each side always run.
                    var a = Eval(n.Children[0], ctx);
                    var b = Eval(n.Children[1], ctx);
                    switch (n.Op)
                    {
                        case "+": return a + b;
                        case "-": return a - b;
                        case "*": return a * b;
                        // Division by zero yields 0 instead of infinity or NaN.
                        case "/": return b != 0 ? a / b : 0;
                        case "<": return a < b ? 1 : 0;
                        case "<=": return a <= b ? 1 : 0;
                        case ">": return a > b ? 1 : 0;
                        case ">=": return a >= b ? 1 : 0;
                        // Equality allows a tolerance of 1e-9, so 0.1 + 0.2 == 0.3 gives 1 even
                        // though the doubles differ slightly.
                        case "==": return Math.Abs(a - b) < 1e-9 ? 1 : 0;
                        case "!=": return Math.Abs(a - b) >= 1e-9 ? 1 : 0;
                    }
                    throw new InvalidOperationException("Unknown operator " + n.Op);
                case NodeKind.Call:
                    return Call(n, ctx);
            }
            // Reached only for a kind not handled above; every kind the parser builds returns
            // earlier.
            return 0;
        }

        private static double Call(Node n, IFormulaContext ctx)
        {
            // Built-in names match in any case, such as SUM or Min, but the host below receives
            // the name as written.
            switch (n.Name.ToLowerInvariant())
            {
                case "sum":
                {
                    var total = 0.0;
                    foreach (var c in n.Children) total += Eval(c, ctx);
                    return total;
                }
                case "min":
                {
                    var best = double.MaxValue;
                    foreach (var c in n.Children) best = Math.Min(best, Eval(c, ctx));
                    // The sentinel start value is returned as 0 when there are no arguments; with
                    // arguments, min(3, -1) gives -1.
                    return n.Children.Length == 0 ? 0 : best;
                }
                case "max":
                {
                    // double.MinValue is the most negative double, so any argument replaces it.
                    var best = double.MinValue;
                    foreach (var c in n.Children) best = Math.Max(best, Eval(c, ctx));
                    return n.Children.Length == 0 ? 0 : best;
                }
                case "ceil":
                    // Only the first argument is used; extra arguments are parsed but never
                    // evaluated.
                    return n.Children.Length == 0 ? 0 : Math.Ceiling(Eval(n.Children[0], ctx));
                case "floor":
                    return n.Children.Length == 0 ? 0 : Math.Floor(Eval(n.Children[0], ctx));
                case "abs":
                    return n.Children.Length == 0 ? 0 : Math.Abs(Eval(n.Children[0], ctx));
            }

            // Other functions get the first argument's bare name, if any, as a kind tag for the
            // host to interpret.
            var countKind = n.Children.Length > 0 && n.Children[0].Kind == NodeKind.Identifier
                ? n.Children[0].Name
                : "";
            // A null answer from the host becomes 0, and the call's arguments are never evaluated,
            // so count(enemy) passes "enemy" while count(2) passes "".
            return ctx.Function(n.Name, countKind) ?? 0;
        }

        private sealed class Parser
        {
            private readonly string text;
            /// <summary>
            /// Index of the next unread character; every token check advances it past leading
            /// whitespace first.
            /// </summary>
            private int pos;

            public Parser(string text) { this.text = text; }

            public void ExpectEnd()
            {
                SkipSpace();
                if (pos != text.Length)
                    throw Error("unexpected '" + text.Substring(pos) + "'");
            }

            // expression := or ( '?' expression ':' expression )?
            public Node ParseExpression()
            {
                var cond = ParseOr();
                if (!Accept("?"))
                    return cond;
                // The then and else parts are full expressions, so a ? b : c ? d : e groups as a ?
                // b : (c ? d : e).
                var then = ParseExpression();
                if (!Accept(":"))
                    throw Error("expected ':'");
                var els = ParseExpression();
                return new Node { Kind = NodeKind.Ternary, Children = new[] { cond, then, els } };
            }

            private Node ParseOr()
            {
                var left = ParseAnd();
                // The loop builds left-associative trees, so a || b || c becomes (a || b) || c.
                while (Accept("||"))
                    left = Binary("||", left, ParseAnd());
                return left;
            }

            private Node ParseAnd()
            {
                var left = ParseComparison();
                while (Accept("&&"))
                    left = Binary("&&", left, ParseComparison());
                return left;
            }

            private Node ParseComparison()
            {
                var left = ParseAdditive();
                // The two-character operators are tried before < and >, otherwise "<=" would match
                // "<" and leave "=" unread. At most one comparison is taken per level.
                foreach (var op in new[] { "<=", ">=", "==", "!=", "<", ">" })
                {
                    if (Accept(op))
                        return Binary(op, left, ParseAdditive());
                }
                return left;
            }

            private Node ParseAdditive()
            {
                var left = ParseMultiplicative();
                while (true)
                {
                    // Left-associative: 8 - 3 - 2 parses as (8 - 3) - 2, giving 3.
                    if (Accept("+")) left = Binary("+", left, ParseMultiplicative());
                    else if (Accept("-")) left = Binary("-", left, ParseMultiplicative());
                    else return left;
                }
            }

            private Node ParseMultiplicative()
            {
                var left = ParseUnary();
                while (true)
                {
                    if (Accept("*")) left = Binary("*", left, ParseUnary());
                    else if (Accept("/")) left = Binary("/", left, ParseUnary());
                    else return left;
                }
            }

            private Node ParseUnary()
            {
                SkipSpace();
                // A '!' followed by '=' is left unread so "!=" stays a comparison token.
                if (pos < text.Length && text[pos] == '!' &&
                    !(pos + 1 < text.Length && text[pos + 1] == '='))
                {
                    pos++;
                    return new Node { Kind = NodeKind.Unary, Op = "!", Children = new[] { ParseUnary() } };
                }
                // Unary minus recurses, so "--2" gives 2 and "-x * y" negates only x.
                if (Accept("-"))
                    return new Node { Kind = NodeKind.Unary, Op = "-", Children = new[] { ParseUnary() } };
                return ParsePrimary();
            }

            private Node ParsePrimary()
            {
                SkipSpace();
                if (pos >= text.Length)
                    throw Error("unexpected end");
                var ch = text[pos];
                if (ch == '(')
                {
                    pos++;
                    var e = ParseExpression();
                    if (!Accept(")"))
                        throw Error("expected ')'");
                    return e;
                }
                // Numbers are runs of digits and dots with no sign or exponent; a leading dot is
                // accepted, so ".5" gives 0.5.
                if (char.IsDigit(ch) || ch == '.')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                        pos++;
                    return new Node
                    {
                        Kind = NodeKind.Number,
                        Value = double.Parse(text.Substring(start, pos - start), CultureInfo.InvariantCulture),
                    };
                }
                if (char.IsLetter(ch) || ch == '_')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                        pos++;
                    var name = text.Substring(start, pos - start);
                    // True and false in any case become constants 1 and 0, so they never reach the
                    // host as identifiers.
                    if (string.Equals(name, "true", StringComparison.OrdinalIgnoreCase))
                        return new Node { Kind = NodeKind.Number, Value = 1 };
                    if (string.Equals(name, "false", StringComparison.OrdinalIgnoreCase))
                        return new Node { Kind = NodeKind.Number, Value = 0 };
                    // Accept skips whitespace, so "max (a, b)" is also read as a call.
                    if (!Accept("("))
                        return new Node { Kind = NodeKind.Identifier, Name = name };

                    // Function call with comma-separated arguments.
                    var args = new List<Node>();
                    // An immediate ')' gives a call with no arguments, which the built-ins above
                    // treat as 0.
                    if (!Accept(")"))
                    {
                        do { args.Add(ParseExpression()); } while (Accept(","));
                        if (!Accept(")"))
                            throw Error("expected ')'");
                    }
                    return new Node { Kind = NodeKind.Call, Name = name, Children = args.ToArray() };
                }
                throw Error("unexpected '" + ch + "'");
            }

            private static Node Binary(string op, Node left, Node right) =>
                new Node { Kind = NodeKind.Binary, Op = op, Children = new[] { left, right } };

            private bool Accept(string token)
            {
                SkipSpace();
                // CompareOrdinal compares at most the characters remaining, so a token longer than
                // the rest of the text fails to match instead of throwing.
                if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0)
                    return false;
                pos += token.Length;
                return true;
            }

            private void SkipSpace()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                    pos++;
            }

            /// <summary>
            /// The message holds the full text and the position where parsing stopped, so errors
            /// can be located.
            /// </summary>
            private InvalidDataException Error(string message) =>
                new InvalidDataException(string.Format("Formula '{0}' at {1}: {2}.", text, pos, message));
        }
    }
}
