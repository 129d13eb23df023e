/*
 * Holds the values a parsed rule works with, and the rule itself. Op names the comparison operator
 * through one shared instance per tag. SnmpValue is either a Float or a String, with ordering,
 * equality and hashing written out by hand. Rule pairs an expression text with an enabled flag and
 * compares, equates and hashes on both.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;

namespace Snmp
{
    [Serializable]
    public sealed class Op
    {
        /// <summary>
        /// Op overrides no Equals, so two Ops are equal only when they are the same instance; the
        /// shared instances behind the properties below make that hold.
        /// </summary>
        internal readonly int _tag;

        internal static readonly Op _unique_Eq = new Op(0), _unique_NEq = new Op(1), _unique_GT = new Op(2), _unique_GE = new Op(3), _unique_LT = new Op(4),
            _unique_LE = new Op(5), _unique_Contains = new Op(6), _unique_StartsWith = new Op(7), _unique_EndsWith = new Op(8);

        internal Op(int tag)
        {
            _tag = tag;
        }

        public int Tag => _tag;

        public static Op Eq => _unique_Eq;
        public static Op NEq => _unique_NEq;
        public static Op GT => _unique_GT;
        public static Op GE => _unique_GE;
        public static Op LT => _unique_LT;
        public static Op LE => _unique_LE;
        public static Op Contains => _unique_Contains;
        public static Op StartsWith => _unique_StartsWith;
        public static Op EndsWith => _unique_EndsWith;

        public bool IsEq => Tag == 0;
        public bool IsNEq => Tag == 1;
        public bool IsGT => Tag == 2;
        public bool IsGE => Tag == 3;
        public bool IsLT => Tag == 4;
        public bool IsLE => Tag == 5;
        public bool IsContains => Tag == 6;
        public bool IsStartsWith => Tag == 7;
    }

    [Serializable]
    public abstract class SnmpValue : IStructuralEquatable, IComparable, IStructuralComparable
    {
        internal SnmpValue()
        {
        }

        /// <summary>
        /// Float has tag 0 and String has tag 1, which CompareTo uses to sort every Float before
        /// every String.
        /// </summary>
        public int Tag => (this is String) ? 1 : 0;

        public bool IsFloat => this is Float;

        public bool IsString => this is String;

        public static SnmpValue NewFloat(double item) => new Float(item);

        public static SnmpValue NewString(string item) => new String(item);

        public int CompareTo(object obj) => CompareTo(obj, LanguagePrimitives.GenericComparer);

        public int CompareTo(object obj, IComparer comp)
        {
            // obj must be a non-null SnmpValue: another type makes the cast throw, and null makes
            // other.Tag throw.
            SnmpValue other = (SnmpValue)obj;
            if (Tag != other.Tag)
            {
                return Tag - other.Tag;
            }
            if (this is String s)
            {
                return string.CompareOrdinal(s.item, ((String)other).item);
            }
            double a = ((Float)this).item, b = ((Float)other).item;
            // Ordinary numbers are settled by the three tests. Only when a NaN is involved does
            // none of them hold, and then comp decides.
            return a < b ? -1 : a > b ? 1 : a == b ? 0 : LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, a, b);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (obj is String t && this is String s)
            {
                return string.Equals(s.item, t.item);
            }
            // A Float and a String are never equal. Floats use ==, so NaN never equals itself and
            // 0.0 equals -0.0. comp is not used.
            return obj is Float g && this is Float f && f.item == g.item;
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this is String s)
            {
                // A null string hashes as 0, and the extra 1 << 6 = 64 is added only in the String
                // case.
                return -1640531527 + (s.item?.GetHashCode() ?? 0) + (1 << 6);
            }
            return -1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((Float)this).item);
        }

        [Serializable]
        public sealed class Float : SnmpValue
        {
            internal readonly double item;

            internal Float(double item)
            {
                this.item = item;
            }

            public double Item => item;
        }

        [Serializable]
        public sealed class String : SnmpValue
        {
            internal readonly string item;

            internal String(string item)
            {
                this.item = item;
            }

            public string Item => item;
        }
    }

    [Serializable]
    public sealed class Rule : IEquatable<Rule>, IStructuralEquatable, IStructuralComparable
    {
        public Rule(string expression, bool isEnabled)
        {
            Expression = expression;
            IsEnabled = isEnabled;
        }

        public string Expression { get; }

        public bool IsEnabled { get; }

        public int CompareTo(object obj, IComparer comp)
        {
            Rule other = (Rule)obj;
            int num = string.CompareOrdinal(Expression, other.Expression);
            // Orders by ordinal order on the expression first, then puts a disabled rule before an
            // enabled one with the same text.
            return num != 0 ? num : IsEnabled.CompareTo(other.IsEnabled);
        }

        /// <summary>
        /// Null gives false, and the expression is compared ordinally and case-sensitively.
        /// </summary>
        public bool Equals(Rule obj) => obj is not null && string.Equals(Expression, obj.Expression) && IsEnabled == obj.IsEnabled;

        public bool Equals(object obj, IEqualityComparer comp) => Equals(obj as Rule);

        public int GetHashCode(IEqualityComparer comp)
        {
            int num = -1640531527 + (IsEnabled ? 1 : 0);
            // Arithmetic wraps in the default unchecked context. For an enabled rule num is
            // -1640531526, and both of its shifted forms are mixed in with the expression's hash.
            return -1640531527 + (Expression?.GetHashCode() ?? 0) + (num << 6) + (num >> 2);
        }
    }
}
