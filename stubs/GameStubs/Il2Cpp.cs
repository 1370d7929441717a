// Stand-in for Il2CppInterop.Runtime and the Il2CppSystem interop types: plain .NET objects,
// collections and types in their place.
namespace Il2CppSystem
{
    public class Object
    {
        /// <summary>The object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : class => this as T;
    }

    public sealed class Type
    {
        internal readonly System.Type Managed;
        internal Type(System.Type managed) { Managed = managed; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => new Il2CppSystem.Type(type);
    }
}
