using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;

namespace MIVEVIA.Core
{
	public class WeekTimeRange
	{
		public int nNumberOfSecsSinceSundayMidnight_Start;
		public int nNumberOfSecsSinceSundayMidnight_End;
	}

	public class EventHandlerSet : IDisposable
	{
		/// <summary>
		/// Reading an unknown key returns null, and setting a key replaces its whole delegate
		/// chain.
		/// </summary>
		public virtual System.Delegate this[object eventKey]
		{
			get
			{
				lock (this) { return (Delegate)events[eventKey]; }
			}
			set
			{
				lock (this) { events[eventKey] = value; }
			}
		}


		/// <summary>
		/// Gets the number of event handlers within this set
		/// </summary>
		/// <returns>The number of handlers</returns>
		public virtual int NumHandlers()
		{
			lock (this)
			{
				return events.Count;
			}
		}

		/// <summary>
		/// Gets a string array of subscribed events within this set
		/// </summary>
		/// <returns>A string array containing the event keys</returns>
		public String[] GetSubscribedEventNames()
		{
			lock (this)
			{
				// Assumes every key is a string; a key of another type makes the array copy throw
				// InvalidCastException.
				return (String[])new System.Collections.ArrayList(events.Keys).ToArray(typeof(String));
			}
		}

		/// <summary>
		/// Adds the handler for the given event/key combination to the set
		/// </summary>
		/// <param name="eventKey">Event/Key reference</param>
		/// <param name="handler">Delegate to add to event</param>
		public virtual void AddHandler(object eventKey, Delegate handler)
		{
			lock (this)
			{
				// Removing first keeps a handler from being listed twice, so repeated adds leave
				// one copy.
				RemoveHandler(eventKey, handler);
				// For derived class, we need to remove the function before we add as only
				// director is called so Remove wouldn't have the desired effect
				events[eventKey] = Delegate.Combine((Delegate)events[eventKey], handler);
			}
		}

		/// <summary>
		/// Removes the handler for the given event/key combination from the set
		/// </summary>
		/// <param name="eventKey">Event/Key reference</param>
		/// <param name="handler">Delegate to remove from event</param>
		public virtual void RemoveHandler(object eventKey, Delegate handler)
		{
			lock (this)
			{
				Delegate d = Delegate.Remove((Delegate)events[eventKey], handler);
				// An empty chain drops the key, so NumHandlers counts only keys that still have
				// handlers.
				if (d != null && d.GetInvocationList().Length > 0) events[eventKey] = d;
				else events.Remove(eventKey);
			}
		}

		/// <summary>
		/// Tries to fire the given event.
		/// </summary>
		/// <param name="eventKey">Event/Key reference</param>
		/// <param name="sender">The "Sender" for a standard event</param>
		/// <param name="e">Any parameters for the event.</param>
		/// This code helps handle stale object references to remote event handlers.
		/// When events are broken (as when they refer to an object in a separate AppDomain)
		/// .Net will wait for about 25 seconds before throwing an exception. As some events
		/// are fired from the UI thread, this can cause quite an annoying hang in the UI.
		/// 
		/// How this works:
		/// We create a new delegate list containing only good handlers and use this for
		/// subsequent calls to Fire().
		public virtual void Fire(object eventKey, object sender, EventArgs e)
		{
			Delegate d = null;
			Delegate[] DelegateList = null;
			Delegate remaining = null;
			bool failed = false;

			// Firing events can be quite slow, so we can't have the Lock applying to the 
			// whole process.		
			lock (this)
			{
				// The chain is copied under the lock and invoked outside it, so a slow or hanging
				// handler never blocks adding, removing or other Fire calls.
				d = (Delegate)events[eventKey];

				if (d != null)
				{
					int j = 0;
					DelegateList = new Delegate[d.GetInvocationList().Length];
					foreach (Delegate dd in d.GetInvocationList())
						DelegateList[j++] = dd;
				}
				else
					return;
			}
			foreach (Delegate dd in DelegateList)
			{
				bool ok = true;
				try
				{
					// Every handler is called with sender and e; a handler that returns false
					// counts as failed, like one that throws.
					object result = dd.DynamicInvoke(new object[] { sender, e });
					if (result is bool)
					{
						ok = (bool)result;
					}
				}
				catch
				{
					ok = false;
				}

				if (!ok)
				{
					failed = true;
					// Failed handlers are removed from the snapshot d, so remaining holds the snapshot
					// minus all failures seen this round.
					if (remaining == null)
						remaining = Delegate.Remove(d, dd);
					else
						remaining = Delegate.Remove(remaining, dd);
				}
			}

			if (failed)
			{
				lock (this)
				{
					// Only written when something failed, so a round where every handler succeeds
					// leaves the stored chain as it was.
					if (remaining != null) events[eventKey] = remaining;
					else events.Remove(eventKey);
				}
			}
		}

		/// <summary>
		/// Releases all resources used by this EventHandlerSet
		/// </summary>
		public void Dispose()
		{
			lock (this)
			{
				// Calls after Dispose throw NullReferenceException, since every member uses this
				// table.
				events = null;
			}
		}

		protected Hashtable events = new Hashtable();
	}
}
