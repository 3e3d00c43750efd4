/*
 * Builds a scene object on a nesting's scene, from a file or empty, named NestingCollider with
 * serialization off, and bundles two inherited mesh setup calls into one method.
 */
using DentalBaseDotNet;
using System;

namespace DentalNesting
{
    [Serializable]
    public class NestingCollisionObject : ViewerObject
    {
        public NestingCollisionObject(Nesting nesting, string fileName) : base(nesting.Scene, fileName, true, false) {
            NameShort = "NestingCollider";
            SerializationDisabled = true;
        }

        public NestingCollisionObject(Nesting nesting) : base(nesting.Scene) {
            NameShort = "NestingCollider";
            SerializationDisabled = true;
        }

        /// <summary>
        /// Runs the ray setup first, then the point-search setup.
        /// </summary>
        public void InitMeshAccelerators() {
            InitMeshAcceleratorsForRays();
            InitMeshAcceleratorsForPointSearch();
        }
    }
}
