/*
 * Watches a directory with FileSystemWatcher and turns its raw notifications into
 * SOLNOTECFileEvent objects with root-relative, forward-slash paths, delivered through public
 * callback fields. Start builds the watcher with no OS-level filter, and each handler checks names
 * against the instance's own wildcard pattern and drops .lock files. Directories that appear are
 * walked recursively so their contents are reported as Created too. Every delivery goes through
 * raise, which runs callbacks under one lock and stops delivering once Dispose has run.
 */
using System;
using System.IO;
 
namespace SOLNOTEC.Support
{
    public class SOLNOTECFileWatcher : IDisposable
    {
        /// <summary>
        /// Receives a trace line from nearly every method, including each filter check, so a
        /// handler here runs many times per file event.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Called for every delivered event, before the type-specific callback.
        /// </summary>
        public Action<SOLNOTECFileEvent> onEvent;
        public Action<SOLNOTECFileEvent> onCreated;
        public Action<SOLNOTECFileEvent> onChanged;
        public Action<SOLNOTECFileEvent> onDeleted;
        public Action<SOLNOTECFileEvent> onRenamed;
        /// <summary>
        /// Called after the underlying watcher reports an error; the watcher is not restarted here.
        /// </summary>
        public Action onLost;
 
        /// <summary>
        /// Recursion limit for walk: depths 0 to maxDepth - 1 are listed, so the default reaches 16
        /// levels below a new directory, and zero or less lists nothing.
        /// </summary>
        int fmaxDepth = 16;
        bool fstarted;
 
        readonly string fdir;
        readonly string fmatch;
        readonly bool fsubs;
 
        FileSystemWatcher fwatcher;
        /// <summary>
        /// Volatile because raise reads it on the watcher's event threads while Dispose sets it on
        /// the caller's thread.
        /// </summary>
        volatile bool fdisposed;
 
        readonly object flocker = new object();
 
        public SOLNOTECFileWatcher(string directory,string filter = "*",
                            bool includeSubdirectories = true)
        {
            // Trailing separators are removed so trim_root can strip the root as a prefix: "data/"
            // becomes "data", while a null, empty or all-separator path falls back to "./".
            string p = (directory ?? string.Empty).TrimEnd('/','\\');
            fdir  = p.Length == 0 ? "./" : p;
            fmatch = string.IsNullOrEmpty(filter) ? "*" : filter;
            fsubs = includeSubdirectories;
        }
 
        public string directory => fdir;
        public string filter    => fmatch;
        public bool   includeSubdirectories => fsubs;
        public bool   isRunning => fstarted;
 
        private void started(bool v) => fstarted = v;
 
        public int maxDepth
        {
            get { return fmaxDepth; }
            set { fmaxDepth = value;}
        }
 
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.Dispose dir=" + fdir);
            // Set before Stop so events still being handled on other threads are dropped in raise.
            fdisposed = true;
            Stop();
        }
 
        public bool Start()
        {
            onConsole?.Invoke($"SOLNOTECFileWatcher.Start dir={fdir} filter={fmatch} subs={fsubs}");
            try
            {
                // A disposed instance cannot be restarted, and a second Start while running keeps
                // the existing watcher.
                if (fdisposed) return false;
                if (isRunning) return true;
 
                if (!Directory.Exists(fdir))
                    Directory.CreateDirectory(fdir);
 
                // The OS filter stays "*" so renames whose old or new name alone matches still
                // arrive; fmatch is applied in the handlers.
                var w = new FileSystemWatcher(fdir, "*");
                fwatcher = w;
                w.IncludeSubdirectories = fsubs;
                // A 64 KiB buffer; when it overflows, the Error event fires in place of the lost
                // notifications.
                w.InternalBufferSize    = 65536;
                w.NotifyFilter = NotifyFilters.FileName |
                                 NotifyFilters.DirectoryName |
                                 NotifyFilters.Size |
                                 NotifyFilters.LastWrite;
 
                w.Created += handle_created;
                w.Changed += handle_changed;
                w.Deleted += handle_deleted;
                w.Renamed += handle_renamed;
                w.Error   += handle_error;
 
                w.EnableRaisingEvents = true;
                started(true);
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Watcher.Start", ex);
                // Disposes any half-configured watcher so a later Start can try again.
                Stop();
                return false;
            }
        }
 
        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.Stop dir=" + fdir);
            try
            {
                started(false);
 
                var w = fwatcher;
                // Cleared before disposing, so a repeated Stop, or the one inside Dispose, finds
                // null and returns.
                fwatcher = null;
                if (w == null) return;
 
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke("Watcher.Stop2", ex);
            }
        }
 
        private void handle_created(FileSystemEventArgs e)
        {
            onConsole?.Invoke("created: " + e.FullPath);
            // Checked at handling time; an entry already gone again is reported as a file.
            bool isDir = Directory.Exists(e.FullPath);
 
            if (is_accepted(e.Name))
                raise(create_event(WatcherChangeTypes.Created, e.FullPath, isDir));
 
            // The directory is walked whether or not its own name matches, so entries it already
            // holds, such as those of a folder moved in whole, are reported.
            if (isDir && fsubs)
                walk(e.FullPath, 0);
        }
 
        private void walk(string dir,int depth)
        {
            onConsole?.Invoke("walk: " + dir);
            if (depth >= maxDepth) return;
 
            // A directory that vanishes or cannot be read ends that branch silently; events
            // already raised from it stand, and its remaining entries are skipped.
            try
            {
                foreach (var file in Directory.GetFiles(dir))
                    if (is_accepted(Path.GetFileName(file)))
                        raise(create_event(WatcherChangeTypes.Created, file, false));
 
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    var info = new DirectoryInfo(sub);
                    // Reparse points such as symbolic links and junctions are not followed.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
 
                    if (is_accepted(info.Name))
                        raise(create_event(WatcherChangeTypes.Created, sub, true));
 
                    walk(sub, depth + 1);
                }
            }
            catch (DirectoryNotFoundException) { /* swallow */ }
            catch (IOException) { /* swallow */ }
            catch (UnauthorizedAccessException) { /* swallow */ }
        }
 
        private void handle_changed(FileSystemEventArgs e)
        {
            onConsole?.Invoke("changed: " + e.FullPath);
            if (!is_accepted(e.Name)) return;
            // Directory change notifications are dropped; only files produce Changed events.
            if (Directory.Exists(e.FullPath)) return;//ignore...
            raise(create_event(WatcherChangeTypes.Changed, e.FullPath, false));
        }
 
        private void handle_deleted(FileSystemEventArgs e)
        {
            onConsole?.Invoke("deleted: " + e.FullPath);
            if (!is_accepted(e.Name)) return;
            // The path no longer exists, so isDirectory cannot be checked and is always false.
            raise(create_event(WatcherChangeTypes.Deleted, e.FullPath, false));
        }
 
        private void handle_renamed(RenamedEventArgs e)
        {
            onConsole?.Invoke("renamed: " + e.OldFullPath + " -> " + e.FullPath);
 
            // With filter "*.txt", renaming a.tmp to a.txt raises Created, a.txt to a.bak raises
            // Deleted, and a.txt to b.txt raises Renamed.
            bool wasAccepted = is_accepted(e.OldName);
            bool isAccepted  = is_accepted(e.Name);
            bool dir       = Directory.Exists(e.FullPath);
 
            if (wasAccepted && isAccepted)
            {
                var ev = create_event(
                            WatcherChangeTypes.Renamed,
                            e.FullPath, dir);
 
                ev.oldFullPath = e.OldFullPath;
                ev.oldRelativePath = trim_root(e.OldFullPath);
                ev.oldName    = Path.GetFileName(e.OldFullPath);
 
                raise(ev);
                return;
            }
 
            if (wasAccepted)
                raise(create_event(WatcherChangeTypes.Deleted,
                                  e.OldFullPath, false));
 
            if (isAccepted)
                raise(create_event(WatcherChangeTypes.Created,
                                  e.FullPath, dir));
 
            // A directory whose old name did not match is walked as if new; with filter "*" this
            // happens only for old names ending in .lock.
            if (dir && fsubs && !wasAccepted)
                walk(e.FullPath, 0);
        }
 
        private void handle_error(ErrorEventArgs e)
        {
            onConsole?.Invoke("handle_error dir=" + fdir);
            onException?.Invoke("FSW.Error", e.GetException());
            // onLost is guarded separately so its failure is reported instead of thrown into the
            // watcher.
            try { onLost?.Invoke(); }
            catch (Exception ex) { onException?.Invoke("onLost", ex); }
        }
 
        private void raise(SOLNOTECFileEvent ev)
        {
            onConsole?.Invoke($"raise {ev}");
            if (fdisposed) return;
            // The lock keeps callbacks from overlapping when the watcher raises events on several
            // threads.
            lock (flocker)
            {
                // An exception from onEvent also skips the type-specific callback for that event;
                // either way it goes to onException.
                try
                {
                    onEvent?.Invoke(ev);
                    switch (ev.change)
                    {
                        case WatcherChangeTypes.Created: onCreated?.Invoke(ev); break;
                        case WatcherChangeTypes.Changed: onChanged?.Invoke(ev); break;
                        case WatcherChangeTypes.Deleted: onDeleted?.Invoke(ev); break;
                        case WatcherChangeTypes.Renamed: onRenamed?.Invoke(ev); break;
                    }
                }
                catch (Exception ex)
                {
                    onException?.Invoke("raise " + ev, ex);
                }
            }
        }
 
        private SOLNOTECFileEvent
        create_event(WatcherChangeTypes c,string full,bool dir)
        {
            onConsole?.Invoke($"create_event {c} full={full}");
            string rel  = trim_root(full);
            // Root "C:\data" and full "C:\data\sub\a.txt" give rel "sub/a.txt", folder "sub" and
            // name "a.txt"; a top-level entry gets an empty folder.
            int   idx  = rel.LastIndexOf('/');
 
            return new SOLNOTECFileEvent
            {
                change       = c,
                fullPath     = full,
                relativePath = rel,
                folder       = idx < 0 ? string.Empty : rel.Substring(0, idx),
                name         = idx < 0 ? rel : rel.Substring(idx + 1),
                isDirectory  = dir,
            };
        }
 
        private string trim_root(string p)
        {
            onConsole?.Invoke("trim_root " + p);
            string s = (p ?? string.Empty).Replace('\\', '/');
            string r = fdir.Replace('\\', '/');
 
            // Ordinal, case-sensitive prefix test; a path not under the root keeps its whole
            // normalized form minus leading slashes.
            if (s.StartsWith(r, StringComparison.Ordinal))
                s = s.Substring(r.Length);
 
            return s.TrimStart('/');
        }
 
        private bool is_accepted(string name)
        {
            onConsole?.Invoke("is_accepted " + name + " pattern=" + fmatch + "...");
            if (string.IsNullOrEmpty(name)) return false;
            
            // e.Name can include subfolders when subdirectories are watched, so only the last
            // segment is matched.
            string fr_name = name.Replace('\\', '/');
            int slash = fr_name.LastIndexOf('/');
            if (slash >= 0)
                fr_name = fr_name.Substring(slash + 1);
 
            if (fr_name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
                return false;
 
            return wildcard_match(fr_name, fmatch);
        }
 
        private bool wildcard_match(string fr, string pattern)
        {
            onConsole?.Invoke("wildcard_match fr=" + fr + " pattern=" + pattern + "...");
            // Greedy matching with backtracking: '?' takes one character, '*' any run, and other
            // characters compare case-sensitively. star holds the last '*' and retry the name
            // position it absorbs up to; on a mismatch the star takes one more character and
            // matching resumes after it. For "a.txt" against "*.txt", 'a' fails against '.', the
            // star absorbs it, then ".txt" matches.
            int fi = 0, pi = 0, star = -1, retry = 0;
 
            while (fi < fr.Length)
            {
                if (pi < pattern.Length && (pattern[pi] == '?' || pattern[pi] == fr[fi]))
                { fi++; pi++; continue; }
 
                if (pi < pattern.Length && pattern[pi] == '*')
                { star = pi++; retry = fi; continue; }
 
                if (star >= 0)
                { pi = star + 1; fi = ++retry; continue; }
 
                return false;
            }
 
            while (pi < pattern.Length && pattern[pi] == '*') pi++;
            // Trailing stars are skipped first, so "abc" matches "abc*"; any other leftover
            // pattern means no match.
            return pi == pattern.Length;
        }
 
        /// <summary>
        /// Adapters with the event-handler signature, subscribed in Start, forwarding to the
        /// single-argument handlers.
        /// </summary>
        private void handle_created(object sender, FileSystemEventArgs e) => handle_created(e);
        private void handle_changed(object sender, FileSystemEventArgs e) => handle_changed(e);
        private void handle_deleted(object sender, FileSystemEventArgs e) => handle_deleted(e);
        private void handle_renamed(object sender, RenamedEventArgs e) => handle_renamed(e);
        private void handle_error(object sender, ErrorEventArgs e) => handle_error(e);
    }
}
