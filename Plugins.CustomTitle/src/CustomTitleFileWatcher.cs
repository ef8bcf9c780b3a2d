/*
 * Raises one Changed event when the file at a given path is changed, created, deleted or renamed,
 * or when its parent directory is renamed to or from the watched location. Two FileSystemWatchers
 * rooted at the path's grandparent directory feed private handlers that filter by full path before
 * raising the event. Start begins watching and may be called again, since it first tears down any
 * existing watchers through Stop; a shared lock guards creating, disposing and checking the
 * watchers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
	public class CustomTitleFileWatcher
	{
		#region Locks

		private readonly object m_Lock = new object();

		#endregion		// Locks

		#region Events

		/// <summary>
		/// Subscribers are added and removed with a compare-and-swap loop, so concurrent
		/// subscriptions retry instead of overwriting each other's combined delegate.
		/// </summary>
		public event EventHandler Changed
		{
			add
			{
				EventHandler prev = m_Changed;
				EventHandler current;
				do
				{
					prev = m_Changed;
					EventHandler updated = (EventHandler)Delegate.Combine(prev, value);
					current = Interlocked.CompareExchange(ref m_Changed, updated, prev);
				} while (current != prev);
			}
			remove
			{
				EventHandler prev = m_Changed;
				EventHandler current;
				do
				{
					prev = m_Changed;
					EventHandler updated = (EventHandler)Delegate.Remove(prev, value);
					current = Interlocked.CompareExchange(ref m_Changed, updated, prev);
				} while (current != prev);
			}
		}

		#endregion		// Events

		#region Fields

		#region Events

		/// <summary>
		/// Starts as an empty delegate, so raising the event needs no null check.
		/// </summary>
		private EventHandler m_Changed = delegate { };

		#endregion		// Events

		private readonly string m_Path;
		private FileSystemWatcher m_PathWatcher;
		private FileSystemWatcher m_DirectoryWatcher;
		private readonly string m_Filename;
		private readonly string m_PathDirectory;
		private readonly string m_PathDirectoryDirectory;

		#endregion		// Fields

		#region Constructors

		/// <summary>
		/// For a path such as C:\a\b\t.txt, the filename is t.txt, the directory C:\a\b and the
		/// grandparent C:\a, which becomes the root both watchers observe.
		/// </summary>
		public CustomTitleFileWatcher(string path)
		{
			m_Path = path;
			m_Filename = Path.GetFileName(path);
			m_PathDirectory = Path.GetDirectoryName(path);
			m_PathDirectoryDirectory = Path.GetDirectoryName(m_PathDirectory);
		}

		#endregion		// Constructors

		#region Publics

		public void Start()
		{
			lock (m_Lock)
			{
				Stop();

				// Failures while creating a watcher are logged, not thrown; a watcher already
				// created before the failure stays active.
				try
				{
					m_PathWatcher = new FileSystemWatcher(m_PathDirectoryDirectory, m_Filename);
					m_PathWatcher.Changed += OnChanged;
					m_PathWatcher.Created += OnChanged;
					m_PathWatcher.Deleted += OnChanged;
					m_PathWatcher.Renamed += OnChanged;
					m_PathWatcher.IncludeSubdirectories = true;
					m_PathWatcher.EnableRaisingEvents = true;

					m_DirectoryWatcher = new FileSystemWatcher(m_PathDirectoryDirectory);
					m_DirectoryWatcher.Renamed += OnRenamedParent;
					m_DirectoryWatcher.IncludeSubdirectories = true;
					m_DirectoryWatcher.EnableRaisingEvents = true;
				}
				catch (Exception exc)
				{
					ApplicationLog.WriteError(exc);
				}
			}
		}

		public void Stop()
		{
			lock (m_Lock)
			{
				if (m_PathWatcher != null)
				{
					m_PathWatcher.EnableRaisingEvents = false;
					m_PathWatcher.Changed -= OnChanged;
					m_PathWatcher.Created -= OnChanged;
					m_PathWatcher.Deleted -= OnChanged;
					m_PathWatcher.Renamed -= OnChanged;
					m_PathWatcher.Dispose();
					m_PathWatcher = null;
				}

				if (m_DirectoryWatcher != null)
				{
					m_DirectoryWatcher.EnableRaisingEvents = false;
					m_DirectoryWatcher.Renamed -= OnRenamedParent;
					m_DirectoryWatcher.Dispose();
					m_DirectoryWatcher = null;
				}
			}
		}

		#endregion		// Publics

		#region Event Handlers

		private void OnChanged(object sender, FileSystemEventArgs e)
		{
			lock (m_Lock)
			{
				// The filename filter also matches same-named files in other subdirectories of the
				// grandparent, so only an exact, case-insensitive match on the full path passes.
				if (m_PathWatcher != null && string.Compare(e.FullPath, m_Path, StringComparison.OrdinalIgnoreCase) == 0)
				{
					OnChanged();
				}
			}
		}

		private void OnRenamedParent(object sender, RenamedEventArgs e)
		{
			// Fires when the parent directory is renamed away and the file exists under its new
			// name, when a directory is renamed into the parent's place and holds the file, or
			// when the file itself is renamed away.
			if (string.Compare(e.OldFullPath, m_PathDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, m_Filename)))
			{
				OnChanged();
			}
			else if (string.Compare(e.FullPath, m_PathDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, m_Filename)))
			{
				OnChanged();
			}
			else if (string.Compare(e.OldFullPath, m_Path, StringComparison.OrdinalIgnoreCase) == 0)
			{
				OnChanged();
			}
		}

		private void OnChanged()
		{
			m_Changed(this, EventArgs.Empty);
		}

		#endregion		// Event Handlers
	}
}
