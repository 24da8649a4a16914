// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): evaluates a query's
// wire form against the index values stored with each object.
namespace Sydavan.StateServer {
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using Sydavan.Client;
   using Sydavan.Client.QuerySupport;

   /// <summary>
   /// A compiled query filter. The wire form is the hash clauses (each a MatchOptions byte, a
   /// term count, then per term the hashtable number, slot and query-spec index as 16-bit
   /// values), the prefix bytecode that GenerateExpression emits, and the query-spec values both
   /// index. An object without index values never matches; a slot the object lacks (it is not
   /// of that type) makes its term false.
   /// </summary>
   internal sealed class QueryEvaluator {

      private readonly Byte[] _hashBytes;
      private readonly Byte[] _code;
      private readonly TypedIndexCollection _querySpec;
      private readonly Func<TypedIndexCollection, Boolean> _expression;
      private Int32 _ptr;

      internal QueryEvaluator(Byte[] hashBytes, Byte[] expressionBytes, TypedIndexCollection querySpec) {
         _hashBytes = hashBytes;
         _code = expressionBytes;
         _querySpec = querySpec;
         _expression = _code.Length == 0 ? (Func<TypedIndexCollection, Boolean>)(v => true) : Compile();
      }

      internal Boolean Matches(Object indexValues) {
         TypedIndexCollection values = indexValues as TypedIndexCollection;
         return values != null && MatchesHashClauses(values) && _expression(values);
      }

#region Hash clauses

      private Boolean MatchesHashClauses(TypedIndexCollection values) {
         Int32 ptr = 0;
         while (ptr < _hashBytes.Length) {
            MatchOptions option = (MatchOptions)_hashBytes[ptr];
            Int32 count = _hashBytes[ptr + 1];
            ptr += 2;
            Boolean any = false, all = true;
            for (Int32 i = 0; i < count; i++, ptr += 6) {
               Int32 slot = _hashBytes[ptr + 2] | (_hashBytes[ptr + 3] << 8);
               Int32 spec = _hashBytes[ptr + 4] | (_hashBytes[ptr + 5] << 8);
               Boolean holds = slot < values.Count && values[slot] != null && values[slot].Equals(_querySpec[spec]);
               any |= holds;
               all &= holds;
            }
            if (option == MatchOptions.MatchAll ? !all : !any) {
               return false;
            }
         }
         return true;
      }

#endregion

#region Bytecode

      private Func<TypedIndexCollection, Boolean> Compile() {
         OpCode opCode = (OpCode)Next();
         switch (opCode) {
            case OpCode.Not: {
               Func<TypedIndexCollection, Boolean> operand = Compile();
               return v => !operand(v);
            }
            case OpCode.And: {
               Func<TypedIndexCollection, Boolean> left = Compile(), right = Compile();
               return v => left(v) && right(v);
            }
            case OpCode.Or: {
               Func<TypedIndexCollection, Boolean> left = Compile(), right = Compile();
               return v => left(v) || right(v);
            }
            case OpCode.Equals: {
               Func<TypedIndexCollection, Boolean> left = Compile(), right = Compile();
               return v => left(v) == right(v);
            }
            case OpCode.Compare: {
               ComparisonOperator op = (ComparisonOperator)Next();
               Comparands comparands = (Comparands)Next();
               Func<TypedIndexCollection, TypedIndexValue> left = Operand(comparands == Comparands.QuerySpecWithPropertySpec);
               Func<TypedIndexCollection, TypedIndexValue> right = Operand(comparands == Comparands.PropertySpecWithQuerySpec);
               return v => Compare(op, left(v), right(v));
            }
            case OpCode.StringContains: {
               ComparisonOperator caseMode = (ComparisonOperator)Next();
               Comparands comparands = (Comparands)Next();
               Func<TypedIndexCollection, TypedIndexValue> container = Operand(comparands == Comparands.QuerySpecWithPropertySpec);
               Func<TypedIndexCollection, TypedIndexValue> containee = Operand(comparands == Comparands.PropertySpecWithQuerySpec);
               StringComparison comparison = caseMode == ComparisonOperator.CaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
               return v => {
                  String outer = ValueOf(container(v)) as String, inner = ValueOf(containee(v)) as String;
                  return outer != null && inner != null && outer.IndexOf(inner, comparison) >= 0;
               };
            }
            case OpCode.HasAnyTag: {
               Func<TypedIndexCollection, TypedIndexValue> tags = Operand(false);
               SparseBitmap query = Bitmap(Operand(true)(null));
               return v => Tags(tags(v), t => t.MatchesAny(query));
            }
            case OpCode.HasAllTags: {
               Func<TypedIndexCollection, TypedIndexValue> tags = Operand(false);
               SparseBitmap query = Bitmap(Operand(true)(null));
               return v => Tags(tags(v), t => t.MatchesAll(query));
            }
            case OpCode.HasTags: {
               Func<TypedIndexCollection, TypedIndexValue> tags = Operand(false);
               SparseBitmap mask = Bitmap(Operand(true)(null));
               SparseBitmap bits = Bitmap(Operand(true)(null));
               return v => Tags(tags(v), t => t.MatchesAllUnderMask(mask, bits));
            }
            default:
               throw new ArgumentException("Unknown query opcode " + (Int32)opCode + ".");
         }
      }

      private Int32 Next() {
         return _code[_ptr++];
      }

      /// <summary>
      /// Reads a slot: a query-spec value, or an object's property slot, which gives null for an
      /// object without that slot.
      /// </summary>
      private Func<TypedIndexCollection, TypedIndexValue> Operand(Boolean querySpec) {
         Int32 slot = Next() | (Next() << 8);
         if (querySpec) {
            TypedIndexValue value = _querySpec[slot];
            return v => value;
         }
         return v => slot < v.Count ? v[slot] : null;
      }

      private static Object ValueOf(TypedIndexValue value) {
         return value == null ? null : value.Value;
      }

      private static SparseBitmap Bitmap(TypedIndexValue value) {
         return value == null ? null : value.Rebuild() as SparseBitmap;
      }

      private static Boolean Tags(TypedIndexValue slotValue, Func<SparseBitmap, Boolean> test) {
         if (slotValue == null) {
            return false;
         }
         return test(Bitmap(slotValue) ?? new SparseBitmap(0));
      }

      /// <summary>
      /// A missing slot makes the comparison false. Null equals only null, and an ordering with
      /// a null side is false. Numbers compare by value, strings ordinally, byte forms only for
      /// equality.
      /// </summary>
      private static Boolean Compare(ComparisonOperator op, TypedIndexValue left, TypedIndexValue right) {
         if (left == null || right == null) {
            return false;
         }
         if (left.Bytes != null || right.Bytes != null) {
            Boolean same = left.Equals(right);
            return op == ComparisonOperator.Equal ? same : op == ComparisonOperator.NotEqual && !same;
         }
         Object a = left.Value, b = right.Value;
         if (a == null || b == null) {
            Boolean bothNull = a == null && b == null;
            return op == ComparisonOperator.Equal ? bothNull : op == ComparisonOperator.NotEqual && !bothNull;
         }
         Int32 order = Order(a, b);
         switch (op) {
            case ComparisonOperator.Equal: return order == 0;
            case ComparisonOperator.NotEqual: return order != 0;
            case ComparisonOperator.LessThan: return order < 0;
            case ComparisonOperator.LessOrEqual: return order <= 0;
            case ComparisonOperator.GreaterOrEqual: return order >= 0;
            case ComparisonOperator.GreaterThan: return order > 0;
            default: throw new ArgumentException("Unknown comparison operator " + op + ".");
         }
      }

      private static Int32 Order(Object a, Object b) {
         if (IsNumber(a) && IsNumber(b)) {
            if (a is Double || a is Single || b is Double || b is Single) {
               return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            }
            return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
         }
         if (a is String && b is String) {
            return String.CompareOrdinal((String)a, (String)b);
         }
         if (a.GetType() == b.GetType() && a is IComparable) {
            return ((IComparable)a).CompareTo(b);
         }
         return a.Equals(b) ? 0 : String.CompareOrdinal(a.ToString(), b.ToString());
      }

      private static Boolean IsNumber(Object value) {
         switch (Type.GetTypeCode(value.GetType())) {
            case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
            case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
            case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
               return true;
            default:
               return false;
         }
      }

#endregion

   }
}
