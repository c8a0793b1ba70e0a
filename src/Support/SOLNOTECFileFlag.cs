using System;
using System.IO;

/*=============================================================================
  Module    : SOLNOTECFileFlag.cs
  Purpose   : Edge-checking, thread-safe class mapping a flag file to a bool.
              Intended as a standard configuration switch for apps and
              drivers, e.g. start (true) or stop (false) logging just by
              copying a file into or removing it from a folder such as
              /user/Data/ThirdParty/SOLNOTEC/...
-------------------------------------------------------------------------------
  Builds on SOLNOTECFileWatcher: absence/presence of one file maps to a bool,
  sets isSet, and raises onChanged once per edge.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Boolean flag mapped to the presence of a marker file.
    /// </summary>
    /// <remarks>
    /// Logging state and console debug state (on/off) are the obvious use-cases. The callback is raised only on
    /// a change, so no program-side edge detection is needed. Start() when the app is ready;
    /// it creates the watched folder if it is missing.
    /// </remarks>
    public class SOLNOTECFileFlag : IDisposable
    {
        /// <summary>
        /// Debug hook for lifecycle messages (setup, start, stop, low-level events).
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Debug hook for unexpected faults while starting, watching, or
        /// dispatching.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Notifies when the flag transitions between clear and set.
        /// </summary>
        /// <remarks>
        /// Invoked only on a clear↔set edge, never once per raw file event.
        /// Runs on the watcher's thread or on the thread calling Start().
        /// </remarks>
        public Action<bool> onChanged;

        /// <summary>
        /// Flag for bool.
        /// </summary>
        private bool mIsSet;

        /// <summary>
        /// Directory where our flags exist.
        /// </summary>
        private readonly string mDirectory;

        /// <summary>
        /// Filename of the Flag to watch.
        /// </summary>
        private readonly string mFileName;

        /// <summary>
        /// Internal: watcher for the marker file.
        /// </summary>
        private SOLNOTECFileWatcher mWatcher;

        /// <summary>
        /// Disposed state.
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// Internal: lock object for flag.
        /// </summary>
        private readonly object mFlagLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="directory">Folder to watch (created on Start).</param>
        /// <param name="fileName">Exact marker file, e.g. debug.flag</param>
        public SOLNOTECFileFlag(string directory, string fileName)
        {
            mDirectory = directory;
            mFileName = fileName;
        }

        /// <summary>
        /// Monitor if the set flag is there or not.
        /// </summary>
        /// <remarks>
        /// True when the configured marker file was last seen to exist.
        /// </remarks>
        public bool isSet
        {
            get { return mIsSet; }
        }

        /// <summary>
        /// Store the flag state.
        /// </summary>
        /// <param name="set">
        /// True if flag is there, else on missing flag it's false.
        /// </param>
        private void setFlag(bool set)
        {
            // Only called from delegateSet while mFlagLock is held.
            mIsSet = set;
        }

        /// <summary>
        /// Dispose of the flag. Idempotent. Can be issued from SIMPL.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Disposing watcher on " + mDirectory + mFileName);
            // Set before the watcher is disposed, so events already in flight are dropped by
            // delegateSet.
            mDisposed = true;
            try
            {
                mWatcher?.Dispose();
                mWatcher = null;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Watcher dispose failed", ex);
            }
        }

        /// <summary>
        /// Start the checking of flag exists or not.
        /// </summary>
        /// <remarks>
        /// If the folder is not there, it will create it.
        /// </remarks>
        public void Start()
        {
            // Write to console.
            onConsole?.Invoke("Starting watcher on " + mDirectory + mFileName);
            // Run the method.
            try
            {
                // Created first so the watcher has a folder to attach to.
                SOLNOTECFile.EnsureDirectory(mDirectory);
                // Watch the directory for the marker file.
                mWatcher = new SOLNOTECFileWatcher(mDirectory, mFileName, false);
                mWatcher.onConsole = watcherConsole;
                mWatcher.onException = watcherException;
                mWatcher.onCreated = watcherCreated;
                mWatcher.onDeleted = watcherDeleted;
                mWatcher.onLost = watcherLost;
                mWatcher.Start();
                // Read after the watcher is running, so a file that appears in between is caught
                // either here or by its event. mIsSet starts false, so onChanged fires here only
                // if the marker already exists.
                delegateSet(SOLNOTECFile.Exists(mDirectory, mFileName));
            }
            // Otherwise report the error.
            catch (Exception ex)
            {
                onException?.Invoke("Start failed", ex);
            }
        }

        /// <summary>
        /// Apply the current level and raise onChanged on an edge.
        /// </summary>
        /// <param name="set">
        /// Whether the marker exists right now.
        /// </param>
        private void delegateSet(bool set)
        {
            onConsole?.Invoke(string.Format("Delegate flag {0}{1}: isSet={2}", mDirectory, mFileName, set));
            // After Dispose no further edges are delivered.
            if (mDisposed)
            {
                return;
            }
            lock (mFlagLock)
            {
                // Repeated events for the same state, such as two Created events in a row, raise
                // nothing.
                if (set == isSet)
                {
                    // Same as before the last file change reported.
                    return;
                }
                setFlag(set);
                try
                {
                    // Invoked while mFlagLock is held, so edges are delivered one at a time and in
                    // order.
                    onChanged?.Invoke(set);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("onChanged handler failed", ex);
                }
            }
        }

        /// <summary>
        /// Watcher onConsole message.
        /// </summary>
        /// <param name="message">
        /// Message to output to the console log.
        /// </param>
        private void watcherConsole(string message)
        {
            onConsole?.Invoke(message);
        }

        /// <summary>
        /// Watcher onException.
        /// </summary>
        /// <remarks>
        /// Forwards the message and exception to onException.
        /// </remarks>
        /// <param name="message">
        /// String.
        /// </param>
        /// <param name="ex">
        /// Exception.
        /// </param>
        private void watcherException(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }

        /// <summary>
        /// Watcher onCreated
        /// </summary>
        /// <param name="fileEvent">
        /// SOLNOTECFileEvent.
        /// </param>
        private void watcherCreated(SOLNOTECFileEvent fileEvent)
        {
            // A rename onto the marker name also arrives here, as Created.
            delegateSet(true);
        }

        /// <summary>
        /// Delegate onDeleted.
        /// </summary>
        /// <param name="fileEvent">
        /// SOLNOTECFileEvent.
        /// </param>
        private void watcherDeleted(SOLNOTECFileEvent fileEvent)
        {
            // A rename away from the marker name also arrives here, as Deleted.
            delegateSet(false);
        }

        /// <summary>
        /// Watcher onLost
        /// </summary>
        private void watcherLost()
        {
            // Events may have been lost, so the real state is re-read instead of being inferred.
            delegateSet(SOLNOTECFile.Exists(mDirectory, mFileName));
        }
    }
}
