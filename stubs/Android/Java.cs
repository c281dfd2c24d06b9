// Stand-in for Android's Java bindings (Java.Lang, Java.Util): the base object of every Android type
// and the class handle used by ComponentName. No Exception, Math or String type here: the app imports
// Java.Lang next to System.
using System;

namespace Java.Lang
{
    public class Object { }

    public sealed class Class : Object
    {
        Class(Type type) { Type = type; }

        internal Type Type { get; }

        public static Class FromType(Type type) => new Class(type);
    }

    public class RuntimeException : System.Exception
    {
        public RuntimeException(string message) : base(message) { }
    }
}

namespace Java.Util
{
    // Imported by LocationService without using a type from it.
    public sealed class Locale : Java.Lang.Object { }
}
