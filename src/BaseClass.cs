using System;

namespace Ixdalin.Omneo.Helpers
{
    /// <summary>
    /// Base of the disposable classes: keeps whether the object has been disposed.
    /// </summary>
    public abstract class BaseClass : IDisposable
    {
        /// <summary>
        /// Gets whether the object has been disposed.
        /// </summary>
        public bool Disposed { get; private set; }

        /// <summary>
        /// Releases the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the object's resources; derived classes release their own and call this last.
        /// </summary>
        /// <param name="disposing">True when called from Dispose.</param>
        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }
    }
}
