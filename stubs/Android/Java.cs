// Stands in for the Java.* binding types of Mono.Android that src/ names.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Always IntPtr.Zero, whereas bound Java objects in Mono.Android carry a JNI handle.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { }
        public static implicit operator Object(int value) => new Boxed(value);
        public static explicit operator int(Object value) => (int)((Boxed)value).Value;

        private sealed class Boxed : Object
        {
            public readonly object Value;
            public Boxed(object value) { Value = value; }
            public override string ToString() => Value.ToString();
        }
    }
}

namespace Java.IO { public class File { } }
namespace Java.Net { public class URL { } }
namespace Java.Interop { public class JniEnvironment { } }
