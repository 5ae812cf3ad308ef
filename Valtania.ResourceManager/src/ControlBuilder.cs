/*
 * Builds a Windows Forms user interface at run time from XML templates held by the application
 * definition, and routes the controls' events by name to a separate functionality object. The
 * constructor looks up the named template and walks it recursively: inherited templates first,
 * then the template's properties, events and child controls, with each child created from its type
 * name by reflection. Each property value goes through a chain of handlers (subclass hook, font,
 * enum, colour, image, size, point) before a plain text conversion is tried. Each event is wired
 * to a forwarding handler that calls a method named after the control and the event on the
 * functionality object. Help text and help pages recorded during the build drive F1, help-button
 * and popup help afterwards.
 */
using System;
using System.Xml;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Reflection;
using System.Globalization;

namespace Valtania.ResourceManager
{
	/// <summary>
	/// Summary description for ControlBuilder.
	/// </summary>
	public abstract class ControlBuilder
	{
		/// <summary>
		/// Root control being built. Its Name is the template name, so form-level events are
		/// forwarded as "templateName_Event".
		/// </summary>
		Control m_parent = null;
		/// <summary>
		/// Object that receives forwarded events by reflection. It also translates event names
		/// through mappings registered from "provider" attributes.
		/// </summary>
		UIFunctionality m_implementation = null;
		/// <summary>
		/// Help topic for the whole form. It is overwritten at every template level during
		/// construction, so the most derived template's "helppage" value wins, even when that value
		/// is empty.
		/// </summary>
		string m_help_page = "";
		ApplicationDefinition m_app_defn = null;
		/// <summary>
		/// Cache from type-name string to resolved Type. Only successful lookups are stored, so a
		/// failing name is searched again, and throws again, each time.
		/// </summary>
		Hashtable m_resolved_types = new Hashtable();

		/// <summary>
		/// Property-name sets used by the Handle methods. Each is created lazily on first use; keys
		/// are property names and the stored values are not read.
		/// </summary>
		Hashtable m_size_map = null;
		Hashtable m_point_map = null;
		Hashtable m_image_map = null;
		Hashtable m_colour_map = null;
		Hashtable m_enum_map = null;
		/// <summary>
		/// HelpText and HelpPage values keyed by control instance, filled by ApplyProperty and read
		/// by ctrl_HelpRequested.
		/// </summary>
		Hashtable m_control_help_lookup = new Hashtable();
		Hashtable m_control_helppage_lookup = new Hashtable();		

		public ControlBuilder(Control parent, string ui_name, UIFunctionality ui_implementation, ApplicationDefinition app_defn)
		{
			// Cache the app definition
			m_app_defn = app_defn;

			// Get the parent form for the window
			m_parent = parent;
			// The name must be set before PerformConstruction, because event forwarding and
			// provider mappings build their keys from Control.Name.
			m_parent.Name = ui_name;

			m_implementation = ui_implementation;
			// Gives the functionality object the root control before any control event can be
			// forwarded to it.
			m_implementation.Parent = parent;

			// Templates are looked up by name; a missing template stops construction with an
			// exception, before anything is built.
			XmlElement ui = m_app_defn.UserInterface[ui_name];
			if (ui == null)
				throw new System.Exception(string.Format("Unknown user interface template {0}", ui_name));

			// Build the controls for this form
			PerformConstruction(ui, m_parent);

			// If nobody else is processing the help - do it here.
			m_parent.HelpRequested += new HelpEventHandler(m_parent_HelpRequested);
		}
		/// <summary>
		/// Subclass hooks. They run inside this base constructor, so derived constructor bodies
		/// have not executed yet. AddCustomEventHandlers returns true when it wired the event.
		/// Otherwise the caller throws, except where another branch handles the case.
		/// </summary>
		protected abstract bool AddCustomEventHandlers(string event_name, Control control);
		/// <summary>
		/// Each InitialiseCustom*Map receives a map that already holds the built-in property names.
		/// It may add more names, which the matching Handle method will then treat as that kind of
		/// value.
		/// </summary>
		protected abstract void InitialiseCustomImageMap(Hashtable map);
		protected abstract void InitialiseCustomColourMap(Hashtable map);
		protected abstract void InitialiseCustomEnumMap(Hashtable map);
		protected abstract void InitialiseCustomFontMap(Hashtable map);
		protected abstract void InitialiseCustomSizeMap(Hashtable map);
		protected abstract void InitialiseCustomPointMap(Hashtable map);
		/// <summary>
		/// Gets first chance at every property other than HelpText and HelpPage; returning true
		/// means the property was consumed and no built-in handler runs.
		/// </summary>
		protected abstract bool HandleCustomProperty(string name, XmlElement property_node, Control parent);

		/// <summary>
		/// Perform the actual construction of the form, with respect
		/// to inheritance of each form
		/// </summary>
		/// <param name="parent_node">Form node to be applied to the form</param>
		/// <param name="parent_control">Form object to be assigned</param>
		private void PerformConstruction(XmlElement parent_node, Control parent_control)
		{
			// Build the child first - but keep track of
			// the help page so that we know what to do when
			// help is requested at the form level.
			string inherits = parent_node.GetAttribute("inherits");
			// Inherited templates are applied first, to the same control. The derived template's
			// properties then override them, and its controls are added after the inherited ones.
			// For example, "Dialog" inheriting "Base" applies Base in full, then Dialog.
			if (inherits.Length > 0)
			{
				XmlElement inherited_form = m_app_defn.UserInterface[inherits];
				if (inherited_form == null)
				{
					throw new System.Exception(string.Format("Unknown user interface template {0}", inherits));
				}
				PerformConstruction(inherited_form, parent_control);
			}

			// Need to do help
			m_help_page = parent_node.GetAttribute("helppage");
			// With a help page and help active, the form gets the caption help button and an F1
			// key handler. This happens at each template level that has a help page. Otherwise
			// "helpbutton"="1" can still show the button.
			if (m_help_page.Length > 0 && m_app_defn.UserInterface.HelpManager.HelpActive)
			{
				if (m_parent is Form)
				{
					(m_parent as Form).HelpButton = true;
				}
				m_parent.KeyDown += new KeyEventHandler(m_parent_KeyDown);
			}
			else
				if (m_parent is Form)
			{
				if (parent_node.GetAttribute("helpbutton") == "1")
				{
					(m_parent as Form).HelpButton = true;
				}
			}

			// Build the properties for the parent
			XmlElement property_collection = PropertiesCollection(parent_node);
			// Order matters: properties, then events, then child controls. Handlers are attached
			// only after the initial property values are set.
			BuildProperties(property_collection, parent_control);

			// Build the events collection for the parent
			XmlElement event_collection = EventsCollection(parent_node);
			BuildEvents(event_collection, parent_control);

			// Build the controls
			XmlElement control_collection = ControlsCollection(parent_node);
			BuildControls(control_collection, parent_control);
		}

		/// <summary>
		/// Build all the child controls of the parent
		/// </summary>
		/// <param name="parent_node">Node which holds the list of controls</param>
		/// <param name="parent_control">Control to which all the other controls will be added</param>
		private void BuildControls(XmlElement parent_node, Control parent_control)
		{
			if (parent_node == null)
				return;
			// Only direct "Control" children of the "Controls" element are built; each one
			// recurses through AddControl for its own children.
			ArrayList children = GetChildrenByTagName(parent_node, "Control");
			foreach (XmlElement control in children)
			{
				AddControl(control, parent_control);
			}
		}

		/// <summary>
		/// Resolves a type name to a Type, first through the cache, then Type.GetType, then by
		/// scanning every loaded assembly.
		/// </summary>
		private System.Type ResolveTypeName(string type_name)
		{
			System.Type t = null;

			if (m_resolved_types.ContainsKey(type_name))
				return m_resolved_types[type_name] as Type;

			// Type.GetType only finds unqualified names in the calling assembly and mscorlib,
			// hence the wider search below.
			t = Type.GetType(type_name);
			if (t == null)
			{
				// search all of the assemblies
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				// The first loaded assembly that defines the name wins. The result depends on
				// which assemblies are already loaded and in what order.
				foreach (Assembly assembly in assemblies)
				{
					t = assembly.GetType(type_name);
					if (t != null)
						break;
				}
			}
			if (t == null)
			{
				throw new System.Exception(string.Format("Unknown type: {0}", type_name));
			}

			m_resolved_types[type_name] = t;
			return t;
		}

		/// <summary>
		/// Add a new control to the user interface
		/// </summary>
		/// <param name="control_node">Node containing the control information</param>
		/// <param name="parent_control">Parent control</param>
		private void AddControl(XmlElement control_node, Control parent_control)
		{
			// The control is essentially a type name.
			string ctrl_to_create = control_node.GetAttribute("type");
			// The "name" attribute becomes Control.Name, which is also the prefix of every
			// forwarded event name for this control.
			string ctrl_name = control_node.GetAttribute("name");

			// create an instance of the control
			Type t = ResolveTypeName(ctrl_to_create);
			// Requires a public parameterless constructor. GetConstructor returns null without
			// one, and the Invoke call then fails.
			Object instance = t.GetConstructor(Type.EmptyTypes).Invoke(null);

			// This will work because all components must derive from Control
			Control control = instance as Control;
			control.Name = ctrl_name;
			// Every created control gets the builder's own help handler and a MouseHover handler,
			// whether or not the template lists events.
			control.HelpRequested += new HelpEventHandler(ctrl_HelpRequested);

			// Add the properties of the control
			XmlElement prop_collection = PropertiesCollection(control_node);
			// Properties, events and children are all applied before the control is attached to
			// its parent, so the whole subtree is built detached.
			BuildProperties(prop_collection, control);

			// Build the events collection for the parent
			XmlElement event_collection = EventsCollection(control_node);
			BuildEvents(event_collection, control);

			// Create any child controls
			XmlElement control_collection = ControlsCollection(control_node);
			BuildControls(control_collection, control);

			// Setting Parent links the control into its parent. For a TabPage inside a TabControl
			// this assignment is the only link made; the explicit Controls.Add below is skipped
			// for that case.
			control.Parent = parent_control;

			// Special case for the tab window.
			if (parent_control is TabControl && control is TabPage)
			{
			}
			else
				parent_control.Controls.Add(control); 

			control.MouseHover += new EventHandler(ctrl_MouseHover);
		}

		/// <summary>
		/// Build the event handlers for the control
		/// </summary>
		/// <param name="parent_node"></param>
		/// <param name="parent_control"></param>
		private void BuildEvents(XmlElement parent_node, Control parent_control)
		{
			if (parent_node == null)
				return;
			// Only direct "Event" children of the "Events" element are read, in document order.
			ArrayList children = GetChildrenByTagName(parent_node, "Event");
			foreach (XmlElement evt in children)
			{
				AddEventHandler(evt, parent_control);
			}
		}

		/// <summary>
		/// Add an individual event handler
		/// </summary>
		/// <param name="event_node"></param>
		/// <param name="control"></param>
		private void AddEventHandler(XmlElement event_node, Control control)
		{
			// The "name" attribute selects which Control event to subscribe. Each case hooks a
			// forwarding handler that passes on the same event name.
			string evt = event_node.GetAttribute("name");
			switch (evt)
			{
				case "BackColorChanged":
					control.BackColorChanged += new EventHandler(control_BackColorChanged);
					break;
				case "BackgroundImageChanged":
					control.BackgroundImageChanged += new EventHandler(control_BackgroundImageChanged);
					break;
				case "BindingContextChanged":
					control.BindingContextChanged += new EventHandler(control_BindingContextChanged);
					break;
				case "CausesValidationChanged":
					control.CausesValidationChanged += new EventHandler(control_CausesValidationChanged);
					break;
				case "ChangeUICues":
					control.ChangeUICues += new UICuesEventHandler(control_ChangeUICues);
					break;
				case "Click":
					control.Click += new EventHandler(control_Click);
					break;
				case "ContextMenuChanged":
					control.ContextMenuChanged += new EventHandler(control_ContextMenuChanged);
					break;
				case "ControlAdded":
					control.ControlAdded += new ControlEventHandler(control_ControlAdded);
					break;
				case "ControlRemoved":
					control.ControlRemoved += new ControlEventHandler(control_ControlRemoved);
					break;
				case "CursorChanged":
					control.CursorChanged += new EventHandler(control_CursorChanged);
					break;
				case "Disposed":
					control.Disposed += new EventHandler(control_Disposed);
					break;
				case "DockChanged":
					control.DockChanged += new EventHandler(control_DockChanged);
					break;
				case "DoubleClick":
					control.DoubleClick += new EventHandler(control_DoubleClick);
					break;
				case "DragDrop":
					control.DragDrop += new DragEventHandler(control_DragDrop);
					break;
				case "DragEnter":
					control.DragEnter += new DragEventHandler(control_DragEnter);
					break;
				case "DragLeave":
					control.DragLeave += new EventHandler(control_DragLeave);
					break;
				case "DragOver":
					control.DragOver += new DragEventHandler(control_DragOver);
					break;
				case "EnabledChanged":
					control.EnabledChanged += new EventHandler(control_EnabledChanged);
					break;
				case "Enter":
					control.Enter += new EventHandler(control_Enter);
					break;
				case "FontChanged":
					control.FontChanged += new EventHandler(control_FontChanged);
					break;
				case "ForeColorChanged":
					control.ForeColorChanged += new EventHandler(control_ForeColorChanged);
					break;
				case "GiveFeedback":
					control.GiveFeedback += new GiveFeedbackEventHandler(control_GiveFeedback);
					break;
				case "GotFocus":
					control.GotFocus += new EventHandler(control_GotFocus);
					break;
				case "HandleCreated":
					control.HandleCreated += new EventHandler(control_HandleCreated);
					break;
				case "HandleDestroyed":
					control.HandleDestroyed += new EventHandler(control_HandleDestroyed);
					break;
				case "HelpRequested":
					control.HelpRequested += new HelpEventHandler(control_HelpRequested);
					break;
				case "ImeModeChanged":
					control.ImeModeChanged += new EventHandler(control_ImeModeChanged);
					break;
				case "Invalidated":
					control.Invalidated += new InvalidateEventHandler(control_Invalidated);
					break;
				case "ItemChecked":
					// For ItemChecked and LinkClicked, a control of the wrong type is silently
					// ignored. Most of the other type-specific cases below throw instead.
					if (control is ListView)
						(control as ListView).ItemChecked += new ItemCheckedEventHandler(control_ItemChecked);
					break;
				case "KeyDown":
					control.KeyDown += new KeyEventHandler(control_KeyDown);
					break;
				case "KeyPress":
					control.KeyPress += new KeyPressEventHandler(control_KeyPress);
					break;
				case "KeyUp":
					control.KeyUp += new KeyEventHandler(control_KeyUp);
					break;
				case "Layout":
					control.Layout += new LayoutEventHandler(control_Layout);
					break;
				case "Leave":
					control.Leave += new EventHandler(control_Leave);
					break;
				case "LinkClicked":
					if (control is LinkLabel)
						(control as LinkLabel).LinkClicked += new LinkLabelLinkClickedEventHandler(ControlBuilder_LinkClicked);
					break;
				case "LocationChanged":
					control.LocationChanged += new EventHandler(control_LocationChanged);
					break;
				case "LostFocus":
					control.LostFocus += new EventHandler(control_LostFocus);
					break;
				case "MouseDown":
					control.MouseDown += new MouseEventHandler(control_MouseDown);
					break;
				case "MouseEnter":
					control.MouseEnter += new EventHandler(control_MouseEnter);
					break;
				case "MouseHover":
					control.MouseHover += new EventHandler(control_MouseHover);
					break;
				case "MouseLeave":
					control.MouseLeave += new EventHandler(control_MouseLeave);
					break;
				case "MouseMove":
					control.MouseMove += new MouseEventHandler(control_MouseMove);
					break;
				case "MouseUp":
					control.MouseUp += new MouseEventHandler(control_MouseUp);
					break;
				case "MouseClick":
					control.MouseClick += new MouseEventHandler(control_MouseClick);
					break;
				case "MouseWheel":
					control.MouseWheel += new MouseEventHandler(control_MouseWheel);
					break;
				case "Move":
					control.Move += new EventHandler(control_Move);
					break;
				case "Paint":
					control.Paint += new PaintEventHandler(control_Paint);
					break;
				case "ParentChanged":
					control.ParentChanged += new EventHandler(control_ParentChanged);
					break;
				case "QueryAccessibilityHelp":
					control.QueryAccessibilityHelp += new QueryAccessibilityHelpEventHandler(control_QueryAccessibilityHelp);
					break;
				case "QueryContinueDrag":
					control.QueryContinueDrag += new QueryContinueDragEventHandler(control_QueryContinueDrag);
					break;
				case "Resize":
					control.Resize += new EventHandler(control_Resize);
					break;
				case "RightToLeftChanged":
					control.RightToLeftChanged += new EventHandler(control_RightToLeftChanged);
					break;
				case "SizeChanged":
					control.SizeChanged += new EventHandler(control_SizeChanged);
					break;
				case "StyleChanged":
					control.StyleChanged += new EventHandler(control_StyleChanged);
					break;
				case "SystemColorsChanged":
					control.SystemColorsChanged += new EventHandler(control_SystemColorsChanged);
					break;
				case "TabIndexChanged":
					control.TabIndexChanged += new EventHandler(control_TabIndexChanged);
					break;
				case "TabStopChanged":
					control.TabStopChanged += new EventHandler(control_TabStopChanged);
					break;
				case "TextChanged":
					control.TextChanged += new EventHandler(control_TextChanged);
					break;
				case "Validated":
					control.Validated += new EventHandler(control_Validated);
					break;
				case "Validating":
					control.Validating += new System.ComponentModel.CancelEventHandler(control_Validating);
					break;
				case "VisibleChanged":
					control.VisibleChanged += new EventHandler(control_VisibleChanged);
					break;
				case "CheckedChanged":
					// CheckedChanged and the cases after it are defined only on specific control
					// classes. A mismatch throws, except for ValueChanged, which first offers the
					// event to the subclass hook.
					if (control is RadioButton)
						(control as RadioButton).CheckedChanged += new EventHandler(ControlBuilder_CheckedChanged);
					else if (control is CheckBox)
						(control as CheckBox).CheckedChanged += new EventHandler(ControlBuilder_CheckedChanged);
					else
						throw new System.Exception("Unknown control type for CheckChanged event");
					break;
				case "SelectedIndexChanged":
					if (control is ComboBox)
						(control as ComboBox).SelectedIndexChanged += new EventHandler(ControlBuilder_SelectedIndexChanged);
					else if (control is ListBox)
						(control as ListBox).SelectedIndexChanged += new EventHandler(ControlBuilder_SelectedIndexChanged);
					else if (control is ListView)
						(control as ListView).SelectedIndexChanged += new EventHandler(ControlBuilder_SelectedIndexChanged);
					else
						throw new System.Exception("Unknown control type of SelectedIndexChanged event");
					break;
				case "AfterCheck":
					if (control is TreeView)
						(control as TreeView).AfterCheck += new TreeViewEventHandler(ControlBuilder_AfterCheck);
					else
						throw new System.Exception("Unknown control type of AfterCheck event");
					break;
				case "BeforeCheck":
					if (control is TreeView)
						(control as TreeView).BeforeCheck += new TreeViewCancelEventHandler(ControlBuilder_BeforeCheck);
					else
						throw new System.Exception("Unknown control type of BeforeCheck event");
					break;
				case "ItemCheck":
					if (control is ListView)
						(control as ListView).ItemCheck += new ItemCheckEventHandler(ControlBuilder_ItemCheck);
					else
						throw new System.Exception("Unknown control type of ItemCheck event");
					break;
				case "DropDown":
					if (control is ComboBox)
						(control as ComboBox).DropDown += new EventHandler(ControlBuilder_DropDown);
					else
						throw new System.Exception("Unknown control type of ItemCheck event");
					break;
				case "AfterSelect":
					if (control is TreeView)
						(control as TreeView).AfterSelect += new TreeViewEventHandler(ControlBuilder_AfterSelect);
					else
						throw new System.Exception("Unknown control type of AfterSelect event");
					break;
				case "ValueChanged":
					if (control is NumericUpDown)
						(control as NumericUpDown).ValueChanged += new EventHandler(ControlBuilder_ValueChanged);
					else if (control is TrackBar)
						(control as TrackBar).ValueChanged += new EventHandler(ControlBuilder_ValueChanged);
					else if (control is DateTimePicker)
						(control as DateTimePicker).ValueChanged += new EventHandler(ControlBuilder_ValueChanged);
					else if (!AddCustomEventHandlers(evt, control))
						throw new System.Exception(string.Format("Unknown control type of ValueChanged event: {0}", control.GetType().ToString()));
					break;
				default:
					// Any event name not listed here must be wired by the subclass, or
					// construction fails with this exception.
					if (!AddCustomEventHandlers(evt, control))
						throw new System.Exception(string.Format("Unknown event {0} - check AddEventHandler in ControlBuilder.cs", evt));
					break;
			}

			// If this event needs to go to a sub-object, create a mapping of the event now.
			string provider = event_node.GetAttribute("provider");
			// A "provider" attribute registers a mapping from "controlName_Event" to the provider.
			// FireUIFunctionalityEventHandler later passes the same key through MapEventName.
			if (provider.Length > 0)
			{
				// Event will be called ctrl_Evt
				string fullname = string.Format("{0}_{1}", control.Name, evt);
				// For example, a control "okButton" with event "Click" registers the key
				// "okButton_Click". The mapping is keyed by the control's name, not its instance.
				m_implementation.RegisterEventMap(fullname, provider);
			}
		}

		/// <summary>
		/// Each handler below forwards its event unchanged, passing the sender and event arguments
		/// as the two call arguments.
		/// </summary>
		void control_ControlAdded(object sender, ControlEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ControlAdded", new Object[] { sender, e });
		}

		void control_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ItemChecked", new Object[] { sender, e });
		}

		void control_ControlRemoved(object sender, ControlEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ControlRemoved", new Object[] { sender, e });
		}

		void control_GotFocus(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "GotFocus", new Object[] { sender, e });
		}

		void control_HandleCreated(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "HandleCreated", new Object[] { sender, e });
		}

		void control_HandleDestroyed(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "HandleDestroyed", new Object[] { sender, e });
		}

		void control_ImeModeChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ImeModeChanged", new Object[] { sender, e });
		}

		void control_Invalidated(object sender, InvalidateEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Invalidated", new Object[] { sender, e });
		}

		void control_LostFocus(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "LostFocus", new Object[] { sender, e });
		}

		void control_MouseWheel(object sender, MouseEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseWheel", new Object[] { sender, e });
		}

		void control_BackColorChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "BackColorChanged", new Object[] { sender, e });
		}

		void control_BackgroundImageChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "BackgroundImageChanged", new Object[] { sender, e });
		}

		void control_BindingContextChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "BindingContextChanged", new Object[] { sender, e });
		}

		void control_CausesValidationChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "CausesValidationChanged", new Object[] { sender, e });
		}

		void control_ChangeUICues(object sender, UICuesEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ChangeUICues", new Object[] { sender, e });
		}

		void control_Click(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Click", new Object[] { sender, e });
		}

		void control_ContextMenuChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ContextMenuChanged", new Object[] { sender, e });
		}

		void control_CursorChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "CursorChanged", new Object[] { sender, e });
		}

		void control_Disposed(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Disposed", new Object[] { sender, e });
		}

		void control_DockChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "DockChanged", new Object[] { sender, e });
		}

		void control_DoubleClick(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "DoubleClick", new Object[] { sender, e });
		}

		void control_DragDrop(object sender, DragEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "DragDrop", new Object[] { sender, e });
		}

		void control_DragEnter(object sender, DragEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "DragEnter", new Object[] { sender, e });
		}

		void control_DragLeave(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "DragLeave", new Object[] { sender, e });
		}

		void control_DragOver(object sender, DragEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "DragOver", new Object[] { sender, e });
		}

		void control_EnabledChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "EnabledChanged", new Object[] { sender, e });
		}

		void control_Enter(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Enter", new Object[] { sender, e });
		}

		void control_FontChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "FontChanged", new Object[] { sender, e });
		}

		void control_ForeColorChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ForeColorChanged", new Object[] { sender, e });
		}

		void control_GiveFeedback(object sender, GiveFeedbackEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "GiveFeedback", new Object[] { sender, e });
		}

		/// <summary>
		/// Runs in addition to ctrl_HelpRequested, which AddControl always attaches; this one
		/// exists only when the template lists a HelpRequested event.
		/// </summary>
		void control_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			FireUIFunctionalityEventHandler(sender, "HelpRequested", new Object[] { sender, hlpevent });
		}

		void control_KeyDown(object sender, KeyEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "KeyDown", new Object[] { sender, e });
		}

		void control_KeyPress(object sender, KeyPressEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "KeyPress", new Object[] { sender, e });
		}

		void control_KeyUp(object sender, KeyEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "KeyUp", new Object[] { sender, e });
		}

		void control_Layout(object sender, LayoutEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Layout", new Object[] { sender, e });
		}

		void control_Leave(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Leave", new Object[] { sender, e });
		}

		void ControlBuilder_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "LinkClicked", new Object[] { sender, e });
		}

		void control_LocationChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "LocationChanged", new Object[] { sender, e });
		}

		void control_MouseDown(object sender, MouseEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseDown", new Object[] { sender, e });
		}

		void control_MouseEnter(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseEnter", new Object[] { sender, e });
		}

		void control_MouseHover(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseHover", new Object[] { sender, e });
		}

		void control_MouseLeave(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseLeave", new Object[] { sender, e });
		}

		void control_MouseMove(object sender, MouseEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseMove", new Object[] { sender, e });
		}

		void control_MouseUp(object sender, MouseEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseUp", new Object[] { sender, e });
		}

		void control_MouseClick(object sender, MouseEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "MouseClick", new Object[] { sender, e });
		}

		void control_Move(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Move", new Object[] { sender, e });
		}

		void control_Paint(object sender, PaintEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Paint", new Object[] { sender, e });
		}

		void control_QueryAccessibilityHelp(object sender, QueryAccessibilityHelpEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "QueryAccessibilityHelp", new Object[] { sender, e });
		}

		void control_ParentChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ParentChanged", new Object[] { sender, e });
		}

		void control_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "QueryContinueDrag", new Object[] { sender, e });
		}

		void control_Resize(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Resize", new Object[] { sender, e });
		}

		void control_RightToLeftChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "RightToLeftChanged", new Object[] { sender, e });
		}

		void control_SizeChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "SizeChanged", new Object[] { sender, e });
		}

		void control_StyleChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "StyleChanged", new Object[] { sender, e });
		}

		void control_SystemColorsChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "SystemColorsChanged", new Object[] { sender, e });
		}

		void control_TabIndexChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "TabIndexChanged", new Object[] { sender, e });
		}

		void control_TabStopChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "TabStopChanged", new Object[] { sender, e });
		}

		void control_TextChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "TextChanged", new Object[] { sender, e });
		}

		void control_Validated(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Validated", new Object[] { sender, e });
		}

		void control_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "Validating", new Object[] { sender, e });
		}

		void control_VisibleChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "VisibleChanged", new Object[] { sender, e });
		}

        /// <summary>
        /// Calls a method on the functionality object whose name is "controlName_EventName" after
        /// mapping, passing vars as its arguments.
        /// </summary>
        protected void FireUIFunctionalityEventHandler(Object ctrl, string name, Object[] vars)
        {
            // The sender must be a Control; its Name supplies the method-name prefix.
            Control c = ctrl as Control;
            // For example, sender "saveButton" with name "Click" gives "saveButton_Click", unless
            // MapEventName returns a different name.
            string event_name = string.Format("{0}_{1}", c.Name, name);

            event_name = m_implementation.MapEventName(event_name);

            try
            {
                // The method is looked up by name on the runtime type of the functionality object.
                // Its parameters must accept the sender and event-args pair.
                m_implementation.GetType().InvokeMember(
                    event_name,
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    m_implementation,
                    vars);
            }
            catch (System.Exception e)
            {
                // Any failure, including a missing method, is reported in a message box and
                // swallowed. The control's event then completes as if the handler had run.
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Unexpected error:\n");
                Exception e2 = e;
                // Walks the InnerException chain so that the real error from inside a reflected
                // call appears as well as the wrapping exception.
                while (e2 != null)
                {
                    sb.AppendFormat("{0}\n", e2.Message);
                    e2 = e2.InnerException;
                }
                sb.AppendFormat("\n{0}\n", e.StackTrace);
                MessageBox.Show(null, sb.ToString(), "Debug Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

		/// <summary>
		/// Returns the first direct child with the tag, or null when there is none. Later
		/// duplicates are ignored, and callers treat null as "nothing to build".
		/// </summary>
		private XmlElement GetSingleCollection(XmlElement parent, string name)
		{
			ArrayList children = GetChildrenByTagName(parent, name);
			if (children == null || children.Count == 0)
				return null;
			return children[0] as XmlElement;
		}

		private XmlElement EventsCollection(XmlElement parent)
		{
			return GetSingleCollection(parent, "Events");
		}

		private XmlElement PropertiesCollection(XmlElement parent)
		{
			return GetSingleCollection(parent, "Properties");
		}

		private XmlElement ControlsCollection(XmlElement parent)
		{
			return GetSingleCollection(parent, "Controls");
		}

		private void BuildProperties(XmlElement parent_node, Control parent_control)
		{			
			if (parent_node == null)
				return;
			// Each "Property" child is applied in document order, so a later property of the same
			// name overrides an earlier one.
			ArrayList children = GetChildrenByTagName(parent_node, "Property");
			foreach (XmlElement property in children)
			{
				ApplyProperty(property, parent_control);
			}
		}

		/// <summary>
		/// Applies one property node to a control. It is public, so it can also be used after
		/// construction.
		/// </summary>
		public void ApplyProperty(XmlElement property_node, Control parent)
		{
			string prop = property_node.GetAttribute("name");

			Type parent_type = parent.GetType();

			if (prop == "HelpText")
			{
				// HelpText and HelpPage are not control properties. They are stored against the
				// control instance for the help handlers.
				m_control_help_lookup[parent] = property_node.InnerText;
			}
			else if (prop == "HelpPage")
			{
				m_control_helppage_lookup[parent] = property_node.InnerText;
			}
			else if (
				HandleCustomProperty(prop, property_node, parent)
				|| HandleFont(prop, property_node, parent)
				|| HandleEnum(prop, property_node, parent)
				|| HandleColour(prop, property_node, parent)
				|| HandleImage(prop, property_node, parent)
				|| HandleSize(prop, property_node, parent)
				|| HandlePoint(prop, property_node, parent)
				)
			{
			}
			else
			{
				// it's either just a string or its inner text is xml which needs
				// to be propagated to the client.
				string value = property_node.InnerText;

				// Get the property - it knows the type of itself and we can apply the conversion
				// automatically. This will apply a string if its a string, a char if its a char
				// or an int if it's an int.
				PropertyInfo info = parent_type.GetProperty(prop);
                // Converts the text to the property's type using the current culture, e.g. "True"
                // to a bool or "12" to an int. The target type must support Convert.ChangeType.
                object typeConvertedValue = Convert.ChangeType(value, info.PropertyType);

                // Sets the property by name through reflection on the control's runtime type.
                parent_type.InvokeMember(prop,
                    BindingFlags.Default | BindingFlags.SetProperty,
                    null,
                    parent,
                    new object[1] { typeConvertedValue });
			}
		}

		private void InitialiseSizeMap()
		{
			if (m_size_map == null)
			{
				m_size_map = new Hashtable();
				// These properties will contain the "Size" XML node.
				m_size_map["Size"] = true;
				// Built-in entry first, then subclass additions, done once per builder instance.
				InitialiseCustomSizeMap(m_size_map);
			}
		}

		private bool HandleSize(string name, XmlElement property_node, Control parent)
		{
			InitialiseSizeMap();

			if (m_size_map.ContainsKey(name))
			{
				// The property node is a size consisting of two ints..
				string size_text = property_node.InnerText;
				// split it up
				string [] split = size_text.Split(new char [] { ',' });
				// The text is "width,height", e.g. "200,100" gives Size(200, 100). Fewer than two
				// comma-separated parts throws, and parts after the second are ignored.
				int x = int.Parse(split[0]);
				int y = int.Parse(split[1]);
				Size size = new Size(x, y);

				// Call the method with the parent and value.
				parent.GetType().InvokeMember(
					name,
					BindingFlags.Default | BindingFlags.SetProperty,
					null,
					parent,
					new object[1] { size });
				return true;
			}
			return false;
		}

		private void InitialisePointMap()
		{
			if (m_point_map == null)
			{
				m_point_map = new Hashtable();
				// These properties will contain the "Location" XML node.
				m_point_map["Location"] = true;
				InitialiseCustomPointMap(m_point_map);
			}
		}

		private bool HandlePoint(string name, XmlElement property_node, Control parent)
		{
			InitialisePointMap();

			if (m_point_map.ContainsKey(name))
			{
				// The property node is a point consisting of two ints..
				string point_text = property_node.InnerText;
				// split it up
				string [] split = point_text.Split(new char [] { ',' });
				// Same "x,y" format as sizes, e.g. "10,24" gives Point(10, 24). The result is set
				// through the named property, so custom names added to the map work the same way.
				int x = int.Parse(split[0]);
				int y = int.Parse(split[1]);
				Point pnt = new Point(x, y);

				// Call the method with the parent and value.
				parent.GetType().InvokeMember(
					name,
					BindingFlags.Default | BindingFlags.SetProperty,
					null,
					parent,
					new object[1] { pnt });
				return true;
			}
			return false;
		}

		/// <summary>
		/// Uses the first character of the text as the TextBox password character. Empty text
		/// leaves the existing character unchanged but still counts as handled.
		/// </summary>
		private bool HandleChar(string name, XmlElement property_node, Control parent)
		{
			if (name == "PasswordChar" && parent is TextBox)
			{
				string text = property_node.InnerText;
				if (text.Length > 0)
				{
					char first_char = text[0];
					(parent as TextBox).PasswordChar = first_char;
				}
				return true;
			}

			return false;
		}

		private bool HandleFont(string name, XmlElement property_node, Control parent)
		{
			if (name == "Font")
			{
				// Font - there's a single child node that contains the attributes...
				XmlElement font_node = GetChildrenByTagName(property_node, "Font")[0] as XmlElement;
				string font = font_node.GetAttribute("name");

				// have to deal with custom formatting issues
				NumberFormatInfo format = new NumberFormatInfo();
				// Fixed "." decimal separator so that "8.25" parses as 8.25 on machines whose
				// culture uses a comma.
				format.NumberDecimalSeparator = ".";

				float size = float.Parse(font_node.GetAttribute("height"), format);
				bool bold = (font_node.GetAttribute("bold") == "1");
				bool italic = (font_node.GetAttribute("italic") == "1");

				// Flags combine: bold="1" and italic="1" give Bold | Italic; any other value
				// leaves that style off.
				FontStyle style = FontStyle.Regular;
				if (bold)
				{
					style |= FontStyle.Bold;
				}
				if (italic)
				{
					style |= FontStyle.Italic;
				}

				// Construct the font object
				Font f = new Font(font, size, style);

				// Call with the parent and the value
				parent.GetType().InvokeMember(
					name,
					BindingFlags.Default | BindingFlags.SetProperty,
					null,
					parent,
					new object[1] { f });
				return true;
			}

			return false;
		}

		private bool HandleImage(string name, XmlElement property_node, Control parent)
		{
			InitialiseImageMap();

			if (m_image_map.ContainsKey(name))
			{
				string image = property_node.InnerText;
				// Any failure to load or assign the image is swallowed. The property still counts
				// as handled, so no text fallback is attempted.
				try
				{
					Image image_object = m_app_defn.Resources.GetResourceImage(image);

					// Call with the parent and the value
					parent.GetType().InvokeMember(
						name,
						BindingFlags.Default | BindingFlags.SetProperty,
						null,
						parent,
						new object[1] { image_object });
				}
				catch
				{
				}
				return true;
			}

			return false;
		}

		private void InitialiseImageMap()
		{
			if (m_image_map == null)
			{
				m_image_map = new Hashtable();
				// Built-in image properties; subclasses can add names for their own image-valued
				// properties.
				m_image_map["BackgroundImage"] = true;
				m_image_map["Image"] = true;
				InitialiseCustomImageMap(m_image_map);
			}
		}

		private bool HandleColour(string name, XmlElement property_node, Control parent)
		{
			InitialiseColourMap();

			if (m_colour_map.ContainsKey(name))
			{
				// The property node must contain a "Color" child element.
				XmlElement colour_node = GetChildrenByTagName(property_node, "Color")[0] as XmlElement;
				string colour_name = colour_node.GetAttribute("name");
				string transparent = colour_node.GetAttribute("transparent");
				string r = colour_node.GetAttribute("red");
				string g = colour_node.GetAttribute("green");
				string b = colour_node.GetAttribute("blue");

				Color c = Color.Black;
				// Precedence: a non-empty name, then transparent="1", then the red, green and blue
				// attributes. For example, red="255" green="128" blue="0" gives an opaque orange.
				if (colour_name.Length > 0)
				{
					c = Color.FromName(colour_name);
				}
				else if (transparent == "1")
				{
					c = Color.Transparent;
				}
				else
				{
					int red = int.Parse(r);
					int gr = int.Parse(g);
					int bl = int.Parse(b);
					// FromArgb with three arguments gives an opaque colour and rejects any
					// component outside 0–255.
					c = Color.FromArgb(red, gr, bl);
				}

				parent.GetType().InvokeMember(
					name,
					BindingFlags.Default | BindingFlags.SetProperty,
					null, 
					parent,
					new object[1] { c });

				return true;
			}

			return false;
		}

		private void InitialiseColourMap()
		{
			if (m_colour_map == null)
			{
				m_colour_map = new Hashtable();
				// These properties will contain embedded colour information
				m_colour_map["ForeColor"] = true;
				m_colour_map["BackColor"] = true;
				m_colour_map["LinkColor"] = true;
				InitialiseCustomColourMap(m_colour_map);
			}
		}

		/// <summary>
		/// If it has the correct name and holds its value as text, convert it to an enum
		/// </summary>
		/// <param name="name"></param>
		/// <param name="property_node"></param>
		/// <param name="parent"></param>
		private bool HandleEnum(string name, XmlElement property_node, Control parent)
		{
			if (m_enum_map == null)
			{
				m_enum_map = new Hashtable();
				InitialiseCustomEnumMap(m_enum_map);
			}

			try
			{
				// Is it an enum?
				PropertyInfo info = parent.GetType().GetProperty(name);
				// Properties are recognised as enums by their reflected type, so any enum property
				// is handled here, including ones never added to a map.
				if (info.PropertyType.IsEnum)
				{
					// Convert from a string to an enum
					Type enum_type = info.PropertyType;
					string enum_value = property_node.InnerText;

					// The value may combine several flags separated by '|'.
					object new_value = null;
					// Names are split on '|' and compared exactly, with no trimming or case
					// folding. "Top | Left" therefore matches nothing, while "Top|Left" does.
					string [] values = enum_value.Split(new char [] { '|' });
					// Walks every defined value and ORs in each one whose name appears. For
					// AnchorStyles "Top|Left", Top (1) is taken first, then Left (4) gives 1|4 =
					// 5, i.e. Top | Left. Unknown names are skipped silently.
					foreach (object val in Enum.GetValues(enum_type))
					{
						string val_string = val.ToString();
						foreach (string split in values)
						{
							if (val_string == split)
							{
								if (new_value == null)
								{
									new_value = val;
								}
								else
								{
									int int_base_val = Convert.ToInt32(new_value);
									int int_val = int_base_val | Convert.ToInt32(val);
									new_value = Enum.ToObject(enum_type, int_val);
								}
							}
						}
					}

					// If no name matched, the exception is caught below and the property falls
					// through to the remaining handlers.
					if (new_value == null)
						throw new System.Exception("Unknown enum value");
					object typed_new_value = Convert.ChangeType(new_value, enum_type);

					// And set it
					parent.GetType().InvokeMember(
						name,
						BindingFlags.Default | BindingFlags.SetProperty,
						null, 
						parent,
						new object[1] { typed_new_value });

					return true; // ...done
				}
			}
			catch
			{
				// the assigned value wasn't recognized as enum, or the underlying type didn't match - return false so that a string will be set.
				return false;
			}

			return false;
		}

		private void ctrl_MouseHover(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Returns direct element children with an exactly matching, case-sensitive tag name, in
		/// document order. It never returns null and does not search deeper levels.
		/// </summary>
		static public ArrayList GetChildrenByTagName(XmlElement parent, string tag)
		{
			ArrayList children = new ArrayList();
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node is XmlElement)
				{
					if (node.Name == tag)
					{
						children.Add(node);
					}
				}
			}
			return children;
		}

		/// <summary>
		/// Forwarders for events that exist only on particular control classes, wired by the type
		/// checks in AddEventHandler.
		/// </summary>
		private void ControlBuilder_SelectedIndexChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "SelectedIndexChanged", new Object[] { sender, e });
		}

		private void ControlBuilder_CheckedChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "CheckedChanged", new Object[] { sender, e });
		}

		private void ControlBuilder_AfterCheck(object sender, TreeViewEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "AfterCheck", new Object[] { sender, e });
		}

		private void ControlBuilder_BeforeCheck(object sender, TreeViewCancelEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "BeforeCheck", new Object[] { sender, e });
		}

		private void ControlBuilder_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ItemCheck", new Object[] { sender, e });
		}

		private void ControlBuilder_DropDown(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "DropDown", new Object[] { sender, e });
		}

		private void ControlBuilder_AfterSelect(object sender, TreeViewEventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "AfterSelect", new Object[] { sender, e });
		}

		private void ControlBuilder_ValueChanged(object sender, EventArgs e)
		{
			FireUIFunctionalityEventHandler(sender, "ValueChanged", new Object[] { sender, e });
		}

		/// <summary>
		/// Delegate type for when the help is requested
		/// </summary>
		public delegate void CustomHelpRequestDelegate(object sender, HelpEventArgs hlpevent);
		/// <summary>
		/// Static, so one callback is shared by every builder in the process; when set, it takes
		/// over all control-level help requests.
		/// </summary>
		static CustomHelpRequestDelegate sm_custom_help_request_callback = null;

		/// <summary>
		/// Property to set the custom help request callback function
		/// </summary>
		public static CustomHelpRequestDelegate CustomHelpRequestCallback
		{
			get
			{
				return sm_custom_help_request_callback;
			}
			set
			{
				sm_custom_help_request_callback = value;
			}
		}

		/// <summary>
		/// Called when the help is requested from the top level form. This
		/// loads the appropriate help.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="hlpevent"></param>
		private void m_parent_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			// Shows the form's topic only when help is active and a page was recorded; otherwise
			// the request is ignored.
			if (m_app_defn.UserInterface.HelpManager.HelpActive)
			{
				if (m_help_page != "")
				{
					// Display the help content at the help page identified
					Help.ShowHelp(m_parent, m_app_defn.UserInterface.HelpManager.HelpFile, HelpNavigator.Topic, m_help_page);
				}
			}
		}

		/// <summary>
		/// Called when help is being displayed from a control in the interface
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="hlpevent"></param>
		private void ctrl_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			// First chance to display help is if the caller has provided a custom callback
			if (sm_custom_help_request_callback != null)
			{
				// The custom callback handles everything
				sm_custom_help_request_callback(sender, hlpevent);
			}
			else
			{
				// Determine whether this is a popup (if the mouse is within the client bounds)
				// or naviate to the hlep page for the control.
				Control c = sender as Control;
				// The control's bounds are converted to screen coordinates because
				// HelpEventArgs.MousePos is a screen position.
				Rectangle r = new Rectangle(c.PointToScreen(new Point(0,0)), c.Size);
				// A left click inside the control, as from the caption help button, means popup
				// help. If the control has no HelpText, nothing is shown and there is no fallback.
				if (r.Contains(hlpevent.MousePos) && Control.MouseButtons == MouseButtons.Left)
				{
					// Popup help
					if (m_control_help_lookup.ContainsKey(sender))
					{
						// Its a popup - its a left click within the control
						string help = m_control_help_lookup[sender].ToString();
						Help.ShowPopup(c, help, hlpevent.MousePos);
					}
				}
				else if (m_control_helppage_lookup.ContainsKey(sender))
				{
					// Navigate to a specific page
					string help_page = m_control_helppage_lookup[sender].ToString();
					// A control-specific page is shown only when help is active. When help is
					// inactive, the request is not passed on to the form's page.
					if (m_app_defn.UserInterface.HelpManager.HelpActive)
					{
						// Display the help content at the help page identified
						Help.ShowHelp(m_parent, m_app_defn.UserInterface.HelpManager.HelpFile, HelpNavigator.Topic, help_page);
					}
				}
				else
					m_parent_HelpRequested(sender, hlpevent);
			}
		}

		private void m_parent_KeyDown(object sender, KeyEventArgs e)
		{
			// Only F1 triggers help. This handler is attached only when a template supplied a help
			// page and help was active.
			if (e.KeyCode == Keys.F1)
			{
				m_parent_HelpRequested(sender, new HelpEventArgs(Control.MousePosition));
			}
		}

		public void ExplicitlyRequestHelpPage()
		{
			// Shows the form-level help page on demand; sender is null because the form-level
			// handler never reads it.
			m_parent_HelpRequested(null, new HelpEventArgs(Control.MousePosition));
		}
	}
}
