/*
 * Fits one caption string into the control's fixed Width and Height by shrinking its font. It
 * renders through a wrapping TextBlock. Each of the five caption properties stores its value and
 * then calls Fit. Fit reapplies culture, font, weight and alignment, then measures the text with
 * FormattedText at the same culture, typeface and DPI that the TextBlock uses. MaximumFontSize and
 * MinimumFontSize do not call Fit, so they must be set before any property that does.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Aurora {
    /// <summary>
    /// A caption on the launcher art: CaptionText in CaptionFont, bold when Bold, left-aligned when
    /// LeftAligned and centred otherwise, at the largest size from MaximumFontSize down to
    /// MinimumFontSize that fits its Width and Height. LocaleCode sets its Language.
    /// </summary>
    public sealed class LocalizedCaption : ContentControl {
        /// <summary>
        /// Wrapping plus an ellipsis means text that still overflows at MinimumFontSize is cut off
        /// rather than drawn outside the control.
        /// </summary>
        readonly TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        string caption = "", code = "TH"; FontFamily font = new FontFamily("Segoe UI"); bool bold, left;
        /// <summary>
        /// The caption is decoration only: it takes no focus, no tab stop and no mouse hits.
        /// </summary>
        public LocalizedCaption() { Content = text; Focusable = false; IsTabStop = false; IsHitTestVisible = false; VerticalContentAlignment = VerticalAlignment.Center; }
        public double MaximumFontSize { get; set; }
        public double MinimumFontSize { get; set; }
        public bool Bold { get { return bold; } set { bold = value; Fit(); } }
        public bool LeftAligned { get { return left; } set { left = value; Fit(); } }
        public FontFamily CaptionFont { get { return font; } set { font = value; Fit(); } }
        public string LocaleCode { get { return code; } set { code = value; Fit(); } }
        public string CaptionText { get { return caption; } set { caption = value ?? ""; Fit(); } }
        void Fit()
        {
            // Any code other than EN, CN or VI, null included, measures and sets the language as
            // Thai.
            CultureInfo culture = new CultureInfo(code == "EN" ? "en-US" : code == "CN" ? "zh-CN" : code == "VI" ? "vi-VN" : "th-TH");
            Language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
            FontWeight weight = bold ? FontWeights.Bold : FontWeights.Normal;
            text.Text = caption; text.FontFamily = font; text.FontWeight = weight;
            text.TextAlignment = left ? TextAlignment.Left : TextAlignment.Center;
            HorizontalContentAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            double size = MaximumFontSize;
            // Steps down by one. With 20 and a minimum of 12 it tries 20, 19 and so on down to 13,
            // stopping at the first fit. If none fits, it leaves the loop at 12 without measuring
            // it. MaxTextWidth = Width makes the measure wrap as the TextBlock does.
            for (; size > MinimumFontSize; size--)
            {
                FormattedText measure = new FormattedText(caption, culture, FlowDirection.LeftToRight, new Typeface(font, FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Width };
                if (measure.WidthIncludingTrailingWhitespace <= Width && measure.Height <= Height) break;
            }
            // Max keeps a fractional start from ending below the minimum: a maximum of 14.5 with a
            // minimum of 12 stops the loop at 11.5 and sets 12.
            text.FontSize = System.Math.Max(size, MinimumFontSize);
        }
    }
}
