// Stand-in for Il2CppInterop and Il2CppSystem, not the real interop: with no IL2CPP runtime here,
// converted delegates, lists and struct arrays are plain managed ones.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps the managed delegate in the interop delegate type, which calls it back.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : class => (T)Activator.CreateInstance(typeof(T), d);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> : List<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem
{
    public sealed class Action
    {
        private readonly Delegate _target;
        public Action(Delegate target) { _target = target; }
        public void Invoke() { _target.DynamicInvoke(); }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
