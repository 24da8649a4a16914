/*
 * Comparison operand that names an indexed property: it carries its PropSpecIndex, name, return
 * type, whether it is hashed and its hashtable number, all fixed at construction.
 */
using System;

namespace Sydavan.Client.QuerySupport
{
    internal class PropertySpecOperand : SydavanOperand
    {
        /// <summary>
        /// Values are stored as given, with no checks.
        /// </summary>
        public PropertySpecOperand(int propSpecIndex, string propertyName, Type returnType, bool isHashed, int hashtableNumber)
        {
            PropSpecIndex = propSpecIndex;
            PropertyName = propertyName;
            ReturnType = returnType;
            IsHashed = isHashed;
            HashtableNumber = hashtableNumber;
        }

        public int PropSpecIndex { get; private set; }
        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public bool IsHashed { get; private set; }
        public int HashtableNumber { get; private set; }

        public override SydavanOperandType OperandType
        {
            get { return SydavanOperandType.PropertySpecValue; }
        }
    }
}
