// Replacement for DentalBaseDotNet's WeakReferenceT: a typed weak reference.
using System;

namespace DentalBaseDotNet
{
    /// <summary>A weak reference to a T: Target is the object while it is alive, else null.</summary>
    public class WeakReferenceT<T> where T : class
    {
        readonly WeakReference reference;

        public WeakReferenceT(T target) { reference = new WeakReference(target); }

        public T Target => reference.Target as T;
    }
}
