// Stand-in for the MonoMod utility library (MonoMod.Utils): the plugin only imports the namespace;
// the IL matchers of this stand-in (MonoMod.Cil) compare Cecil member references with reflection
// types through these helpers.
using System;
using Mono.Cecil;

namespace MonoMod.Utils
{
    public static class Extensions
    {
        /// <summary>Reflection name of a Cecil type: nested types use '+' as in System.Type.FullName.</summary>
        public static string GetReflectionName(this TypeReference type)
            => type == null ? null : type.FullName.Replace('/', '+');

        /// <summary>True when the Cecil type names the same type as <paramref name="type"/>.</summary>
        public static bool Is(this TypeReference reference, Type type)
            => reference != null && type != null && reference.GetReflectionName() == type.FullName;

        /// <summary>True when the member is declared by <paramref name="declaringType"/> and is named <paramref name="name"/>.</summary>
        public static bool Is(this MemberReference member, Type declaringType, string name)
            => member != null && member.Name == name && member.DeclaringType.Is(declaringType);
    }
}
