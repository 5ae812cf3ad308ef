/*
 * Shows a tooltip for a registered control after the mouse has hovered over it for two seconds.
 * Every static method forwards to one instance, created by the static constructor, and that
 * instance starts a background thread. Hover and leave handlers record a target control and a
 * start tick. The thread polls every 10 ms and moves the target into a pending list once the delay
 * has passed. The UI loop must call ShowTooltips, which turns pending controls into
 * frmCustomTooltip forms on the calling thread. All shared fields are read and written under
 * lock(this), and Terminate stops the polling thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace UIControls.HelpSystem
{
    public class CustomTooltipManager
    {
        /// <summary>
        /// The single instance that all public static methods forward to; it is assigned once in
        /// the static constructor.
        /// </summary>
        private static CustomTooltipManager sm_instance;

        static CustomTooltipManager()
        {
            sm_instance = null;
            // Creating the instance starts the polling thread, so the thread is running from the
            // first use of any static member.
            sm_instance = new CustomTooltipManager();
        }

        /// <summary>
        /// Sets the tooltip of the control to one created by this class, lighting like the form design.
        /// </summary>
        /// <param name="c">The control for which to set the tooltip</param>
        /// <param name="txt">The text of the tooltip</param>
        public static void SetTooltip(Control c, string txt, string help_url)
        {
            sm_instance._SetTooltip(c, txt, help_url);
        }


        /// <summary>
        /// The tooltip form reports that it has closed; removing its entry lets a later hover on
        /// the same control queue a new tooltip.
        /// </summary>
        public static void NotifyTooltipWindowClosed(Control tooltip)
        {
            sm_instance._NotifyTooltipWindowClosed(tooltip);
        }

        /// <summary>
        /// Cleanly Terminates the manager. Run it before closing your UI
        /// </summary>
        public static void Terminate()
        {
            sm_instance._Terminate();
        }

        /// <summary>
        /// This function must be run somewhere in the loop of your UI to actually show the tooltips.
        /// </summary>
        /// <param name="parent">A IWin32Window for the manager to use as parent, i.e. "this" if your UI is a form.</param>
        public static void ShowTooltips(IWin32Window parent)
        {
            sm_instance._ShowTooltips(parent);
        }


        /// <summary>
        /// Shows a tooltip at once, with no hover delay and no need for SetTooltip registration;
        /// returns the form, or null when nothing is shown.
        /// </summary>
        public static frmCustomTooltip ImmediateShowTooltip(Control c, string tooltip, string helpurl)
        {
            return sm_instance._ImmediateShowTooltip(c, tooltip, helpurl);
        }

        private class TooltipCouple
        {
            private string m_tooltip = "";
            private string m_helpurl = "";

            public TooltipCouple(string txt, string helpurl)
            {
                m_tooltip = txt;
                m_helpurl = helpurl;
            }
            public string Tooltip
            {
                get { return m_tooltip; }
            }
            public string HelpUrl
            {
                get { return m_helpurl; }
            }
        }
        /// <summary>
        /// Registered text and help URL per control; _SetTooltip writes it and _ShowTooltips reads
        /// it for each queued control.
        /// </summary>
        private Dictionary<Control, TooltipCouple> m_tooltip_storage = new Dictionary<Control, TooltipCouple>();
        /// <summary>
        /// Set by Terminate; the thread checks it once per polling cycle.
        /// </summary>
        private bool m_stop_thread = false;
        /// <summary>
        /// Set by the thread as it exits; Terminate spins until this is true.
        /// </summary>
        private bool m_stopped_thread = false;
        /// <summary>
        /// Tooltip forms currently shown, keyed by the control they belong to, so each control has
        /// at most one open form.
        /// </summary>
        private Dictionary<Control, frmCustomTooltip> m_open_tooltips = new Dictionary<Control, frmCustomTooltip>();

        /// <summary>
        /// Tick at which the current hover began, or -1 when no hover is being timed; it is set and
        /// reset together with m_target.
        /// </summary>
        private long m_counter_start = -1;
        private Control m_target = null;
        /// <summary>
        /// Controls whose hover delay has passed, waiting for the next ShowTooltips call to build
        /// their forms.
        /// </summary>
        private List<Control> m_launch_tooltips = new List<Control>();

        private CustomTooltipManager()
        {
            System.Threading.Thread t = new System.Threading.Thread(LauncherThread);
            t.Name = "Custom tooltip manager";
            t.Start();
        }

        private void LauncherThread()
        {
            while (!m_stop_thread)
            {
                lock (this)
                {
                    if (m_target != null && m_counter_start > -1)
                    {
                        long now = DateTime.Now.Ticks;
                        long diff = now - m_counter_start;
                        // DateTime ticks are 100 ns, so 20,000,000 ticks is 2 seconds: a hover
                        // starting at tick T is queued at the first poll after T+20,000,000.
                        if (diff > 20000000)
                        {
                            LaunchTooltip();
                        }
                    }
                }

                System.Threading.Thread.Sleep(10);
            }
            m_stopped_thread = true;
        }

        private void LaunchTooltip()
        {
            // The lock is already held by the calling loop; Monitor locks are re-entrant, so this
            // nested lock does not block.
            lock (this)
            {
                // A control is not queued twice and is not queued while its tooltip is open.
                if (!m_open_tooltips.ContainsKey(m_target) && !m_launch_tooltips.Contains(m_target))
                {
                    m_launch_tooltips.Add(m_target);
                }
                // The hover state is reset in every case, so one hover queues a tooltip at most
                // once.
                m_target = null;
                m_counter_start = -1;
            }
        }

        private void _Terminate()
        {
            m_stop_thread = true;
            // Sleeps in 1 ms steps until the thread leaves its loop, so on return no more tooltips
            // get queued.
            while (!m_stopped_thread)
                System.Threading.Thread.Sleep(1);
        }

        private void _SetTooltip(Control c, string txt, string help_url)
        {
            lock (this)
            {
                // Empty text registers nothing; a repeated call with text replaces the stored pair
                // for that control.
                if (txt.Length > 0)
                {
                    m_tooltip_storage[c] = new TooltipCouple(txt, help_url);
                    c.MouseHover += new EventHandler(c_MouseHover);
                    c.MouseLeave += new EventHandler(c_MouseLeave);
                }
            }
        }

        private void c_MouseLeave(object sender, EventArgs e)
        {
            lock (this)
            {
                // Only leaving the control being timed cancels the countdown; a leave event from
                // any other control is ignored.
                if ((sender as Control) == m_target)
                {
                    m_counter_start = -1;
                    m_target = null;
                }
            }
        }

        private void _NotifyTooltipWindowClosed(Control sender)
        {
            lock (this)
            {
                if (m_open_tooltips.ContainsKey(sender))
                {
                    m_open_tooltips.Remove(sender);
                }
            }
        }

        private void c_MouseHover(object sender, EventArgs e)
        {
            lock (this)
            {
                // Each hover restarts the two-second count, and a hover on another control
                // replaces the target.
                m_target = sender as Control;
                m_counter_start = DateTime.Now.Ticks;
            }
        }

        private void _ShowTooltips(IWin32Window parent)
        {
            // Creates and shows forms, so it belongs on the thread that owns parent, normally
            // inside the UI loop.
            lock (this)
            {
                // Open tooltips are closed only when a new one is pending, so a new tooltip
                // replaces the old ones while an idle call leaves them open.
                if (m_launch_tooltips.Count > 0)
                {
                    // Closing all alerady open tooltips
                    foreach (frmCustomTooltip ttip in m_open_tooltips.Values)
                        try
                        {
                            ttip.Close();
                        }
                        catch
                        {

                        }
                    m_open_tooltips.Clear();
                }

                foreach (Control c in m_launch_tooltips)
                {
                    Point mouse_position = Control.MousePosition;
                    // Location is relative to the parent, so it is converted to screen coordinates
                    // to match Control.MousePosition.
                    Point ctrl_absolute_position = c.Parent.PointToScreen(c.Location);
                    Rectangle ctrl_bounds = new Rectangle(ctrl_absolute_position,
                                                          c.Size);

                    if (!ctrl_bounds.Contains(mouse_position))
                    {
                        // Do not show tooltip if mouse has moved in the mean time.
                        continue;
                    }

                    frmCustomTooltip ctt = new frmCustomTooltip();
                    // Queued controls come only from hover handlers attached in _SetTooltip, so a
                    // stored pair exists for each of them.
                    TooltipCouple t = m_tooltip_storage[c];
                    ctt.SetTooltip(c, t.Tooltip, t.HelpUrl);
                    ctt.TopMost = true;

                    // Without a help URL the form goes below the cursor, e.g. hot spot Y of 10
                    // gives 1 px right and 20 px down; with a URL it goes 2 px up-left, under the
                    // cursor, so target_MouseLeave keeps it open.
                    if (t.HelpUrl.Length == 0)
                    {
                        // The cast requires parent to be a Control.
                        mouse_position.Offset(1, ((parent as Control).Cursor.HotSpot.Y * 2));
                    }
                    else
                    {
                        mouse_position.Offset(-2, -2);
                    }

                    ctt.Location = mouse_position;
                    ctt.Show(parent);
                    m_open_tooltips[c] = ctt;
                    // Closes this tooltip once the mouse leaves the control, unless it has moved
                    // onto the tooltip.
                    c.MouseLeave += new EventHandler(target_MouseLeave);
                }
                // Cleared after the loop, so a control skipped because the mouse moved away is
                // dropped and not retried.
                m_launch_tooltips.Clear();
            }
        }

        private frmCustomTooltip _ImmediateShowTooltip(Control target, string tooltip, string helpurl)
        {
            lock (this)
            {
                // Closing all alerady open tooltips
                foreach (frmCustomTooltip ttip in m_open_tooltips.Values)
                    try
                    {
                        ttip.Close();
                    }
                    catch
                    {

                    }
                m_open_tooltips.Clear();

                if (tooltip.Length == 0)
                {
                    return null;
                }

                Point mouse_position = Control.MousePosition;

                Point ctrl_absolute_position = target.Parent.PointToScreen(target.Location);
                Rectangle ctrl_bounds = new Rectangle(ctrl_absolute_position,
                                                      target.Size);

                if (!ctrl_bounds.Contains(mouse_position))
                {
                    // Do not show tooltip if mouse has moved in the mean time.
                    return null;
                }

                frmCustomTooltip ctt = new frmCustomTooltip();
                ctt.SetTooltip(target, tooltip, helpurl);
                ctt.TopMost = true;

                if (helpurl.Length == 0)
                {
                    // Uses the target's own cursor hot spot, where _ShowTooltips uses the
                    // parent's.
                    mouse_position.Offset(1, (target.Cursor.HotSpot.Y * 2));
                }
                else
                {
                    mouse_position.Offset(-2, -2);
                }

                ctt.Location = mouse_position;
                ctt.Show(target);
                m_open_tooltips[target] = ctt;
                target.MouseLeave += new EventHandler(target_MouseLeave);
                return ctt;
            }
        }

        /// <summary>
        /// When the mouse is over the tooltip, the entry and this handler both stay, so a later
        /// leave from the control can still close it.
        /// </summary>
        private void target_MouseLeave(object sender, EventArgs e)
        {
            lock (this)
            {
                Control c = sender as Control;
                if (m_open_tooltips.ContainsKey(c))
                {
                    frmCustomTooltip ct = m_open_tooltips[c];
                    Rectangle ctt_bounds = new Rectangle(ct.Location,
                                                         ct.Size);

                    Point mouse_position = Control.MousePosition;
                    if (!ctt_bounds.Contains(mouse_position))
                    {
                        // Close the tooltip only if the mouse is not over it.
                        try
                        {
                            ct.Close();
                        }
                        catch
                        {

                        }
                        m_open_tooltips.Remove(c);
                        // A new delegate for the same instance and method compares equal, so this
                        // removes the subscription added earlier.
                        c.MouseLeave -= new EventHandler(target_MouseLeave);
                    }
                }
            }
        }

    }
}
