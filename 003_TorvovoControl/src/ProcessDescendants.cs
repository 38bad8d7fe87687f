/*
 * Collects the live descendants of a root process on Windows from Toolhelp process snapshots. One
 * snapshot is inverted into a parent-to-children map, which a breadth-first walk from the root
 * follows. Each candidate is opened as a Process and must not have exited, must have started no
 * earlier than the root and must still show the same parent in a fresh snapshot. Accepted
 * processes go to the caller, who disposes them. Rejected ones are disposed here, and if the walk
 * fails, the accepted ones are disposed before the exception propagates.
 */
namespace Torvovo.Control
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    internal static class ProcessDescendants
    {
        /// <summary>
        /// Mirrors PROCESSENTRY32W; field order and the 260-character name buffer must match, or
        /// the Size set below is rejected.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Entry
        {
            public uint Size;
            public uint Usage;
            public uint Pid;
            public nuint Heap;
            public uint ModuleId;
            public uint Threads;
            public uint Parent;
            public int Priority;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Name;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint pid);

        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool First(SafeFileHandle snapshot, ref Entry entry);

        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Next(SafeFileHandle snapshot, ref Entry entry);

        /// <summary>
        /// Maps each pid to its parent pid from one snapshot; 0x00000002 requests processes only.
        /// An invalid snapshot or a failed first entry throws Win32Exception, and the loop ends
        /// when Next returns false.
        /// </summary>
        private static Dictionary<int, int> Parents()
        {
            using SafeFileHandle snapshot = CreateToolhelp32Snapshot(0x00000002, 0);
            if (snapshot.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Size must be filled in before First, or the call fails.
            var entry = new Entry { Size = (uint)Marshal.SizeOf<Entry>() };
            if (!First(snapshot, ref entry))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            var result = new Dictionary<int, int>();
            do
            {
                // A parent id may belong to a process that has already exited; its children then
                // sit under a key the walk never reaches.
                result[(int)entry.Pid] = (int)entry.Parent;
            }
            while (Next(snapshot, ref entry));
            return result;
        }

        // Returns an observation set of the root's descendants (children,
        // grandchildren and so on). Every candidate is a real Process object whose
        // start time is not older than the root. The caller owns and disposes the
        // handles; they are observed, never killed.
        internal static List<Process> Capture(Process root)
        {
            var result = new List<Process>();
            // Non-Windows hosts get an empty list, because the snapshot APIs exist only there.
            if (!OperatingSystem.IsWindows())
            {
                return result;
            }
            Dictionary<int, int> parents = Parents();
            var children = new Dictionary<int, List<int>>();
            // Inverts the map: {10→4, 11→10, 12→10} becomes {4:[10], 10:[11,12]}.
            foreach (KeyValuePair<int, int> association in parents)
            {
                int parent = association.Value;
                if (!children.TryGetValue(parent, out List<int>? childrenOfParent))
                {
                    children[parent] = childrenOfParent = [];
                }
                childrenOfParent.Add(association.Key);
            }
            var queue = new Queue<int>();
            queue.Enqueue(root.Id);
            // The root is marked as visited so a parent chain that leads back to an already seen
            // id cannot loop.
            var visited = new HashSet<int> { root.Id };
            // Read once, before anything is captured, so a failure here leaves nothing to dispose.
            DateTime rootStarted = root.StartTime;
            try
            {
                while (queue.TryDequeue(out int parent))
                {
                    if (!children.TryGetValue(parent, out List<int>? candidates))
                    {
                        continue;
                    }
                    foreach (int candidatePid in candidates)
                    {
                        // Candidates are marked as visited before being opened, so a pid that
                        // failed once is not retried under another parent.
                        if (!visited.Add(candidatePid))
                        {
                            continue;
                        }
                        Process? candidate = null;
                        bool added = false;
                        // A vanished process, an exited process or denied access is swallowed, so
                        // one candidate cannot abort the walk.
                        try
                        {
                            candidate = Process.GetProcessById(candidatePid);
                            // Touching SafeHandle opens and keeps a handle, so the exit and
                            // start-time checks refer to this one process instance.
                            _ = candidate.SafeHandle;
                            // A reused pid from an older process fails this check: a root started
                            // at 12:00:05 rejects a candidate started at 11:59.
                            if (candidate.HasExited || candidate.StartTime < rootStarted)
                            {
                                continue;
                            }
                            // A process can exit after the parent snapshot and have its
                            // id reused before GetProcessById. Ownership is therefore
                            // checked against the held handle's start time and then
                            // revalidated against a second snapshot.
                            if (!Parents().TryGetValue(candidatePid, out int currentParent) || currentParent != parent)
                            {
                                continue;
                            }
                            result.Add(candidate);
                            added = true;
                            // Only accepted processes are enqueued, so the subtree under a
                            // rejected pid is never walked.
                            queue.Enqueue(candidatePid);
                        }
                        catch (ArgumentException) { }
                        catch (InvalidOperationException) { }
                        catch (Win32Exception) { }
                        finally
                        {
                            // Anything not added, whether it was skipped or threw, is disposed
                            // here; added handles belong to the result.
                            if (!added)
                            {
                                candidate?.Dispose();
                            }
                        }
                    }
                }
                return result;
            }
            catch
            {
                // On an unexpected failure, such as the first snapshot throwing, the handles
                // already collected are released before rethrowing.
                foreach (Process owned in result)
                {
                    owned.Dispose();
                }
                throw;
            }
        }
    }
}
