using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace UIControls
{
    /// <summary>
    /// Drop-down of the values that the picked type offers as its own public static properties
    /// (for Color: Color.Red, Color.White...). Values in IgnoreValueList are left out; the list is
    /// rebuilt whenever IgnoreValueList changes. Colours are ordered with ColorComparer and drawn
    /// as a swatch before their name.
    /// </summary>
    public class PickerBase : ComboBox
    {
        private Type m_type;
        private object m_value = null;
        private ObservableCollection<object> m_ignore = new ObservableCollection<object>();

        public PickerBase(Type t)
        {
            m_type = t;
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            FillList();
            m_ignore.CollectionChanged += delegate { FillList(); };
        }

        /// <summary>
        /// The picked value; setting it selects the matching entry (added to the list if the type
        /// does not offer it) and raises ValueChanged when it differs from the previous value.
        /// </summary>
        public object Value
        {
            get { return m_value; }
            set
            {
                bool changed = !Equals(m_value, value);
                m_value = value;
                if (value != null && !Items.Contains(value))
                    Items.Add(value);
                SelectedItem = value;
                if (changed)
                    OnValueChanged(EventArgs.Empty);
            }
        }

        public Collection<object> IgnoreValueList
        {
            get { return m_ignore; }
        }

        public event EventHandler ValueChanged;

        protected virtual void OnValueChanged(EventArgs e)
        {
            if (ValueChanged != null)
                ValueChanged(this, e);
        }

        private void FillList()
        {
            List<object> values = new List<object>();
            foreach (PropertyInfo p in m_type.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                if (p.PropertyType == m_type && p.GetIndexParameters().Length == 0)
                {
                    object v = p.GetValue(null, null);
                    if (!m_ignore.Contains(v) && !values.Contains(v))
                        values.Add(v);
                }
            }
            if (m_type == typeof(Color))
                values.Sort(new ColorComparer());

            BeginUpdate();
            Items.Clear();
            Items.AddRange(values.ToArray());
            // The current value stays selectable even when the type does not offer it or it is
            // ignored.
            if (m_value != null && !Items.Contains(m_value))
                Items.Add(m_value);
            SelectedItem = m_value;
            EndUpdate();
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (SelectedItem != null && !Equals(SelectedItem, m_value))
            {
                m_value = SelectedItem;
                OnValueChanged(EventArgs.Empty);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index < 0 || e.Index >= Items.Count)
                return;
            object v = Items[e.Index];
            Rectangle r = e.Bounds;
            int text_left = r.Left + 2;
            if (v is Color)
            {
                Rectangle swatch = new Rectangle(r.Left + 2, r.Top + 2, r.Height * 2, r.Height - 5);
                using (SolidBrush b = new SolidBrush((Color)v))
                    e.Graphics.FillRectangle(b, swatch);
                e.Graphics.DrawRectangle(Pens.Black, swatch);
                text_left = swatch.Right + 4;
            }
            string text = (v is Color) ? ((Color)v).Name : v.ToString();
            using (SolidBrush tb = new SolidBrush(e.ForeColor))
                e.Graphics.DrawString(text, e.Font, tb, text_left, r.Top + 1);
        }
    }
}
