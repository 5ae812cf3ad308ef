/*
 * Base for per-window UI behaviour bound to a Parent control. OnPreConstruction records a start
 * time, and OnPostConstruction logs the elapsed seconds and then renumbers tab order. The new
 * order follows screen position, top to bottom then left to right, recursively through nested
 * controls. The class also caches control lookups by name and maps default event names to
 * registered overrides.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;

namespace Valtania.ResourceManager
{
	public abstract class UIFunctionality
	{
		/// <summary>
		/// Ticks are 100-nanosecond units. OnPreConstruction must run before OnPostConstruction,
		/// and Parent must be set by then, because its Name is logged.
		/// </summary>
		long m_start_construction = 0;

		public virtual void OnPreConstruction()
		{
			m_start_construction = DateTime.Now.Ticks;
		}

		public virtual void OnPostConstruction()
		{
			long end_construction = DateTime.Now.Ticks;
			long taken = end_construction - m_start_construction;
			// For example, 25,000,000 ticks gives 2.5 seconds.
			double seconds_taken = taken/10000000.0;
			Debug.WriteLine(string.Format("{0} constructed in {1} seconds", Parent.Name, seconds_taken));
			CorrectTabOrder();
		}

		public virtual void OnActivation()
		{}

		public virtual void OnClosing()
		{}

		public virtual void OnClosed()
		{}

		Control m_parent = null;

		public Control Parent
		{
			get { return m_parent; }
			set { m_parent = value; }
		}

		Hashtable m_control_map = new Hashtable();

		protected Control ControlByName(string name)
		{
			if(!m_control_map.ContainsKey(name))
			{
				// Results are cached per name, including null for a name not found. A control
				// added or renamed later is therefore not seen.
				m_control_map[name] = ControlByName(name, Parent.Controls);
			}
			return m_control_map[name] as Control;
		}

		/// <summary>
		/// The search is depth-first: each control is checked, then its descendants, before the
		/// next sibling. The first match wins.
		/// </summary>
		private Control ControlByName(string name, Control.ControlCollection controls)
		{
			Control return_result = null;
			foreach(Control control in controls)
			{
				if(control.Name == name)
				{
					return_result = control;
					break;
				}
				else
				{
					return_result = ControlByName(name, control.Controls);
					if(return_result!=null)
						break;
				}
			}
			return return_result;
		}

		Hashtable m_event_map = new Hashtable();

		public void RegisterEventMap(string default_name, string overload)
		{
			m_event_map[default_name] = overload;
		}

		/// <summary>
		/// A name without a registered override passes through unchanged.
		/// </summary>
		public string MapEventName(string event_name)
		{
			string return_result = event_name;
			if(m_event_map.ContainsKey(event_name))
			{
				return_result = m_event_map[event_name].ToString();
			}
			return return_result;
		}

		protected virtual void CorrectTabOrder()
		{
			FixTabOrder(Parent.Controls);
		}

		protected virtual ArrayList GetOrderedControls(Control.ControlCollection controls)
		{
			ArrayList control_list = new ArrayList(controls.Count);
			foreach(Control control in controls)
			{
				control_list.Add(control);
			}
			control_list.Sort(new ControlOrderer());
			return control_list;
		}
		private void FixTabOrder(Control.ControlCollection incontrols)
		{
			ArrayList controls = GetOrderedControls(incontrols);

			int tab_index = 0;
			foreach(Control child in controls)
			{
				// Children are numbered before their parent. Each container's children restart at
				// zero, because TabIndex orders siblings only.
				FixTabOrder(child.Controls);
				child.TabIndex = tab_index++;
			}
		}
		private class ControlOrderer : IComparer
		{

			#region IComparer Members

			/// <summary>
			/// Controls at Top 10/Left 50 and Top 10/Left 5 tie on Top, so the one at Left 5 sorts
			/// first.
			/// </summary>
			public int Compare(object x, object y)
			{
				// Negative if X is above (or level and left of) Y
				Control x_control = x as Control;
				Control y_control = y as Control;
				if(x_control.Top < y_control.Top)
					return -1;
				else if(x_control.Top > y_control.Top)
					return 1;
				else
				{
					if(x_control.Left < y_control.Left)
						return -1;
					else if(x_control.Left > y_control.Left)
						return 1;
					else
						return 0;// Same position
				}
			}

			#endregion
		}
	}
}
