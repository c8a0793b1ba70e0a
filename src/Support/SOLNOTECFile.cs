using System;
using System.IO;

/*=============================================================================
  Module    : SOLNOTECFile.cs
  Purpose   : File system I/O operations under "/user/Data" for persistent 
              storage (devices, programs, and touch panels).
-------------------------------------------------------------------------------
  Write-aside pattern (write temporary file + replace/rename) for safe commits
  on embedded flash, plus marker flag files and sorted listings.
=============================================================================*/
namespace SOLNOTEC.Support
{
	/// <summary>
	/// SOLNOTEC file system helpers under /user/Data/ThirdParty/SOLNOTEC/.
	/// </summary>
	public class SOLNOTECFile
	{
		/// <summary>
		/// Standard directory for all SOLNOTEC common files.
		/// </summary>
		public const string getSOLNOTECDirectory = "/user/Data/ThirdParty/SOLNOTEC/";
		/// <summary>
		/// Standard directory for log files.
		/// </summary>
		public const string getSOLNOTECLogger = "/user/Data/ThirdParty/SOLNOTEC/logs/";
        /// <summary>
        /// Suffix for write-aside files before atomic rename onto the live name.
        /// </summary>
        public const string tempExtension = ".tmp";

        /// <summary>
        /// Enable for console debug.
        /// </summary>
        /// <remarks>
        /// Set to a delegate to receive extra data; set to null otherwise.
        /// </remarks>
        public static Action<string> onConsole;

		/// <summary>
		/// Method to set up our base directory.
		/// </summary>
		/// <remarks>
		/// Call any time before writing files under getSOLNOTECDirectory.
        /// </remarks>
		public static void checkDirectory()
		{
            // Write to console.
            onConsole?.Invoke("Checking directory '" + getSOLNOTECDirectory + "'");
			// Check for SOLNOTEC directory.
			DirectoryInfo solnotecDir = new DirectoryInfo(getSOLNOTECDirectory);
			// Directory exists, return.
			if (solnotecDir.Exists)
			{
				return;
			}
			DirectoryInfo userDataDir = new DirectoryInfo("/user/Data/ThirdParty");
			if (!userDataDir.Exists)
			{
				userDataDir.Create();
			}
			if (!solnotecDir.Exists)
			{
				solnotecDir.Create();
			}
        }

        /// <summary>
        /// Ensure a subdirectory exists.
        /// </summary>
        /// <param name="directory">Directory path.</param>
        public static void EnsureDirectory(string directory)
        {
            onConsole?.Invoke("Ensuring directory " + directory);
			// Check the root first for our method below.
			checkDirectory();
			// Check the directory exists, create if not.
			if (!Directory.Exists(directory))
            {
                // This also creates any missing parent directories.
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Write to a temporary file first, then swap them around.
        /// </summary>
        /// <remarks>
		/// The body is written to a temporary file which then replaces the
		/// existing file or is moved onto the final name.
		/// </remarks>
        /// <param name="directory">Target directory (created if needed).</param>
        /// <param name="fileName">Final file name.</param>
        /// <param name="contents">Full file body to write.</param>
        public static void WriteAtomic(string directory, string fileName, string contents)
        {
			// Write to console.
            onConsole?.Invoke("Dumping Atomic flags from " + directory + fileName);
            // Check directory again.
            EnsureDirectory(directory);
			// Temporary and final paths.
            string tempPath = Path.Combine(directory, fileName + tempExtension);
            // Path.Combine adds a separator where needed, but the console messages join directory
            // and fileName directly, so logged paths can differ from the real one. A rooted
            // fileName makes Path.Combine ignore directory.
            string finalPath = Path.Combine(directory, fileName);

            // This overwrites any .tmp file left behind by an earlier interrupted write.
            File.WriteAllText(tempPath, contents);
            // File.Move fails when the destination exists, which is why an existing file goes
            // through Replace instead.
            if (File.Exists(finalPath))
            {
                // If the final file disappears between the Exists check and Replace, the move
                // below handles it. Other failures propagate and can leave the .tmp file behind,
                // which List skips.
                try
                {
                    // The live file is swapped for the temporary one in a single step. Passing
                    // null keeps no backup copy.
                    File.Replace(tempPath, finalPath, null);
                }
                catch (FileNotFoundException)
                {
					// Incomplete replace, try the file move method.
                    File.Move(tempPath, finalPath);
                }
            }
            else
            {
				// File doesn't exist, run the move method.
                File.Move(tempPath, finalPath);
            }
        }

        /// <summary>
        /// Method to delete a filename
        /// </summary>
        /// <remarks>
        /// Write to console, concatenates path, then deletes the file if it exists.
        /// </remarks>
        /// <param name="directory">
        /// Directory, (not path, filename) in string format: /directory.
        /// </param>
        /// <param name="fileName">Filename of the file to delete.</param>
        public static void Delete(string directory, string fileName)
        {
			// Write to console.
            onConsole?.Invoke("Cleaning up data in directory " + directory + fileName);
            string path = Path.Combine(directory, fileName);
			// Deleting from a missing directory would throw. With this check, a missing file or
			// directory is a no-op.
			if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Method to check if a file exists or not.
        /// </summary>
        /// <remarks>
        /// Writes a console message on every call so you know when this is used.
		/// The method checks if the filename exists or not and if it does, it returns true, else false.
        /// </remarks>
        /// <param name="directory">
        /// Directory, not including filename in string format: /directory.
        /// </param>
        /// <param name="fileName">Filename to check.</param>
        public static bool Exists(string directory, string fileName)
        {
			// Write to console.
            onConsole?.Invoke("Checking if file exists " + directory + fileName);
            return File.Exists(Path.Combine(directory, fileName));
        }

        /// <summary>
        /// Raise or clear a marker file.
        /// </summary>
        /// <remarks>
        /// When "on" is true the flag file is created with a timestamp body if
        /// it is missing; when false it is removed.
        /// </remarks>
        /// <param name="directory">
        /// Directory in string format: /directory.
        /// </param>
        /// <param name="fileName">Flag file name.</param>
        /// <param name="on">
        /// True to ensure the flag file exists, false to ensure it is gone.
        /// </param>
        public static void SetFlag(string directory, string fileName, bool on)
        {
            // Write to console.
			// Includes the change command.
            onConsole?.Invoke(string.Format("Setting flag '{0}{1}' to '{2}'", directory, fileName, on));
            if (on)
            {
                // An existing flag is left untouched, so its body keeps the time it was first
                // raised. Exists logs its own console line.
                if (!Exists(directory, fileName))
                {
                    // The timestamp is local time, formatted with the current culture.
                    WriteAtomic(directory, fileName, string.Format("Asserted:{0}", DateTime.Now));
                }
                return;
            }
            // Clearing a flag that is not set does nothing.
            Delete(directory, fileName);
        }

        /// <summary>
        /// Method to list an array of filenames from a folder.
        /// </summary>
        /// <remarks>
        /// Sorted by filename in ordinal (case-sensitive) order; temporary
        /// write-aside files are skipped.
        /// </remarks>
        /// <param name="directory">
        /// Directory in "/directory" format.
        /// </param>
        /// <param name="filter">
        /// Optional filter: *.xml etc.. - default "*".
        /// </param>
        /// <returns>
        /// List of files in that folder, sorted name order.
        /// </returns>
        public static string[] List(string directory, string filter = "*")
        {
			// Write to console.
            onConsole?.Invoke("Listing files in directory " + directory + filter);
            if (!Directory.Exists(directory))
            {
                // A missing directory gives an empty list rather than an exception.
                return new string[0];
            }
            var paths = Directory.GetFiles(directory, filter);
            var count = 0;
            // The array is sized for every match, then trimmed to the kept names by Array.Resize
            // below.
            var result = new string[paths.Length];
            foreach (var path in paths)
            {
                // The match ignores case, so files ending in ".TMP" are hidden too, even when
                // WriteAtomic did not write them.
                if (path.EndsWith(tempExtension, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Only names are returned. Pass them back with the same directory to Exists,
                // Delete or WriteAtomic.
                result[count++] = Path.GetFileName(path);
            }
            Array.Resize(ref result, count);
            // Ordinal order compares character codes, so "B.xml" sorts before "a.xml".
            Array.Sort(result, StringComparer.Ordinal);
            return result;
        }
    }
}
