/*
 * Turns comparison text such as "> 5" or "contains eth" into a Tuple of Op and SnmpValue.
 * Lexer._fslex_tokenize hands out one token per call from a LexBuffer. The shared tables drive an
 * LR parse whose reduction delegates build the Op, then the SnmpValue, then the pair. Token tags,
 * table symbols and reduction indexes are tied to each other only by number, so they must change
 * together.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Text.Lexing;
using Microsoft.FSharp.Text.Parsing;

namespace Snmp
{
    // Grammar: start -> op value EOF; op -> EQ | NEQ | GT | GE | LT | LE | CONTAINS | STARTSWITH | ENDSWITH;
    // value -> FLOAT | STRING.
    public static class Parser
    {
        /// <summary>
        /// Tag is the terminal symbol the parse tables look up: EOF is 0, EQ to ENDSWITH are 1 to
        /// 9, FLOAT is 10 and STRING is 11.
        /// </summary>
        [Serializable]
        public class token
        {
            internal readonly int _tag;

            internal static readonly token _unique_EOF = new token(0), _unique_EQ = new token(1), _unique_NEQ = new token(2), _unique_GT = new token(3),
                _unique_GE = new token(4), _unique_LT = new token(5), _unique_LE = new token(6), _unique_CONTAINS = new token(7),
                _unique_STARTSWITH = new token(8), _unique_ENDSWITH = new token(9);

            internal token(int tag)
            {
                _tag = tag;
            }

            public int Tag => _tag;

            public static token EOF => _unique_EOF;
            public static token EQ => _unique_EQ;
            public static token NEQ => _unique_NEQ;
            public static token GT => _unique_GT;
            public static token GE => _unique_GE;
            public static token LT => _unique_LT;
            public static token LE => _unique_LE;
            public static token CONTAINS => _unique_CONTAINS;
            public static token STARTSWITH => _unique_STARTSWITH;
            public static token ENDSWITH => _unique_ENDSWITH;

            public static token NewFLOAT(double item) => new FLOAT(item);

            public static token NewSTRING(string item) => new STRING(item);

            [Serializable]
            public sealed class FLOAT : token
            {
                internal readonly double item;

                internal FLOAT(double item) : base(10)
                {
                    this.item = item;
                }

                public double Item => item;
            }

            [Serializable]
            public sealed class STRING : token
            {
                internal readonly string item;

                internal STRING(string item) : base(11)
                {
                    this.item = item;
                }

                public string Item => item;
            }
        }

        /// <summary>
        /// Wraps a C# delegate as the F# function type that the Tables constructor takes for its
        /// reduction actions.
        /// </summary>
        private static FSharpFunc<object[], object> R(Converter<object[], object> f) => FSharpFunc<object[], object>.FromConverter(f);

        /// <summary>
        /// Trace for "&gt; 5": GT (tag 3) shifts from state 0 to state 3, whose immediate action -4
        /// reduces production 3 to Op.GT. State 10 shifts FLOAT to state 11, and reduction 10 makes
        /// the Float. State 13 shifts EOF to state 14, and production 0 pops op, value and EOF's
        /// null data into the pair.
        /// </summary>
        internal static readonly Tables<token> _fsyacc_tables = new Tables<token>(
            new[]
            {
                R(a => new Tuple<Op, SnmpValue>((Op)a[0], (SnmpValue)a[1])),
                R(_ => Op.Eq), R(_ => Op.NEq), R(_ => Op.GT), R(_ => Op.GE), R(_ => Op.LT), R(_ => Op.LE),
                R(_ => Op.Contains), R(_ => Op.StartsWith), R(_ => Op.EndsWith),
                R(a => SnmpValue.NewFloat((double)a[0])), R(a => SnmpValue.NewString((string)a[0])),
            },
            FSharpFunc<token, int>.FromConverter(t => t.Tag),
            FSharpFunc<token, object>.FromConverter(t => t is token.FLOAT f ? f.item : t is token.STRING s ? s.item : null),
            new[] { 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 11, 11, 12, 0, 14 },
            new[] { 0, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 11, 11, 11, 12, 12 },
            new[] { 0, -2, -3, -4, -5, -6, -7, -8, -9, -10, 0, -11, -12, 0, -1 },
            new[] { 1, 10, 2, 13 },
            new[] { 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2 },
            new[] { 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 },
            new[] { 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 2 });

        public static Tables<token> tables() => _fsyacc_tables;
    }

    public static class Lexer
    {
        /// <summary>
        /// \G pins each match to the scan position. Two-character operators come first, so "&gt;="
        /// is not split into "&gt;" and a lone "=", which nothing matches. Quoted text drops its
        /// quotes and has no escapes. A bare word stops at whitespace, quotes and = ! &lt; &gt;. \z
        /// gives an empty match.
        /// </summary>
        private static readonly Regex next = new Regex(@"\G\s*(?:(==|!=|>=|<=|>|<)|""([^""]*)""|([^\s""=!<>]+)|\z)");

        /// <summary>
        /// "5", "-.5" and "1e3" qualify as numbers; "5." and "1e" stay strings.
        /// </summary>
        private static readonly Regex number = new Regex(@"^[+-]?[0-9]*\.?[0-9]+([eE][+-]?[0-9]+)?$");

        public static Parser.token _fslex_tokenize(int _fslex_state, LexBuffer<char> lexbuf)
        {
            Match m = next.Match(new string(lexbuf.Buffer), lexbuf.BufferScanStart);
            // Fails when the next non-space character starts no alternative, for example a lone
            // "!" or an unclosed quote.
            if (!m.Success)
            {
                throw new Exception("unexpected character at " + lexbuf.BufferScanStart);
            }
            // Moving past the whole match, skipped whitespace included, lets the next call
            // continue from there. At the end \z matches again, so every later call also returns
            // EOF.
            lexbuf.BufferScanStart = m.Index + m.Length;
            // Quoted text returns before the keyword and number checks, so a quoted "contains" or
            // "5" stays a STRING, and "" gives an empty STRING.
            if (m.Groups[2].Success)
            {
                return Parser.token.NewSTRING(m.Groups[2].Value);
            }
            string lexeme = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value;
            // Keywords match only in lower case and as whole words, so "Contains" becomes a
            // STRING. Numbers parse with the invariant culture, so "." is always the decimal
            // point.
            return lexeme switch
            {
                "" => Parser.token.EOF,
                "==" => Parser.token.EQ,
                "!=" => Parser.token.NEQ,
                ">" => Parser.token.GT,
                ">=" => Parser.token.GE,
                "<" => Parser.token.LT,
                "<=" => Parser.token.LE,
                "contains" => Parser.token.CONTAINS,
                "startswith" => Parser.token.STARTSWITH,
                "endswith" => Parser.token.ENDSWITH,
                _ when number.IsMatch(lexeme) => Parser.token.NewFLOAT(double.Parse(lexeme, CultureInfo.InvariantCulture)),
                _ => Parser.token.NewSTRING(lexeme),
            };
        }
    }
}
