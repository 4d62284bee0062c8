/*
 * A base for runtime objects that share a log and an optional synchronization context, get a
 * process-wide id, and dispose at most once. Dispose raises Disposing, runs the virtual cleanup,
 * raises Disposed, then drops PropertyChanged listeners. PropertyChanged is raised inline or
 * posted to the context. The SafeDispose helpers dispose objects and lists, logging failures
 * instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using Newtonsoft.Json;

namespace Welnolin.Runtime {

	internal abstract class RuntimeObject
		: INotifyPropertyChanged
		, IDisposable
	{

		#region Constructors/Destructors

		protected RuntimeObject(RuntimeObjectArgs args) {
			// Validate runs first, so an invalid args object fails before any field is set.
			args.Validate();

			p_Log = args.Log;
			p_SynchronizationContext = args.SynchronizationContext;

			// The id comes from a shared int counter incremented atomically, so ids are unique
			// across threads.
			m_id = Interlocked.Increment(ref ms_idCounter);
		}

		~RuntimeObject() {
			// The finalizer skips the once-only guard and events; only the virtual cleanup runs,
			// with false.
			Dispose(false);
		}

		#endregion


		#region Properties

		protected RuntimeObjectArgs Args
			=> new RuntimeObjectArgs(p_Log, p_SynchronizationContext);

		public bool IsDisposed
			=> m_disposed > 0;

		protected Welnolin.Platform CurrentPlatform
			=> Welnolin.Platform.Current;

		#endregion


		#region RuntimeObjectArgs-Template

		[TODO("ability to change this?")]
		protected readonly SynchronizationContext p_SynchronizationContext;

		#endregion


		#region Logging

		protected readonly LogWriter p_Log;

		#endregion


		#region IDisposable

		private int m_disposed;

		public void Dispose() {
			// CompareExchange lets only the first caller past; later or concurrent calls return at
			// once, so both events fire at most once.
			if (Interlocked.CompareExchange(ref m_disposed, 1, 0) != 0)
				return;

			Disposing?.Invoke(this, EventArgs.Empty);
			Dispose(true);
			Disposed?.Invoke(this, EventArgs.Empty);

			// PropertyChanged listeners are dropped only after Disposed has fired.
			PropertyChanged = null;
			GC.SuppressFinalize(this);
		}
		public event EventHandler Disposed;
		public event EventHandler Disposing;

		#endregion

		#region UniqueId

		public long RuntimeObjectId
			=> m_id;

		private readonly long m_id;
		private static int ms_idCounter;

		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion


		#region Helpers

		internal void SafeDispose(IDisposable obj)
			=> SafeDispose(p_Log, obj);
		internal static void SafeDispose(LogWriter log, IDisposable obj) {
			if (obj == null)
				return;

			try {
				obj.Dispose();
			}
			catch (Exception ex) {
				log.Error("failed to dispose object of type '" + obj.GetType().FullName + "'", ex);
			}
		}

		internal void SafeDispose(params object[] objs)
			=> SafeDispose(p_Log, objs);
		/// <summary>
		/// Items that are not IDisposable become null and are skipped by the single-object
		/// overload.
		/// </summary>
		internal static void SafeDispose(LogWriter log, params object[] objs) {
			for (int i = 0, ic = objs.Length; i < ic; ++i)
				SafeDispose(log, objs[i] as IDisposable);
		}

		internal void SafeDispose(Object obj)
			=> SafeDispose(p_Log, obj);
		internal static void SafeDispose(LogWriter log, object obj)
			=> SafeDispose(log, obj as IDisposable);

		internal static void SafeDispose<T>(LogWriter log, IReadOnlyList<T> list) {
			if (list == null)
				return;

			for (int i = 0, ic = list.Count; i < ic; ++i)
				SafeDispose(log, (object)list[i]);

		}

		internal void SafeDisposeField<T>(ref T obj)
			where T : class
			=> SafeDisposeField<T>(p_Log, ref obj);
		internal static void SafeDisposeField<T>(LogWriter log, ref T obj)
			where T : class {
			SafeDispose(log, obj as IDisposable);
			// The field is cleared only if it still holds the object that was disposed, so a
			// replacement stored meanwhile is kept.
			Interlocked.CompareExchange(ref obj, null, obj);
		}

		protected virtual void Dispose(bool disposing) {

		}

		/// <summary>
		/// With a prefix the new args get a child log, otherwise the same log; the context is
		/// always shared.
		/// </summary>
		protected RuntimeObjectArgs GetRuntimeObjectArgs(string logPrefix = null)
		   => new RuntimeObjectArgs(
			   string.IsNullOrEmpty(logPrefix)
				   ? p_Log
				   : p_Log[logPrefix],
			   p_SynchronizationContext
		   );

		protected virtual void InvokePropertyChanged(string propertyName) {
			var handler = PropertyChanged;
			if (handler == null)
				return;

			if (p_SynchronizationContext == null) {
				handler.Invoke(this,
					new PropertyChangedEventArgs(propertyName));
				return;
			}

			// The handler is read at call time and passed as state, so listeners added before the
			// posted callback runs are not called; the event runs asynchronously on the context.
			p_SynchronizationContext.Post(o => {
				((PropertyChangedEventHandler)o).Invoke(this,
					new PropertyChangedEventArgs(propertyName));
			}, handler);
		}

		protected void ThrowIfDisposed() {
			if (m_disposed > 0)
				throw new ObjectDisposedException(this.GetType().FullName);
		}

		#endregion

	}

}
