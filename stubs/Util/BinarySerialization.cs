// Replacement for the maker's ExoNetBinarySerialization helpers: building a BinaryFormatter with surrogates and a type binder, and using it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace ExoNetBinarySerialization
{
    public static class BinaryFormatterFactory
    {
        /// <summary>Starts a BinaryFormatter: <c>NewBinaryFormatter().WithSurrogateSelector(...).WithSerializationBinder(...).Create()</c>.</summary>
        public static BinaryFormatterBuilder NewBinaryFormatter() => new BinaryFormatterBuilder();
    }

    /// <summary>Collects the parts of a BinaryFormatter; each part is made by its function when Create is called.</summary>
    public class BinaryFormatterBuilder
    {
        Func<ISurrogateSelector> surrogateSelector;
        Func<SerializationBinder> binder;

        public BinaryFormatterBuilder WithSurrogateSelector(Func<ISurrogateSelector> create)
        {
            surrogateSelector = create;
            return this;
        }

        public BinaryFormatterBuilder WithSerializationBinder(Func<SerializationBinder> create)
        {
            binder = create;
            return this;
        }

        public IFormatter Create() => new BinaryFormatter { SurrogateSelector = surrogateSelector?.Invoke(), Binder = binder?.Invoke() };
    }

    /// <summary>
    /// The selector to chain behind an application's own selector. The maker's version carries surrogates for types of
    /// its libraries that are not serializable; the types here are, so it adds none, and its options change nothing.
    /// </summary>
    public class ExoNetSurrogateSelector : SurrogateSelector
    {
        public static ExoNetSurrogateSelector CreateWithDefaultSurrogates(bool attemptToReplaceMismatchingType = false, bool replaceTypeOnMissingData = false) =>
            new ExoNetSurrogateSelector();
    }

    /// <summary>
    /// A binder that asks an inner binder first and then finds the type by its full name, ignoring the assembly version,
    /// so files written by another build of an assembly still load.
    /// </summary>
    public class ExoNetSerializationBinder : SerializationBinder
    {
        readonly SerializationBinder inner;

        ExoNetSerializationBinder(SerializationBinder inner) { this.inner = inner; }

        public static ExoNetSerializationBinder CreateWithDefaultRebindings(SerializationBinder inner) => new ExoNetSerializationBinder(inner);

        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = inner?.BindToType(assemblyName, typeName) ?? Type.GetType(typeName + ", " + assemblyName, false);
            if (type != null)
                return type;
            string simpleName = new AssemblyName(assemblyName).Name;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            return assemblies.Where(a => a.GetName().Name == simpleName).Concat(assemblies)
                .Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
        }

        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = null;
            typeName = null;
            inner?.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}

namespace ExoNetBinarySerialization.Extensions
{
    /// <summary>Serialization calls through IFormatter, without the obsolescence warnings of BinaryFormatter on newer .NET.</summary>
    public static class FormatterExtensions
    {
        public static void SerializeNoWarn(this IFormatter formatter, Stream stream, object graph) => formatter.Serialize(stream, graph);

        public static T DeserializeNoWarn<T>(this IFormatter formatter, Stream stream) => (T)formatter.Deserialize(stream);
    }
}
