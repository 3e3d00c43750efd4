/*
 * Writes a nesting scene to a stream and reads it back with a binary formatter. The stream is
 * first passed through SceneFile.AdaptSceneStream, and the formatter uses a chained surrogate
 * selector and a rebinding binder. The file-dialog and file-name overloads only choose a path and
 * open a FileStream; the stream overloads do the actual work. After loading, a recorded scene load
 * exception disposes the nesting and is rethrown; otherwise the nesting's post-load hook runs. The
 * dialog load also rejects files stamped below version 2.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using DentalHelperLib;
using DentalData;
using DentalConfig;
using DentalBaseDotNet;
using ExoNetBinarySerialization;
using ExoNetBinarySerialization.Extensions;
using DentalGUIHelper;

namespace DentalNesting
{
	/// <summary>
	/// 
	/// This class is to store Scene infomation.
	/// 
	/// </summary>
	[System.Serializable]
	public class NestingFile
	{
		#region Members
		/// <summary>
		/// Stays null when the nesting has no scene at construction.
		/// </summary>
		private SceneFile _SceneFile;
        public Nesting _nesting;

		// For Version Check
		public double _nestingSceneVersion;
        /// <summary>
        /// Copied into _nestingSceneVersion on every save, so each new file carries 2; the dialog
        /// load refuses anything lower.
        /// </summary>
        public static double _nestingSceneVersionCurrently = 2;

		#endregion

		#region Construction

		public NestingFile( Nesting nesting )
		{
            _nesting = nesting;

            if( nesting.Scene != null ) {
                _SceneFile = new SceneFile(nesting.Scene, null, Config.ApplicationSettings.VendorProductName);
            }
		}

		#endregion

		#region Serialization

		public void Serialize(Stream in_fs)
		{
			int end;
			float sdp1;
			// The false flag selects the write direction. The returned stream may differ from
			// in_fs, and the sdp1 and end outputs are not used here.
			Stream fs = SceneFile.AdaptSceneStream( in_fs, false, out sdp1, out end );
			if ( fs == null ) {
				throw new Exception( "Invalid File Stream!" );
			}
			try {
				using ( new HourGlassHolder() ) {
					// Stamped before serializing so that the version is written as part of this
					// object.
					_nestingSceneVersion = _nestingSceneVersionCurrently;
					Func<SurrogateSelector> selectorInit = () => {
						var res = new NestingFileSurrogateSelector();
						// Custom rules are checked first, and types they do not intercept fall
						// through to the chained default surrogates via base.GetSurrogate.
						res.ChainSelector(ExoNetSurrogateSelector.CreateWithDefaultSurrogates(true, false));
						return res;
					};
					Func<SerializationBinder> binderInit = () => { return ExoNetSerializationBinder.CreateWithDefaultRebindings( Viewer.GetSerializationBinder() ); };
					BinaryFormatterFactory.NewBinaryFormatter().WithSurrogateSelector(selectorInit).WithSerializationBinder(binderInit).Create().SerializeNoWarn(fs, this);
				}
			}
			finally {
				// Only the adapter stream is disposed here; in_fs belongs to the caller, who
				// closes it.
				if ( fs != null && fs != in_fs ) {
					fs.Dispose();
				}
			}
		}

		public static NestingFile Deserialize( Stream in_fs )
		{
			int end;
			float sdp1;
			// Same adaptation as Serialize, but with the read flag set.
			Stream fs = SceneFile.AdaptSceneStream( in_fs, true, out sdp1, out end );
			if ( fs == null ) {
				throw new Exception( "Invalid File Stream!" );
			}

			if ( fs == null ) {
				throw new Exception( "Invalid File Stream!" );
			}

			try {
				using ( new HourGlassHolder() ) {
					Func<SurrogateSelector> selectorInit = () => {
						var res = new NestingFileSurrogateSelector();
						res.ChainSelector(ExoNetSurrogateSelector.CreateWithDefaultSurrogates(false, true));
						return res;
					};
					Func<SerializationBinder> binderInit = () => { return ExoNetSerializationBinder.CreateWithDefaultRebindings( Viewer.GetSerializationBinder() ); };
					NestingFile nesting = BinaryFormatterFactory.NewBinaryFormatter().WithSurrogateSelector(selectorInit).WithSerializationBinder(binderInit).Create().DeserializeNoWarn<NestingFile>(fs);

					// The scene records its own load failure rather than throwing
					// mid-deserialization, so the failure is checked here after the graph is
					// built.
					if ( nesting != null && nesting._nesting != null ) {
						Exception e = nesting._nesting.Scene?.SerializationLastLoadException;
						if ( e != null ) {
							try {
								// The half-loaded nesting is disposed before rethrowing. A failure
								// while disposing is only reported, so the original load exception
								// is the one that escapes.
								nesting._nesting.Dispose();
							}
							catch ( Exception ee ) {
								ErrorReporting.HandleException( ee, true );
							}
							throw e;
						}
						else {
							try {
								// Runs only when the scene loaded without error. Any failure is
								// wrapped so the caller sees which step failed.
								nesting._nesting.OnDeserializedSceneFile();
							}
							catch ( Exception eee ) {
								throw new Exception( "Nesting.OnDeserializedSceneFile crashed", eee );
							}
						}
					}

					return nesting;
				}
			}
			finally {
				if ( fs != null && fs != in_fs ) {
					fs.Dispose();
				}
			}
		}

		[OnDeserialized]
		private void OnSceneDeserialized( StreamingContext context )
		{
		}
		#endregion

		#region Access
		public void Serialize()
		{
			SaveFileDialog sd = new SaveFileDialog();
			sd.FileName = "Scene";
			sd.DefaultExt = "dentalNesting";
			sd.Filter = "Dental Nesting Scene (.dentalNesting)|*.dentalNesting";
			sd.OverwritePrompt = true;
			sd.AddExtension = true;
			// ShowDialog returns bool?, so a cancelled or closed dialog (false or null) skips
			// saving.
			if ( sd.ShowDialog() == true ) {
				Serialize( sd.FileName );
			}
		}

		public void Serialize( String fileName )
		{
			// FileMode.Create truncates an existing file before writing.
			using ( FileStream fs = new FileStream( fileName, FileMode.Create ) ) {
				Serialize( fs );
			}
		}

		public static NestingFile Deserialize()
		{
			System.Windows.Forms.OpenFileDialog sd = new System.Windows.Forms.OpenFileDialog();
			sd.FileName = "Scene.dentalNesting";
			sd.DefaultExt = ".dentalNesting";
			sd.Filter = "Dental Nesting Scene (.dentalNesting)|*.dentalNesting";

			// The as cast gives null when the main window does not implement the Forms interface,
			// and the dialog then opens without that owner.
			System.Windows.Forms.IWin32Window owner = Application.Current?.MainWindow as System.Windows.Forms.IWin32Window;
			if ( sd.ShowDialog( owner ) == System.Windows.Forms.DialogResult.OK ) {
				NestingFile nesting = Deserialize( sd.FileName );
				if ( nesting != null ) {
					// Version 0 is the field default, so it covers files that never stored a
					// version. For example, a file stamped 1 shows the message, has its nesting
					// disposed and yields null.
					if ( nesting._nestingSceneVersion == 0 || nesting._nestingSceneVersion < 2 ) {
						ExoMessageBox.Show( ConfigBase.Translation["UnableToLoadScene"] );
						if ( nesting._nesting != null ) {
							nesting._nesting.Dispose();
						}

						return null;
					}
				}
				return nesting;
			}
			return null;
		}

		public static NestingFile Deserialize( String fileName )
		{
			// FileShare.ReadWrite lets the file be read while another handle has it open for
			// writing.
			using ( FileStream fs = new FileStream( fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) ) {
				return Deserialize( fs );
			}
		}


		/// <summary>
		/// Surrogate with empty bodies: it writes no fields and returns null on read.
		/// </summary>
		public class NestingFileSerializeDelegates : System.Runtime.Serialization.ISerializationSurrogate
		{
			public void GetObjectData( Object obj, SerializationInfo info,
				StreamingContext context )
			{
			}
			public Object SetObjectData( Object obj, SerializationInfo info,
				StreamingContext context, ISurrogateSelector selector )
			{
				return null;
			}
		}

		public class NestingFileSurrogateSelector : SurrogateSelector, ISerializationSurrogate
		{
			private NestingFileSerializeDelegates sd = new NestingFileSerializeDelegates();
			/// <summary>
			/// Read once per process from the command line, and it turns on trace output of each
			/// type looked up.
			/// </summary>
			static private bool ShowSerializationInfo = System.Environment.CommandLine.Contains("/mapAssemblyName");
			public override void ChainSelector(ISurrogateSelector selector) {
				base.ChainSelector(selector);
			}
			public override ISurrogateSelector GetNextSelector() {
				return base.GetNextSelector();
			}
			public override ISerializationSurrogate GetSurrogate( Type type, StreamingContext context, out ISurrogateSelector selector )
			{
				string s = type.FullName;
				if ( ShowSerializationInfo ) {
					System.Diagnostics.Trace.WriteLine("GetSurrogate:" + s);
				}

				// Marked types get neither a surrogate nor a next selector, before any chained
				// selector is consulted.
				if ( type.IsDefined( typeof( IgnoreTypeInSerialization ), true ) ) {
					selector = null;
					return null;
				}

				ISurrogateSelector baseselector;
				// Walks the chained default selectors. Their result is kept unless the name filter
				// below overrides it.
				var baseResult = base.GetSurrogate( type, context, out baseselector );


				if ( type.IsDefined( typeof( IgnoreTypeInSerialization ), true ) ) {
					selector = null;
					return null;
				}

				selector = baseselector;

				// Matches substrings of the full type name. A type in a DentalHelperLib namespace
				// is intercepted unless its name contains NestingFile, so the file object itself
				// is still serialized normally. An intercepted type gets this selector as its
				// surrogate, so none of its fields are written.
				if ( s.Contains( "IRegistration3DTool" ) || s.Contains( "RegistrationToolSingleClick" ) || s.Contains( "Dispatcher" ) || 
					s.Contains( ".NestingQueue" ) || s.Contains(".MaterialLibrary") || s.Contains( "DentalProcessor" ) ||
					( s.Contains( "DentalHelperLib" ) && !s.Contains( "NestingFile" ) ) ) {

					if ( ShowSerializationInfo ) {
						System.Diagnostics.Trace.WriteLine("Ignoring GetSurrogate:" + s);
					}
					selector = null;
					return this;
				}
				return baseResult;


			}
			/// <summary>
			/// Invoked for intercepted types; it adds nothing to info.
			/// </summary>
			public void GetObjectData( Object obj, SerializationInfo info,
				StreamingContext context )
			{
			}
			public Object SetObjectData( Object obj, SerializationInfo info,
				StreamingContext context, ISurrogateSelector selector )
			{
				return null;
			}
		}

		public class NestingFileBinder : System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// Fallback binder for every name not rejected below.
			/// </summary>
			System.Runtime.Serialization.SerializationBinder ViewerBinder = Viewer.GetSerializationBinder();
			static private bool ShowSerializationInfo = System.Environment.CommandLine.Contains("/mapAssemblyName");

			public override System.Type BindToType(string assemblyName, string typeName)
			{
				if ( ShowSerializationInfo ) {
					Trace.WriteLine( "BindToType: Assembly=" + assemblyName + " Type=" + typeName );
				}
				if ( assemblyName.Contains( "ProcessorControl" ) ) {
					return null;
				}

				// A DentalHelperLib type binds only if its name contains SceneFile. For example,
				// DentalHelperLib.SceneFile resolves, while any other type from that assembly
				// returns null.
				if ( assemblyName.Contains( "ProcessorControl" ) || ( assemblyName.Contains( "DentalHelperLib" ) && !typeName.Contains( "SceneFile" ) ) ) {
					if ( ShowSerializationInfo ) {
						Trace.WriteLine( "Discarding BindToType: Assembly=" + assemblyName + " Type=" + typeName );
					}
					return null;
				}

				// A null result from the viewer binder is also returned as null, with a warning
				// traced only when tracing is on.
				Type bindToType = ViewerBinder.BindToType( assemblyName, typeName );
				if ( bindToType == null ) {
					if ( ShowSerializationInfo ) {
						Trace.WriteLine("Warning: Deserialization could not find BindToType: Assembly=" + assemblyName + " Type=" + typeName);
					}
					return null;
				}

				return bindToType;
			}
		}
		#endregion


	}
}
