/*
 * Collects the bytecode of a filter's residual expression in a growing byte list. Each
 * QueryExpression node's GenerateExpression calls the Emit overloads in prefix order: the opcode
 * first, then its operands or slots. GetBytes hands out a copy for the wire form. ToString turns
 * the same bytes back into indented text through the nested Formatter, which exposes the list by
 * index to ByteCodeFormatterBase and reads one node per DumpNode call, taking fields in the order
 * the Emit calls wrote them.
 */
using System.Collections.Generic;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// The prefix bytecode of a filter: an opcode is one byte, a comparison is two (operator,
    /// operand kinds), and a slot is two bytes, little-endian.
    /// </summary>
    internal class ExpressionQueryRepresentation
    {
        List<byte> bytes = new List<byte>();

        public void Emit(OpCode opCode)
        {
            bytes.Add((byte)opCode);
        }

        public void Emit(ComparisonOperator comparisonOperator, Comparands comparands)
        {
            bytes.Add((byte)comparisonOperator);
            bytes.Add((byte)comparands);
        }

        public void Emit(int slot)
        {
            // Only the low 16 bits of the slot are kept: 0x1234 gives 0x34 then 0x12, and -1 gives
            // 0xff, 0xff.
            bytes.Add((byte)(slot & 0xff));
            bytes.Add((byte)((ushort)slot >> 8));
        }

        internal byte[] GetBytes()
        {
            return bytes.ToArray();
        }

        public string ToString(IndexedPropertiesManager propManager, QuerySpecCollection querySpec)
        {
            return new Formatter(this, propManager, querySpec).ToString();
        }

        class Formatter : ByteCodeFormatterBase
        {
            ExpressionQueryRepresentation representation;

            public Formatter(ExpressionQueryRepresentation representation, IndexedPropertiesManager propManager, QuerySpecCollection querySpec)
                : base(propManager, querySpec)
            {
                this.representation = representation;
            }

            protected override int this[int index]
            {
                get { return representation.bytes[index]; }
            }

            public override string ToString()
            {
                // Dumps only on the first call with non-empty bytecode; a later call returns the
                // text already built, and empty bytecode gives an empty string.
                if (Builder.Length == 0 && representation.bytes.Count > 0)
                {
                    DumpNode();
                }
                return Builder.ToString();
            }

            void DumpNode()
            {
                Indent();
                OpCode opCode = (OpCode)GetByte();
                Builder.Append(opCode);
                switch (opCode)
                {
                    case OpCode.Not:
                    case OpCode.And:
                    case OpCode.Or:
                    case OpCode.Equals:
                        Builder.AppendLine("(");
                        indentLevel++;
                        DumpNode();
                        // Not has one operand; And, Or and Equals read two subtrees, each of which
                        // may itself be nested.
                        if (opCode != OpCode.Not)
                        {
                            DumpNode();
                        }
                        indentLevel--;
                        Indent();
                        Builder.AppendLine(")");
                        break;
                    case OpCode.Compare:
                    case OpCode.StringContains:
                        ComparisonOperator comparisonOperator = (ComparisonOperator)GetByte();
                        Comparands comparands = (Comparands)GetByte();
                        int first = GetShort();
                        int second = GetShort();
                        // The comparands byte decides which slot is a query-spec index:
                        // QuerySpecWithPropertySpec marks the first, PropertySpecWithQuerySpec the
                        // second, and any other value prints both as property names.
                        Builder.AppendFormat("({0}, {1}, {2})", comparisonOperator,
                            comparands == Comparands.QuerySpecWithPropertySpec ? GetQuerySpecValue(first) : GetPropertyName(first),
                            comparands == Comparands.PropertySpecWithQuerySpec ? GetQuerySpecValue(second) : GetPropertyName(second));
                        Builder.AppendLine();
                        break;
                    case OpCode.HasTags:
                        int tagSlot = GetShort();
                        int mask = GetShort();
                        // C# evaluates arguments left to right, so the third slot is read after
                        // the mask.
                        Builder.AppendFormat("({0}, {1}, {2})", GetPropertyName(tagSlot), GetQuerySpecValue(mask), GetQuerySpecValue(GetShort()));
                        Builder.AppendLine();
                        break;
                    default:
                        // Any other opcode is read as one property slot followed by one query-spec
                        // slot.
                        int slot = GetShort();
                        Builder.AppendFormat("({0}, {1})", GetPropertyName(slot), GetQuerySpecValue(GetShort()));
                        Builder.AppendLine();
                        break;
                }
            }
        }
    }
}
