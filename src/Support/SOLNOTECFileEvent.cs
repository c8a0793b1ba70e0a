using System;
using System.IO;

/*=============================================================================
  Module    : SOLNOTECFileEvent.cs
  Purpose   : Simpl-friendly snapshot of a file system change.
-------------------------------------------------------------------------------
  Value copies posted by SOLNOTECFileWatcher so callbacks only hold plain values.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Value snapshot for one file or folder change event.
    /// </summary>
    public class SOLNOTECFileEvent
    {
        /// <summary>
        /// Only Renamed events fill the "old" fields; for every other change they stay null.
        /// </summary>
        WatcherChangeTypes mChange;
        string mFullPath;
        /// <summary>
        /// Relative to the watched folder with '/' separators, e.g. "sub/a.txt", with folder "sub"
        /// and name "a.txt".
        /// </summary>
        string mRelativePath;
        string mFolder;
        string mName;
        bool mIsDirectory;
        string mOldFullPath;
        string mOldRelativePath;
        string mOldName;

        /// <summary>Minimum constructor.</summary>
        public SOLNOTECFileEvent()
        {
        }
        
        /// <summary>
        /// Get or Set Change.
        /// </summary>
        public WatcherChangeTypes change
        {
            get { return mChange; }
            set { mChange = value; }
        }

        /// <summary>
        /// Get or Set FullPath.
        /// </summary>
        public string fullPath
        {
            get { return mFullPath; }
            set { mFullPath = value; }
        }

        /// <summary>
        /// Get or Set RelativePath.
        /// </summary>
        public string relativePath
        {
            get { return mRelativePath; }
            set { mRelativePath = value; }
        }

        /// <summary>
        /// Get or Set Folder.
        /// </summary>
        public string folder
        {
            get { return mFolder; }
            set { mFolder = value; }
        }

        /// <summary>
        /// Get or Set Name.
        /// </summary>
        public string name
        {
            get { return mName; }
            set { mName = value; }
        }

        /// <summary>
        /// Get or Set IsDirectory.
        /// </summary>
        public bool isDirectory
        {
            get { return mIsDirectory; }
            set { mIsDirectory = value; }
        }

        /// <summary>
        /// Get or Set OldFullPath.
        /// </summary>
        public string oldFullPath
        {
            get { return mOldFullPath; }
            set { mOldFullPath = value; }
        }

        /// <summary>
        /// Get or Set OldRelativePath.
        /// </summary>
        public string oldRelativePath
        {
            get { return mOldRelativePath; }
            set { mOldRelativePath = value; }
        }

        /// <summary>
        /// Get or Set OldName.
        /// </summary>
        public string oldName
        {
            get { return mOldName; }
            set { mOldName = value; }
        }

        /// <summary>
        /// Logging override to debug what we got.
        /// </summary>
        /// <returns>
        /// String: Human-readable of the values assigned (for logs).
        /// </returns>
        public override string ToString()
        {
            // A rename prints both paths, e.g. "Renamed a.txt -> b.txt"; every other change prints
            // only the current relative path.
            if (change == WatcherChangeTypes.Renamed)
            {
                return string.Format("{0} {1} -> {2}", change, oldRelativePath, relativePath);
            }
            return string.Format("{0} {1}", change, relativePath);
        }
    }
}
