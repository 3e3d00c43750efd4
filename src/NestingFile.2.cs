/*
 * Saves and loads a nesting together with its scene as a binary-formatted object graph, starting
 * from a file dialog, a file path or an open stream. The dialog and path overloads only open the
 * file and pass the stream on, and the stream overloads first run it through
 * SceneFile.AdaptSceneStream. The formatter then writes or reads the whole NestingFile with a
 * surrogate selector that empties certain types. On load, a binder also rejects any type outside a
 * fixed set. After a load the nesting's OnDeserializedSceneFile hook runs, and the dialog loader
 * also refuses files whose stored scene version is below 2.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using DentalConfig;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Runtime.Serialization.Formatters.Binary;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using GalaSoft.MvvmLight.Messaging;
using DentalGUIHelper;
using ExoNetBinarySerialization;
using ExoNetBinarySerialization.Extensions;

namespace DentalNesting
{
    [Serializable()]
    public class NestingFile
    {
        SceneFile m_SceneFile;  // write SceneFile serialization data first (and getter Scene reads first) => this avoids that services only loaded with Scene File initialization,e.g. ViewerSupportSettings
        /// <summary>
        /// The nesting that is written and read together with m_SceneFile; a loader may return a
        /// NestingFile whose nesting is null.
        /// </summary>
        public Nesting _nesting;
        /// <summary>
        /// Set from _nestingSceneVersionCurrently just before each write and checked by the dialog
        /// loader after reading.
        /// </summary>
        public double _nestingSceneVersion;

        /// <summary>
        /// m_SceneFile is built only when the nesting has a scene; otherwise it stays null and is
        /// written as null.
        /// </summary>
        public NestingFile(Nesting nesting)
        {
            this._nesting = nesting;
            if (nesting.Scene != null)
            {
                m_SceneFile = new SceneFile(nesting.Scene, null, Config.ApplicationSettings.VendorProductName);
            }
        }

        /// <summary>
        /// Copied into every file written; the dialog loader compares the stored value with the
        /// literal 2, not with this field.
        /// </summary>
        public static double _nestingSceneVersionCurrently = 2;

        public void Serialize(Stream in_fs)
        {
            int version = 0;
            float sceneVersionAsFoat = 0;
            // AdaptSceneStream may hand back the caller's stream or a different stream; only a
            // different one is disposed in the finally block, so the caller's stream is left open.
            Stream in_fs_onserialize = SceneFile.AdaptSceneStream(in_fs, false, ref sceneVersionAsFoat, ref version);
            if (in_fs_onserialize == null) throw new Exception("Invalid File Stream!");
            try
            {
                using (new HourGlassHolder())
                {
                    #region binary serialization switch
                    _nestingSceneVersion = _nestingSceneVersionCurrently; // first overwrite version again, s.t. not available values from DeserSoap are used

                    // Our selector is asked first and the default surrogates are chained behind
                    // it; on write no type filter wraps the binder.
                    IFormatter walkFormatter = BinaryFormatterFactory.NewBinaryFormatter()
                        .WithSurrogateSelector(() =>
                        {
                            NestingFileSurrogateSelector selector = new NestingFileSurrogateSelector();
                            selector.ChainSelector(ExoNetSurrogateSelector.CreateWithDefaultSurrogates(attemptToReplaceMismatchingType: true));
                            return selector;
                        })
                        .WithSerializationBinder(() => ExoNetSerializationBinder.CreateWithDefaultRebindings(Viewer.GetSerializationBinder()))
                        .Create();
                    walkFormatter.SerializeNoWarn(in_fs_onserialize, this);
                    #endregion
                }
            }
            finally
            {
                if ((in_fs_onserialize != null) && (in_fs_onserialize != in_fs))
                    in_fs_onserialize.Dispose();
            }
        }

        /// <summary>
        /// Mirrors Serialize(Stream): it adapts the stream, reads the graph, runs the nesting hook
        /// and disposes only an adapted stream.
        /// </summary>
        public static NestingFile Deserialize(Stream in_fs)
        {
            int version = 0;
            float sceneVersionAsFoat = 0;
            Stream in_fs_ondeserialize = SceneFile.AdaptSceneStream(in_fs, true, ref sceneVersionAsFoat, ref version);
            if (in_fs_ondeserialize == null) throw new Exception("Invalid File Stream!");

            if (in_fs_ondeserialize == null) throw new Exception("Invalid File Stream!");

            try
            {
                using (new HourGlassHolder())
                {
                    #region binary serialization switch
                    IFormatter walkFormatter = BinaryFormatterFactory.NewBinaryFormatter()
                        .WithSurrogateSelector(() =>
                        {
                            NestingFileSurrogateSelector selector = new NestingFileSurrogateSelector();
                            // On load the default surrogates use replaceTypeOnMissingData instead
                            // of the write side's attemptToReplaceMismatchingType.
                            selector.ChainSelector(ExoNetSurrogateSelector.CreateWithDefaultSurrogates(replaceTypeOnMissingData: true));
                            return selector;
                        })
                        .WithSerializationBinder(() => new NestingFileTypeFilter(ExoNetSerializationBinder.CreateWithDefaultRebindings(Viewer.GetSerializationBinder())))
                        .Create();

                    NestingFile walkResult = walkFormatter.DeserializeNoWarn<NestingFile>(in_fs_ondeserialize);
                    #endregion
                    // The hook runs only after the formatter has rebuilt the complete graph; a
                    // null result or a null nesting skips it.
                    if (walkResult != null && walkResult._nesting != null)
                    {
                        try
                        {
                            walkResult._nesting.OnDeserializedSceneFile();
                        }
                        catch (Exception e)
                        {
                            // The original failure is kept as the inner exception.
                            throw new Exception("Nesting.OnDeserializedSceneFile crashed", e);
                        }
                    }

                    return walkResult;
                }
            }
            finally
            {
                if ((in_fs_ondeserialize != null) && (in_fs_ondeserialize != in_fs))
                    in_fs_ondeserialize.Dispose();
            }
        }
        [OnDeserialized()]
        void OnSceneDeserialized(StreamingContext context)
        {
        }

        public void Serialize()
        {
            DentalGUIHelper.SaveFileDialog dlg = new DentalGUIHelper.SaveFileDialog();
            dlg.FileName = "Scene";
            dlg.DefaultExt = "dentalNesting";
            dlg.Filter = "Dental Nesting Scene (.dentalNesting)|*.dentalNesting";
            dlg.OverwritePrompt = true;
            dlg.AddExtension = true;
            // Cancelling the dialog writes nothing.
            if (dlg.ShowDialog() == true)
                this.Serialize(dlg.FileName);
        }

        public void Serialize(string fileName)
        {
            // FileMode.Create truncates an existing file, and the stream is closed even if
            // serializing throws.
            using (Stream fs = new FileStream(fileName, FileMode.Create))
            {
                Serialize(fs);
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or the file is too old; exceptions from
        /// reading the file reach the caller unchanged.
        /// </summary>
        public static NestingFile Deserialize()
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.FileName = "Scene.dentalNesting";
            dlg.DefaultExt = ".dentalNesting";
            dlg.Filter = "Dental Nesting Scene (.dentalNesting)|*.dentalNesting";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                NestingFile walkResult = Deserialize(dlg.FileName);

                if (walkResult != null)
                {
                    // A stored version of 0 or 1 fails this test, while a file written with the
                    // current value 2 passes.
                    if (walkResult._nestingSceneVersion == 0 || walkResult._nestingSceneVersion < 2)
                    {
                        ExoMessageBox.Show(ConfigBase.Translation["UnableToLoadScene"]);
                        if (walkResult._nesting != null)
                            walkResult._nesting.Dispose();
                        return null;
                    }
                }

                return walkResult;
            }
            return null;
        }

        public static NestingFile Deserialize(string fileName)
        {
            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using (Stream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return Deserialize(fs);
            }
        }

        /// <summary>
        /// A surrogate that writes no members and whose SetObjectData returns null.
        /// </summary>
        public class NestingFileSerializeDelegates : ISerializationSurrogate
        {
            public NestingFileSerializeDelegates()
            {
            }

            #region ISerializationSurrogate Members

            public void GetObjectData(object obj,
              SerializationInfo info, StreamingContext context)
            {
            }

            public object SetObjectData(object obj,
              SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return null;
            }

            #endregion
        }

        /// <summary>
        /// Acts as its own surrogate: for the type names it filters out it returns itself, and its
        /// GetObjectData adds no members, so those objects' data is neither written nor restored.
        /// </summary>
        public class NestingFileSurrogateSelector : SurrogateSelector, ISerializationSurrogate
        {
            /// <summary>
            /// True when the command line contains "/mapAssemblyName"; each type looked up is then
            /// written to the trace.
            /// </summary>
            private static bool ShowSerializationInfo = System.Environment.CommandLine.Contains("/mapAssemblyName");
            private NestingFileSerializeDelegates sd = new NestingFileSerializeDelegates();

            public override void ChainSelector(ISurrogateSelector selector)
            {
                base.ChainSelector(selector);
            }

            public override ISurrogateSelector GetNextSelector()
            {
                return base.GetNextSelector();
            }

            /// <summary>
            /// Types marked IgnoreTypeInSerialization get no surrogate and no next selector. Other
            /// types are looked up through the base and the chained selectors before the name
            /// filter below can override the result.
            /// </summary>
            public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                string typeName = type.FullName;
                if (ShowSerializationInfo)
                    Trace.WriteLine("GetSurrogate:" + typeName);

                if (type.IsDefined(typeof(IgnoreTypeInSerialization), true))
                {
                    selector = null;
                    return null;
                }

                ISurrogateSelector outSelector;
                ISerializationSurrogate walkSerSurrogate = base.GetSurrogate(type, context, out outSelector);
                if (type.IsDefined(typeof(IgnoreTypeInSerialization), true))
                {
                    selector = null;
                    return null;
                }
                selector = outSelector;

                // Matching is by substring of the full name, so any type with "Dispatcher"
                // anywhere in it is caught. The full name of a generic type includes the qualified
                // names of its arguments, so a List of a DentalHelperLib type matches too, and
                // DentalHelperLib types whose name contains "NestingFile" are let through.
                if( typeName.Contains("IRegistration3DTool") ||
                    typeName.Contains("RegistrationToolSingleClick") ||
                    typeName.Contains("Dispatcher") ||
                    typeName.Contains(".NestingQueue") ||
                    typeName.Contains(".MaterialLibrary") ||
                    typeName.Contains("DentalProcessor") ||
                    (typeName.Contains("DentalHelperLib") && (!typeName.Contains("NestingFile")))
                    )
                { // no unhandled serialized types - avoid crash due to maintained assemblyinfo from the serialized files
                    // The chained selector found above is dropped, so this selector alone handles
                    // the type.
                    selector = null;
                    return this;
                }
                return walkSerSurrogate;
            }

            #region ISerializationSurrogate Members

            public void GetObjectData(object obj,
              SerializationInfo info, StreamingContext context)
            {
            }

            public object SetObjectData(object obj,
              SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return null;
            }

            #endregion
        }

        /// <summary>
        /// Resolves type names through the viewer's binder after discarding some names; a null
        /// return leaves the type unresolved instead of throwing.
        /// </summary>
        public class NestingFileBinder : SerializationBinder
        {
            private static bool ShowSerializationInfo = System.Environment.CommandLine.Contains("/mapAssemblyName");
            /// <summary>
            /// Fetched once per binder instance when it is constructed.
            /// </summary>
            SerializationBinder ViewerBinder = Viewer.GetSerializationBinder();
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (ShowSerializationInfo)
                    Trace.WriteLine("BindToType: Assembly=" + assemblyName + " Type=" + typeName);

                if (assemblyName.Contains("ProcessorControl"))
                    return null;

                // DentalHelperLib types are discarded unless their name contains "SceneFile".
                if (assemblyName.Contains("ProcessorControl") ||
                    (assemblyName.Contains("DentalHelperLib") && (!typeName.Contains("SceneFile"))))
                {
                    if (ShowSerializationInfo)
                        Trace.WriteLine("Discarding BindToType: Assembly=" + assemblyName + " Type=" + typeName);

                    return null;
                }

                // Names that the viewer's binder cannot resolve are traced as warnings and also
                // return null.
                Type viewerType = ViewerBinder.BindToType(assemblyName, typeName);
                if (viewerType == null)
                {
                    if (ShowSerializationInfo)
                        Trace.WriteLine("Warning: Deserialization could not find BindToType: Assembly=" + assemblyName + " Type=" + typeName);

                    return null;
                }
                else
                    return viewerType;
            }
        }

        /// <summary>
        /// Reads only the types a nesting file holds, so that a file from elsewhere cannot make the formatter build
        /// other objects: all types of the program's own assemblies except delegates, and of the framework only
        /// plain values (primitives, enums, structs) and the collections and classes that the scene's types keep.
        /// Any other type stops the load.
        /// </summary>
        public class NestingFileTypeFilter : SerializationBinder
        {
            /// <summary>
            /// Matched against the generic type definition's full name, so
            /// "System.Collections.Generic.List`1" covers a List of any element type that itself
            /// passes the check; a nested type is written with '+'.
            /// </summary>
            static readonly string[] FrameworkClassesInNestingFiles = {
                "System.Object", "System.WeakReference", "System.Tuple`4", "System.Text.RegularExpressions.Regex", "System.Drawing.Bitmap",
                "System.Collections.Generic.List`1", "System.Collections.Generic.Dictionary`2", "System.Collections.Generic.HashSet`1",
                "System.Collections.Generic.SortedDictionary`2", "System.Collections.Generic.SortedDictionary`2+KeyValuePairComparer", "System.Collections.Generic.TreeSet`1" };
            readonly SerializationBinder typeBinder;

            public NestingFileTypeFilter(SerializationBinder typeBinder)
            {
                this.typeBinder = typeBinder;
            }

            /// <summary>
            /// Unlike NestingFileBinder, a name the inner binder cannot resolve aborts the load
            /// instead of returning null.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = typeBinder.BindToType(assemblyName, typeName);
                if (type == null || !IsTypeOfNestingFiles(type))
                    throw new SerializationException("Type not allowed in a nesting file: " + typeName + ", " + assemblyName);
                return type;
            }

            /// <summary>
            /// Example: List of Foo[] with Foo from a non-framework assembly. The generic argument
            /// Foo[] recurses to its element Foo, which passes as a non-delegate; then List`1 from
            /// the core library is not a value type, and its definition name is in the list, so the
            /// result is true.
            /// </summary>
            static bool IsTypeOfNestingFiles(Type type)
            {
                // Arrays, pointers and by-ref types are judged by their element type, so int[][]
                // recurses twice down to Int32.
                if (type.HasElementType)
                    return IsTypeOfNestingFiles(type.GetElementType());
                if (type.IsGenericType && !type.GetGenericArguments().All(IsTypeOfNestingFiles))
                    return false;
                string assembly = type.Assembly.GetName().Name;
                // Any assembly other than the core library, "System", "WindowsBase" or names
                // starting with "System.", "Microsoft." or "Presentation" counts as the program's
                // own. This includes third-party libraries, whose types pass unless they derive
                // from Delegate.
                if (type.Assembly != typeof(object).Assembly && assembly != "System" && assembly != "WindowsBase"
                    && !assembly.StartsWith("System.") && !assembly.StartsWith("Microsoft.") && !assembly.StartsWith("Presentation"))
                    return !typeof(Delegate).IsAssignableFrom(type);
                // Every framework value type passes, including enums and structs such as DateTime.
                if (type.IsValueType)
                    return true;
                // For a constructed generic type the arguments were already checked above, so only
                // its definition's name is compared here.
                string name = (type.IsGenericType ? type.GetGenericTypeDefinition() : type).FullName;
                // The comparers that the dictionaries and sets store with their items.
                return FrameworkClassesInNestingFiles.Contains(name) || (name.StartsWith("System.Collections.Generic.") && name.EndsWith("Comparer`1"));
            }
        }
    }
}
