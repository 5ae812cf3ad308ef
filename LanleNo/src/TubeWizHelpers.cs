/*
 * Builds overlay objects for a NewSolvavioEditControl from plain inputs: an image logo at a chosen
 * anchor, a bottom-centre text line, and general text or image overlays tied to an XML element.
 * Each builder reads the control's timeline duration to set when the overlay appears. Instead of
 * throwing, each returns null when its inputs are unusable or any step fails. The general builder
 * has three overloads. The two shorter ones pass double.MinValue as the end time, which the full
 * one treats as no end given and replaces with a default length.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace LanleNo
{
    public class TubeWizHelpers
    {
        /// <summary>
        /// Creates an image overlay with one appearance that keeps the same anchor and 1.0 values
        /// from time 0 to the end of the timeline. A null image or any exception gives null.
        /// </summary>
        public static NewSolvavioEditControl.Overlay GetLogoOverlay(NewSolvavioEditControl ctrl, Image img,
            NewSolvavioEditControl.Horizontal horiz, NewSolvavioEditControl.Vertical vert)
        {
            try
            {
                if (img != null)
                {
                    List<NewSolvavioEditControl.Appearance> appearances = new List<NewSolvavioEditControl.Appearance>();
                    NewSolvavioEditControl.AppearanceState astate = new NewSolvavioEditControl.AppearanceState(horiz, vert,
                        0, 1.0f, 1.0f);
                    NewSolvavioEditControl.AppearanceState estate = new NewSolvavioEditControl.AppearanceState(horiz, vert,
                        ctrl.Timeline.TotalDuration, 1.0f, 1.0f);
                    NewSolvavioEditControl.Appearance app = new LanleNo.NewSolvavioEditControl.Appearance(astate, estate, 0, false);
                    appearances.Add(app);

                    // The id -1 is passed to the overlay; what it stands for is set by
                    // NewSolvavioEditControl. The image logo is tagged with the Caption subtype.
                    return new LanleNo.NewSolvavioEditControl.Overlay(-1, new SizeF(1.0f, 1.0f), horiz, vert,
                                LanleNo.NewSolvavioEditControl.OverlayType.Image, null, img, appearances, false, null, LanleNo.NewSolvavioEditControl.OverlaySubType.Caption);
                }
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Builds a bold 8-point Arial text overlay with a transparent background, anchored bottom
        /// centre for the whole timeline. Null or empty text gives null.
        /// </summary>
        public static NewSolvavioEditControl.Overlay GetURLOverlay(NewSolvavioEditControl ctrl, string text, Color textColor)
        {
            try
            {
                if (text != null && text != "")
                {
                    NewSolvavioEditControl.TextProperties tp = new LanleNo.NewSolvavioEditControl.TextProperties(text, new Font("Arial", 8, FontStyle.Bold), textColor, Color.Transparent, false);
                    List<NewSolvavioEditControl.Appearance> appearances = new List<NewSolvavioEditControl.Appearance>();
                    NewSolvavioEditControl.AppearanceState astate = new NewSolvavioEditControl.AppearanceState(NewSolvavioEditControl.Horizontal.Center, NewSolvavioEditControl.Vertical.Bottom,
                        0, 0.5f, 1.0f);
                    NewSolvavioEditControl.AppearanceState estate = new NewSolvavioEditControl.AppearanceState(NewSolvavioEditControl.Horizontal.Center, NewSolvavioEditControl.Vertical.Bottom,
                        ctrl.Timeline.TotalDuration, 0.5f, 1.0f);
                    NewSolvavioEditControl.Appearance app = new LanleNo.NewSolvavioEditControl.Appearance(astate, estate, 0, false);
                    appearances.Add(app);

                    return new LanleNo.NewSolvavioEditControl.Overlay(-1, Size.Empty, NewSolvavioEditControl.Horizontal.Center, NewSolvavioEditControl.Vertical.Bottom,
                                LanleNo.NewSolvavioEditControl.OverlayType.Text, tp, null, appearances, false, null, LanleNo.NewSolvavioEditControl.OverlaySubType.Caption);
                }
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Takes colours, font, style and outline from the text style properties, with no image, no
        /// image source and a scale of 1.0.
        /// </summary>
        public static NewSolvavioEditControl.Overlay GetGeneralOverlay(NewSolvavioEditControl ctrl, System.Xml.XmlElement elem, int id, double startTime, string txt,
            UIControls.TextStyleControl.TextProperties textProps, NewSolvavioEditControl.OverlaySubType type)
        {
            return TubeWizHelpers.GetGeneralOverlay(ctrl, elem, id, startTime, double.MinValue, txt, textProps.TextColor, textProps.BackColor, textProps.Font, textProps.Style,
                textProps.Outline, null, null, 1.0f, type);
        }


        /// <summary>
        /// Same as the full overload, with no outline.
        /// </summary>
        public static NewSolvavioEditControl.Overlay GetGeneralOverlay(NewSolvavioEditControl ctrl, System.Xml.XmlElement elem, int id, double startTime, string txt,
            Color textColor, Color backColor, Font font, FontStyle fs, Image img, string imageSource, float imageScale, NewSolvavioEditControl.OverlaySubType type)
        {
            return TubeWizHelpers.GetGeneralOverlay(ctrl, elem, id, startTime, double.MinValue, txt, textColor, backColor, font, fs, false, img, imageSource, imageScale, type);        
        }


        public static NewSolvavioEditControl.Overlay GetGeneralOverlay(NewSolvavioEditControl ctrl, System.Xml.XmlElement elem, int id, double startTime, double endTime, string txt,
                    Color textColor, Color backColor, Font font, FontStyle fs, bool outline, Image img, string imageSource, float imageScale, NewSolvavioEditControl.OverlaySubType type)
        {
            try
            {
                // Text equal to the string-table placeholder counts as no text, so the overlay
                // becomes image-only, or null if there is no image. A null text with no image is
                // also rejected.
                if (txt != null)
                {
                    if (txt.CompareTo(Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ADD_TEXT_HERE"]) == 0)
                    {
                        if (img == null)
                            return null;

                        txt = null;
                    }
                }
                else
                {
                    if (img == null)
                        return null;
                }


                // These starting values are all overwritten below. The font is rebuilt from the
                // supplied font in style fs.
                NewSolvavioEditControl.TextProperties tp = new LanleNo.NewSolvavioEditControl.TextProperties("", new Font("Arial", 8, FontStyle.Bold), Color.White, Color.Black, false);
                tp.backColor = backColor;
                tp.font = new Font(font, fs);
                tp.textColor = textColor;
                tp.outline = outline;
                tp.text = txt;

                bool isExisting = false;
                // For a caption whose id already exists on the control, the existing overlay's
                // extent replaces both the passed start time and end time. This way, editing a
                // caption keeps its timing.
                if (type == LanleNo.NewSolvavioEditControl.OverlaySubType.Caption && ctrl.Overlays.ContainsKey(id))
                {
                    isExisting = true;
                    NewSolvavioEditControl.Overlay overObj = ctrl.GetOverlay(id);
                    overObj.GetExtentOfAppearance(out startTime, out endTime);
                }

                // Text wins over image when both are given, and an empty string falls through to
                // the image branch. Without an XML element neither branch builds anything, and
                // null is returned.
                if (txt != null && txt != "")
                {
                    if (elem != null)
                    {
                        if (!isExisting && endTime == double.MinValue)
                        {
                            // The default duration grows with the square root of the text length:
                            // 16 characters give sqrt(16)/2 + 1 = 3 seconds.
                            endTime = startTime + ((Math.Sqrt((double)tp.text.Length) / 2) + 1.0);
                        }

                        // Captions and subtitles end no later than where the end titles begin.
                        // Example: a 60 s timeline with 5 s of end titles caps the end at 55 s.
                        if (type == LanleNo.NewSolvavioEditControl.OverlaySubType.Caption || type == NewSolvavioEditControl.OverlaySubType.Subtitle)
                            endTime = Math.Min(endTime, ctrl.Timeline.TotalDuration - ctrl.GetEndTitleDuration());

                        return new NewSolvavioEditControl.Overlay(id, elem, startTime, endTime, NewSolvavioEditControl.OverlayType.Text,
                            tp, null, type);
                    }
                }
                else
                {
                    if (img != null)
                    {
                        if (elem != null)
                        {
                            if (!isExisting && endTime == double.MinValue)
                            {
                                // Images without an end time last 3 seconds.
                                endTime = startTime + 3.0F;
                            }

                            if (type == LanleNo.NewSolvavioEditControl.OverlaySubType.Caption || type == NewSolvavioEditControl.OverlaySubType.Subtitle)
                                endTime = Math.Min(endTime, ctrl.Timeline.TotalDuration - ctrl.GetEndTitleDuration());

                            NewSolvavioEditControl.Overlay overlay = new NewSolvavioEditControl.Overlay(id, elem, startTime, endTime, NewSolvavioEditControl.OverlayType.Image,
                                    tp, img, type, imageSource);
                            // The same scale is used for width and height.
                            overlay.size = new SizeF(imageScale, imageScale);
                            return overlay;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
