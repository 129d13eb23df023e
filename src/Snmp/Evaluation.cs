/*
 * Tests SnmpValue readings against text rules. parse runs the lexer and parser over an expression
 * and yields the operator and reference value, or None when the text cannot be parsed. Matches
 * tests a value against that pair, and testUInt and testULong first widen integer counters to the
 * Float case. Matches can still throw when Contains, StartsWith or the final ends-with branch
 * meets a case other than Float or String. EvaluationResult records, for each Rule, either a
 * boolean outcome or an error message, with equality, ordering and hashing that look at the case
 * first and then at the fields.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Text.Lexing;

namespace Snmp
{
    /// <summary>
    /// Static holder for the rule test, its integer wrappers, the parser entry point and the result
    /// type; it keeps no state, so calls do not depend on each other.
    /// </summary>
    public static class Evaluation
    {
        /// <summary>
        /// Tests value against a parsed rule: op is the operator, and baseValue is the reference
        /// value it is compared to.
        /// </summary>
        public static bool Matches(Op op, SnmpValue baseValue, SnmpValue value)
        {
            // Equality between two String operands ignores case by ordinal rules, so base "Up"
            // matches value "UP"; every other pairing, including a String against a Float, goes to
            // F# generic structural equality rather than a text comparison.
            if (op.IsEq)
            {
                if (baseValue.IsString && value.IsString)
                {
                    string valueText = ((SnmpValue.String)value).Item;
                    string baseText = ((SnmpValue.String)baseValue).Item;
                    return valueText.Equals(baseText, StringComparison.OrdinalIgnoreCase);
                }
                return value.Equals(baseValue, LanguagePrimitives.GenericEqualityComparer);
            }
            if (op.IsNEq)
            {
                // The negation of the equal rule, so text differing only by case is not unequal.
                return !Matches(Op.Eq, baseValue, value);
            }
            // The four ordering operators put value on the left and baseValue on the right, so GT
            // with base Float 10 and value Float 12 yields true; they use F# generic comparison,
            // which compares text ordinally and with case.
            if (op.IsGT)
            {
                return LanguagePrimitives.HashCompare.GenericGreaterThanIntrinsic(value, baseValue);
            }
            if (op.IsGE)
            {
                return LanguagePrimitives.HashCompare.GenericGreaterOrEqualIntrinsic(value, baseValue);
            }
            if (op.IsLT)
            {
                return LanguagePrimitives.HashCompare.GenericLessThanIntrinsic(value, baseValue);
            }
            if (op.IsLE)
            {
                return LanguagePrimitives.HashCompare.GenericLessOrEqualIntrinsic(value, baseValue);
            }
            // Contains renders any Float operand with its default ToString and then searches
            // case-sensitively, so base Float 5 matches value Float 150 because "150" contains
            // "5"; a Float value against a String base is searched as text too.
            if (op.IsContains)
            {
                if (baseValue.IsFloat)
                {
                    double baseNumber = ((SnmpValue.Float)baseValue).Item;
                    if (value.IsFloat)
                    {
                        return ((SnmpValue.Float)value).Item.ToString().Contains(baseNumber.ToString());
                    }
                    // Only Float and String are handled. Any other case of value or baseValue makes these
                    // casts throw InvalidCastException.
                    return ((SnmpValue.String)value).Item.Contains(baseNumber.ToString());
                }
                // Reached only when baseValue is not Float, so it must be String here or this cast
                // throws.
                string baseText = ((SnmpValue.String)baseValue).Item;
                if (value.IsString)
                {
                    return ((SnmpValue.String)value).Item.Contains(baseText);
                }
                return ((SnmpValue.Float)value).Item.ToString().Contains(baseText);
            }
            // StartsWith uses the same Float-to-text conversion as Contains, but only the
            // String-against-String pair ignores case, so base "eth" accepts value "Eth0".
            if (op.IsStartsWith)
            {
                if (baseValue.IsFloat)
                {
                    double baseNumber = ((SnmpValue.Float)baseValue).Item;
                    if (value.IsFloat)
                    {
                        // Float prefixes compare the rendered digits, so base 1 accepts values 10
                        // and 123 but not 21.
                        return ((SnmpValue.Float)value).Item.ToString().StartsWith(baseNumber.ToString());
                    }
                    return ((SnmpValue.String)value).Item.StartsWith(baseNumber.ToString());
                }
                string baseText = ((SnmpValue.String)baseValue).Item;
                if (value.IsString)
                {
                    return ((SnmpValue.String)value).Item.StartsWith(baseText, StringComparison.OrdinalIgnoreCase);
                }
                return ((SnmpValue.Float)value).Item.ToString().StartsWith(baseText);
            }
            // Every op not handled above is treated as an ends-with test. The branches mirror
            // StartsWith, so base Float 5 accepts value Float 25, and only String against String
            // ignores case.
            if (baseValue.IsFloat)
            {
                double baseNumber = ((SnmpValue.Float)baseValue).Item;
                if (value.IsFloat)
                {
                    return ((SnmpValue.Float)value).Item.ToString().EndsWith(baseNumber.ToString());
                }
                return ((SnmpValue.String)value).Item.EndsWith(baseNumber.ToString());
            }
            // Same cast rule as the earlier branches: baseValue must be String whenever it is not
            // Float.
            string endText = ((SnmpValue.String)baseValue).Item;
            if (value.IsString)
            {
                return ((SnmpValue.String)value).Item.EndsWith(endText, StringComparison.OrdinalIgnoreCase);
            }
            return ((SnmpValue.Float)value).Item.ToString().EndsWith(endText);
        }

        /// <summary>
        /// Widens the unsigned 32-bit value to double, which is exact for every uint, and tests it
        /// as a Float; a String baseValue then goes through the text branches of Matches.
        /// </summary>
        public static bool testUInt(Op op, SnmpValue baseValue, uint value)
        {
            return Matches(op, baseValue, SnmpValue.NewFloat(value));
        }

        /// <summary>
        /// Converts the 64-bit value to double before testing. Values above 2^53 round to the
        /// nearest representable double, so two counters that differ only in their lowest bits can
        /// become the same Float.
        /// </summary>
        public static bool testULong(Op op, SnmpValue baseValue, ulong value)
        {
            return Matches(op, baseValue, SnmpValue.NewFloat((double)value));
        }

        /// <summary>
        /// Lexes and parses expr from parser state 0 and unboxes the result into the operator and
        /// reference value, in the order Matches takes them. Any exception from lexing, parsing or
        /// the unbox gives null, which is how F# represents None, and so does a null expr. Callers
        /// therefore see None for bad text, not an exception.
        /// </summary>
        public static FSharpOption<Tuple<Op, SnmpValue>> parse(string expr)
        {
            FSharpOption<Tuple<Op, SnmpValue>> result;
            try
            {
                LexBuffer<char> lexbuf = LexBuffer<char>.FromChars(expr.ToCharArray());
                result = FSharpOption<Tuple<Op, SnmpValue>>.Some(LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tuple<Op, SnmpValue>>(Parser.tables().Interpret(new TokenizerFunction(), lexbuf, 0)));
            }
            catch
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Two-case result for a Rule: EvaluatedOK carries the boolean outcome and EvaluatedError
        /// carries a message string. Tag is 0 for OK and 1 for Error, and equality, ordering and
        /// hashing all compare that case before the Rule and the second field.
        /// </summary>
        [Serializable]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public abstract class EvaluationResult : IEquatable<EvaluationResult>, IStructuralEquatable, IComparable<EvaluationResult>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Internal, so no code outside this assembly can subclass it; the casts below assume
            /// every instance is EvaluatedOK or EvaluatedError.
            /// </summary>
            internal EvaluationResult()
            {
            }

            /// <summary>
            /// Factory for the OK case; the case constructors are internal, so code outside the
            /// assembly builds results through this method and NewEvaluatedError.
            /// </summary>
            public static EvaluationResult NewEvaluatedOK(Rule item1, bool item2)
            {
                return new EvaluatedOK(item1, item2);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsEvaluatedOK => this is EvaluatedOK;

            public static EvaluationResult NewEvaluatedError(Rule item1, string item2)
            {
                return new EvaluatedError(item1, item2);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsEvaluatedError => this is EvaluatedError;

            /// <summary>
            /// Any instance that is not EvaluatedError reports 0, the OK case.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag => (!(this is EvaluatedError)) ? 0 : 1;

            /// <summary>
            /// Text for the DebuggerDisplay attribute, built with F# %A structured printing;
            /// ToString below uses a plainer %A format.
            /// </summary>
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<EvaluationResult, string>, Unit, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<EvaluationResult, string>, Unit, string, string, EvaluationResult>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by case first, so every OK sorts before every Error (0 minus 1 gives -1).
            /// Ties then go to the Rule under F# generic comparison, and after that to the outcome,
            /// with false before true, or to the message by ordinal comparison. Two OK results for
            /// equal rules with outcomes true and false compare as 1.
            /// </summary>
            public int CompareTo(EvaluationResult obj)
            {
                if (this == null)
                {
                    return (!(obj is null)) ? -1 : 0;
                }
                if (obj is null)
                {
                    return 1;
                }
                int num = (this is EvaluatedError) ? 1 : 0;
                int num2 = (obj is EvaluatedError) ? 1 : 0;
                if (num == num2)
                {
                    if (this is EvaluatedOK)
                    {
                        EvaluatedOK evaluatedOK = (EvaluatedOK)this;
                        EvaluatedOK evaluatedOK2 = (EvaluatedOK)obj;
                        IComparer genericComparer = LanguagePrimitives.GenericComparer;
                        Rule item = evaluatedOK.item1;
                        Rule obj2 = evaluatedOK2.item1;
                        int num3 = item.CompareTo(obj2, genericComparer);
                        if (num3 < 0) return num3;
                        if (num3 > 0) return num3;
                        bool flag = evaluatedOK.item2;
                        bool flag2 = evaluatedOK2.item2;
                        if (!flag && flag2) return -1;
                        return flag && !flag2 ? 1 : 0;
                    }
                    else
                    {
                        EvaluatedError evaluatedError = (EvaluatedError)this;
                        EvaluatedError evaluatedError2 = (EvaluatedError)obj;
                        IComparer genericComparer = LanguagePrimitives.GenericComparer;
                        Rule item = evaluatedError.item1;
                        Rule obj2 = evaluatedError2.item1;
                        int num3 = item.CompareTo(obj2, genericComparer);
                        if (num3 < 0) return num3;
                        if (num3 > 0) return num3;
                        return string.CompareOrdinal(evaluatedError.item2, evaluatedError2.item2);
                    }
                }
                else
                {
                    return num - num2;
                }
            }

            /// <summary>
            /// Casts obj, so an argument that is not an EvaluationResult throws
            /// InvalidCastException, while null gives 1 from the typed overload.
            /// </summary>
            public int CompareTo(object obj)
            {
                return CompareTo((EvaluationResult)obj);
            }

            /// <summary>
            /// Same ordering as the typed overload, except that comp is passed to the Rule
            /// comparison in place of the generic comparer.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                EvaluationResult other = (EvaluationResult)obj;
                if (this == null)
                {
                    return (!(other is null)) ? -1 : 0;
                }
                if (other is null)
                {
                    return 1;
                }
                int num = (this is EvaluatedError) ? 1 : 0;
                int num2 = (other is EvaluatedError) ? 1 : 0;
                if (num == num2)
                {
                    if (this is EvaluatedOK)
                    {
                        EvaluatedOK evaluatedOK = (EvaluatedOK)this;
                        EvaluatedOK evaluatedOK2 = (EvaluatedOK)other;
                        int ruleOrder = evaluatedOK.item1.CompareTo(evaluatedOK2.item1, comp);
                        if (ruleOrder < 0) return ruleOrder;
                        if (ruleOrder > 0) return ruleOrder;
                        bool item = evaluatedOK.item2;
                        bool item2 = evaluatedOK2.item2;
                        if (!item && item2) return -1;
                        return item && !item2 ? 1 : 0;
                    }
                    else
                    {
                        EvaluatedError evaluatedError = (EvaluatedError)this;
                        EvaluatedError evaluatedError2 = (EvaluatedError)other;
                        int ruleOrder = evaluatedError.item1.CompareTo(evaluatedError2.item1, comp);
                        if (ruleOrder < 0) return ruleOrder;
                        if (ruleOrder > 0) return ruleOrder;
                        return string.CompareOrdinal(evaluatedError.item2, evaluatedError2.item2);
                    }
                }
                else
                {
                    return num - num2;
                }
            }

            /// <summary>
            /// Mixes the case number with the second field and then with the Rule hash, each step
            /// adding a fixed constant plus the running value shifted left by 6 and right by 2. An
            /// OK with outcome true starts from 0 and folds in 1, a null message adds 0, and comp
            /// is used only for the Rule.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this == null) return 0;
                int num;
                if (this is EvaluatedOK)
                {
                    EvaluatedOK evaluatedOK = (EvaluatedOK)this;
                    num = 0;
                    num = -1640531527 + (evaluatedOK.item2 ? 1 : 0) + (num << 6) + (num >> 2);
                    return -1640531527 + evaluatedOK.item1.GetHashCode(comp) + (num << 6) + (num >> 2);
                }
                else
                {
                    EvaluatedError evaluatedError = (EvaluatedError)this;
                    num = 1;
                    num = -1640531527 + ((evaluatedError.item2 != null) ? evaluatedError.item2.GetHashCode() : 0) + (num << 6) + (num >> 2);
                    return -1640531527 + evaluatedError.item1.GetHashCode(comp) + (num << 6) + (num >> 2);
                }
            }

            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Equal only when both results are the same case, their Rules are equal under comp,
            /// and their outcome flags or messages match; message equality is ordinal and keeps
            /// case, unlike the text equality of Matches.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj is EvaluationResult other)
                    {
                        int num = (this is EvaluatedError) ? 1 : 0;
                        int num2 = (other is EvaluatedError) ? 1 : 0;
                        if (num == num2)
                        {
                            if (this is EvaluatedOK)
                            {
                                EvaluatedOK evaluatedOK = (EvaluatedOK)this;
                                EvaluatedOK evaluatedOK2 = (EvaluatedOK)other;
                                if (evaluatedOK.item1.Equals(evaluatedOK2.item1, comp))
                                {
                                    return evaluatedOK.item2 == evaluatedOK2.item2;
                                }
                                return false;
                            }
                            EvaluatedError evaluatedError = (EvaluatedError)this;
                            EvaluatedError evaluatedError2 = (EvaluatedError)other;
                            if (evaluatedError.item1.Equals(evaluatedError2.item1, comp))
                            {
                                return string.Equals(evaluatedError.item2, evaluatedError2.item2);
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return obj is null;
            }

            /// <summary>
            /// Same rules as the comparer overload, but the Rules are compared with their own
            /// Equals instead of a supplied comparer; a null argument gives false.
            /// </summary>
            public bool Equals(EvaluationResult obj)
            {
                if (this != null)
                {
                    if (!(obj is null))
                    {
                        int num = (this is EvaluatedError) ? 1 : 0;
                        int num2 = (obj is EvaluatedError) ? 1 : 0;
                        if (num == num2)
                        {
                            if (this is EvaluatedOK)
                            {
                                EvaluatedOK evaluatedOK = (EvaluatedOK)this;
                                EvaluatedOK evaluatedOK2 = (EvaluatedOK)obj;
                                if (evaluatedOK.item1.Equals(evaluatedOK2.item1))
                                {
                                    return evaluatedOK.item2 == evaluatedOK2.item2;
                                }
                                return false;
                            }
                            EvaluatedError evaluatedError = (EvaluatedError)this;
                            EvaluatedError evaluatedError2 = (EvaluatedError)obj;
                            if (evaluatedError.item1.Equals(evaluatedError2.item1))
                            {
                                return string.Equals(evaluatedError.item2, evaluatedError2.item2);
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return obj is null;
            }

            /// <summary>
            /// Any object that is not an EvaluationResult, including null, is unequal.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                if (obj is EvaluationResult obj2)
                {
                    return Equals(obj2);
                }
                return false;
            }

            /// <summary>
            /// Writes the outcome into success and returns true only for EvaluatedOK; for an error,
            /// success keeps whatever the caller passed in.
            /// </summary>
            public bool TryGetOK(ref bool success)
            {
                if (this is EvaluatedOK)
                {
                    EvaluatedOK evaluatedOK = (EvaluatedOK)this;
                    bool item = evaluatedOK.item2;
                    success = item;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Mirror of TryGetOK for the error case: failure receives the message, which may be
            /// null, and is written only when the result is EvaluatedError.
            /// </summary>
            public bool TryGetFailure(ref string failure)
            {
                if (this is EvaluatedError)
                {
                    EvaluatedError evaluatedError = (EvaluatedError)this;
                    string item = evaluatedError.item2;
                    failure = item;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Case 0: the Rule and whether it matched; both fields are readonly and set once by
            /// the constructor.
            /// </summary>
            [Serializable]
            [DebuggerTypeProxy(typeof(EvaluatedOKProxy))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class EvaluatedOK : EvaluationResult
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Rule item1;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly bool item2;

                internal EvaluatedOK(Rule item1, bool item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public Rule Item1 => item1;

                public bool Item2 => item2;
            }

            /// <summary>
            /// Case 1: the Rule together with a message string in place of an outcome.
            /// </summary>
            [Serializable]
            [DebuggerTypeProxy(typeof(EvaluatedErrorProxy))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class EvaluatedError : EvaluationResult
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Rule item1;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly string item2;

                internal EvaluatedError(Rule item1, string item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public Rule Item1 => item1;

                public string Item2 => item2;
            }

            /// <summary>
            /// Debugger view that shows the OK fields as Item1 and Item2, since the raw fields are
            /// hidden from the debugger.
            /// </summary>
            internal class EvaluatedOKProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal EvaluatedOK _obj;

                public EvaluatedOKProxy(EvaluatedOK obj)
                {
                    _obj = obj;
                }

                public Rule Item1 => _obj.item1;

                public bool Item2 => _obj.item2;
            }

            /// <summary>
            /// Debugger view for the error case, showing the Rule and the message.
            /// </summary>
            internal class EvaluatedErrorProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal EvaluatedError _obj;

                public EvaluatedErrorProxy(EvaluatedError obj)
                {
                    _obj = obj;
                }

                public Rule Item1 => _obj.item1;

                public string Item2 => _obj.item2;
            }
        }

        /// <summary>
        /// Adapts the lexer to the FSharpFunc shape that the parser's Interpret needs; each call
        /// reads the next token from lexbuf, starting in lexer state 0.
        /// </summary>
        [Serializable]
        internal sealed class TokenizerFunction : FSharpFunc<LexBuffer<char>, Parser.token>
        {
            internal TokenizerFunction()
            {
            }

            public override Parser.token Invoke(LexBuffer<char> lexbuf)
            {
                return Lexer._fslex_tokenize(0, lexbuf);
            }
        }
    }
}
