// Stand-in for the CAD's DentalData.Scene (the viewer the nesting works in) and its scene file: objects, camera and mouse state are kept, nothing is drawn.
using System;
using System.Drawing;
using System.IO;
using DentalBaseDotNet;

namespace DentalData
{
    /// <summary>The CAD's scene: a <see cref="Viewer"/> with the few additions the module uses.</summary>
    [Serializable]
    public class Scene : Viewer
    {
        /// <summary>True for scenes of hidden or background nestings, which are never shown.</summary>
        public virtual bool IsTemporaryOrBackgroundThreadSceneThatWillNeverBeShown => false;

        /// <summary>A debugging arrow (an arrow marker that is not saved with the scene).</summary>
        public ArrowObject AddDebugArrow(Vec3 start, Vec3 end, Color color)
        {
            ArrowObject arrow = AddArrowMarker(start, end, color);
            arrow.SerializationDisabled = true;
            return arrow;
        }
    }

    /// <summary>The scene of a hidden nesting or of one on a background thread: never shown.</summary>
    [Serializable]
    public class TemporaryOrBackgroundThreadScene : Scene
    {
        public TemporaryOrBackgroundThreadScene() { IsInitialized = false; }

        public override bool IsTemporaryOrBackgroundThreadSceneThatWillNeverBeShown => true;
    }

    /// <summary>
    /// The scene part of a saved nesting: the scene itself, the product that wrote it and the format version. The
    /// stand-in adds no header of its own to the stream: AdaptSceneStream hands the stream through.
    /// </summary>
    [Serializable]
    public class SceneFile
    {
        public const int CurrentVersion = 1;

        public SceneFile(Scene scene, object options, string vendorProductName)
        {
            Scene = scene;
            VendorProductName = vendorProductName;
            Version = CurrentVersion;
        }

        public Scene Scene { get; }
        public string VendorProductName { get; }
        public int Version { get; }

        /// <summary>The stream to write (deserialize false) or read (true) the scene through: the same stream here; the versions are set to the current ones.</summary>
        public static Stream AdaptSceneStream(Stream stream, bool deserialize, ref float sceneVersion, ref int version)
        {
            sceneVersion = CurrentVersion;
            version = CurrentVersion;
            return stream;
        }
    }
}
