/*
 * Provides a colour picker on top of PickerBase that starts at white, plus a comparer that sorts
 * colours. Setting ShowTransparent rebuilds the picker's ignore list from every Color-typed
 * property of SystemColors, and adds Color.Transparent when the flag is turned off. ColorComparer
 * orders Color values by hue, then saturation, then brightness.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace UIControls
{
    public class ColorPicker : PickerBase
    {
        private bool m_bShowTransparent = true;

        #region Construction
        public ColorPicker() : base(typeof(Color)) {
            Value = Color.White;
        }
        #endregion
        #region Properties
        public new Color Value {
            get {
                // The unboxing cast requires the base value to hold a Color.
                return (Color)base.Value;
            }
            set {
                base.Value = value;
            }
        }

        public bool ShowTransparent {
            get { return m_bShowTransparent; }
            set {
                m_bShowTransparent = value;
                // The field is updated before this block, so a failure caught below still leaves
                // the flag changed. The field starts true, but the ignore list is built only when
                // this setter runs.
                try {
                    // Clearing first keeps repeated sets from stacking duplicate entries.
                    IgnoreValueList.Clear();

                    // Build a list of color values to ignore
                    Type t = typeof(SystemColors);
                    PropertyInfo[] ps = t.GetProperties();
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (ps[i].PropertyType == typeof(Color))
                        {
                            // SystemColors properties are static, so no target object is passed.
                            Color c = (Color)ps[i].GetValue(null, null);
                            IgnoreValueList.Add(c);
                        }
                    }

                    if (value == false)
                        IgnoreValueList.Add(Color.Transparent);
                }
                catch { }
            }
        }
        #endregion
    }

    public class ColorComparer : IComparer<object>
    {
        public int Compare(object x, object y)
        {
            int nCompare = 0;
            // If either argument is not a Color, the result stays 0 and the two count as equal.
            if (x is Color && y is Color)
            {
                //compare colors
                Color c1 = (Color)x;
                Color c2 = (Color)y;
                float h1 = c1.GetHue();
                float h2 = c2.GetHue();
                float s1 = c1.GetSaturation();
                float s2 = c2.GetSaturation();
                float b1 = c1.GetBrightness();
                float b2 = c2.GetBrightness();
                // Hue decides first: hue 0 against hue 120 gives -1, whatever the saturation or
                // brightness.
                if ((nCompare = h1.CompareTo(h2)) == 0)
                {
                    if ((nCompare = s1.CompareTo(s2)) == 0)
                    {
                        nCompare = b1.CompareTo(b2);
                    }
                }
            }
            return nCompare;
        }
    }
}
