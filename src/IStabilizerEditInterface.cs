/*
 * Abstract viewer-object base for stabilizer editing, built through a static creator delegate that
 * callers assign; subclasses supply IsActive.
 */
using DentalBaseDotNet;
using System;

namespace DentalNesting
{
    [Serializable()]
    public abstract class IStabilizerEditInterface : ViewerObject
    {

        #region repository

        public delegate IStabilizerEditInterface IStabilizerEditInterfaceCreatorDelegate(Stabilizer stab);
        public static IStabilizerEditInterfaceCreatorDelegate IStabilizerEditInterfaceCreator;

        #endregion
        /// <summary>
        /// Returns null while no creator is assigned; otherwise returns whatever the creator builds
        /// for the stabilizer.
        /// </summary>
        private static IStabilizerEditInterface Create(Stabilizer stab)
        {
            if (IStabilizerEditInterfaceCreator == null)
                return null;
            return IStabilizerEditInterfaceCreator(stab);
        }

        public IStabilizerEditInterface(Stabilizer stab)
            : base(stab.Viewer)
        {

        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        public abstract bool IsActive { get; set; }
    }
}
