// Stand-in for Il2CppInterop (object base, casts, arrays) and the bits of Il2CppSystem that the mod
// reads (Object, Type, FieldInfo): plain managed objects, each with a unique stable Pointer.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;

        /// <summary>
        /// Each object takes the next value of a shared counter, not the native address that
        /// Il2CppInterop wraps. Equal Pointers mean the same managed object.
        /// </summary>
        public IntPtr Pointer { get; private set; } = (IntPtr)Interlocked.Add(ref _next, 0x10);

        // A shallow copy that is an object of its own (a new Pointer).
        protected internal Il2CppObjectBase Clone()
        {
            var c = (Il2CppObjectBase)MemberwiseClone();
            c.Pointer = (IntPtr)Interlocked.Add(ref _next, 0x10);
            return c;
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) => Items = items;

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new(GetType());
    }

    public class Type
    {
        private readonly System.Type _type;

        internal Type(System.Type type) => _type = type;

        public string Name => _type.Name;

        public Reflection.FieldInfo GetField(string name, Reflection.BindingFlags bindingAttr)
        {
            var f = _type.GetField(name, (System.Reflection.BindingFlags)(int)bindingAttr);
            return f == null ? null : new Reflection.FieldInfo(f);
        }
    }
}

namespace Il2CppSystem.Reflection
{
    [Flags]
    public enum BindingFlags
    {
        Instance = 4,
        Static = 8,
        Public = 16,
        NonPublic = 32
    }

    public class FieldInfo
    {
        private readonly System.Reflection.FieldInfo _field;

        internal FieldInfo(System.Reflection.FieldInfo field) => _field = field;

        /// <summary>
        /// A field value that is not an Il2CppSystem.Object, such as a plain number, comes back
        /// null here. Il2Cpp reflection boxes it instead.
        /// </summary>
        public Object GetValue(Object obj) => _field.GetValue(obj) as Object;
    }
}
