// Stand-in for the Unity engine (UnityEngine): the serialization attribute. Object.Instantiate
// copies private fields that carry it, as the engine does.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
