// Stand-in for the vendor library TaltaRen: the StringValue attribute that gives an enum member its display text
// (src/CydaNix/SigEnums.cs; read by CrossCutter.Crypto's ToStringValue).
using System;

namespace TaltaRen
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value) => Value = value;

        public string Value { get; }
    }
}
