/*
 * Declares attached properties that can be set on any DependencyObject: a lip, hover, checked,
 * checked-border and checked-lip brush, a sink-when-checked flag, a corner radius and a state
 * string. Each has a static Get/Set pair that goes straight through GetValue/SetValue. No property
 * has a change callback or is derived from another, so whatever reads them decides how they
 * combine.
 */
using System.Windows;
using System.Windows.Media;

namespace MarsUi
{
    /// <summary>Присоединённые свойства 3D-контрола, которые читает шаблон контрола.</summary>
    public static class Ui3D
    {
        /// <summary>
        /// LipBrush defaults to black, unlike the other brushes, which default to null, so an
        /// element that never sets it still reads a brush.
        /// </summary>
        public static readonly DependencyProperty LipBrushProperty = DependencyProperty.RegisterAttached(
            "LipBrush", typeof(Brush), typeof(Ui3D),
            new FrameworkPropertyMetadata(Brushes.Black));

        /// <summary>
        /// A null default means no hover brush is set; nothing here swaps in a fallback, so a
        /// reader has to treat null as "keep the normal look".
        /// </summary>
        public static readonly DependencyProperty HoverBrushProperty = DependencyProperty.RegisterAttached(
            "HoverBrush", typeof(Brush), typeof(Ui3D), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty CheckedBrushProperty = DependencyProperty.RegisterAttached(
            "CheckedBrush", typeof(Brush), typeof(Ui3D), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty CheckedBorderBrushProperty = DependencyProperty.RegisterAttached(
            "CheckedBorderBrush", typeof(Brush), typeof(Ui3D), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty CheckedLipBrushProperty = DependencyProperty.RegisterAttached(
            "CheckedLipBrush", typeof(Brush), typeof(Ui3D), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The default is false, so an element only sinks when checked if it opts in explicitly.
        /// </summary>
        public static readonly DependencyProperty SinkWhenCheckedProperty = DependencyProperty.RegisterAttached(
            "SinkWhenChecked", typeof(bool), typeof(Ui3D), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// When unset, every corner reads a radius of 8.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
            "CornerRadius", typeof(CornerRadius), typeof(Ui3D), new FrameworkPropertyMetadata(new CornerRadius(8)));

        /// <summary>
        /// The default is an empty string, so GetState returns "" rather than null for an element
        /// that never had State set.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
            "State", typeof(string), typeof(Ui3D), new FrameworkPropertyMetadata(""));

        /// <summary>
        /// The direct casts in these getters hold because SetValue rejects values that do not match
        /// the type registered above.
        /// </summary>
        public static Brush GetLipBrush(DependencyObject o) => (Brush)o.GetValue(LipBrushProperty);
        public static void SetLipBrush(DependencyObject o, Brush v) => o.SetValue(LipBrushProperty, v);

        public static Brush GetHoverBrush(DependencyObject o) => (Brush)o.GetValue(HoverBrushProperty);
        public static void SetHoverBrush(DependencyObject o, Brush v) => o.SetValue(HoverBrushProperty, v);

        public static Brush GetCheckedBrush(DependencyObject o) => (Brush)o.GetValue(CheckedBrushProperty);
        public static void SetCheckedBrush(DependencyObject o, Brush v) => o.SetValue(CheckedBrushProperty, v);

        public static Brush GetCheckedBorderBrush(DependencyObject o) => (Brush)o.GetValue(CheckedBorderBrushProperty);
        public static void SetCheckedBorderBrush(DependencyObject o, Brush v) => o.SetValue(CheckedBorderBrushProperty, v);

        public static Brush GetCheckedLipBrush(DependencyObject o) => (Brush)o.GetValue(CheckedLipBrushProperty);
        public static void SetCheckedLipBrush(DependencyObject o, Brush v) => o.SetValue(CheckedLipBrushProperty, v);

        public static bool GetSinkWhenChecked(DependencyObject o) => (bool)o.GetValue(SinkWhenCheckedProperty);
        public static void SetSinkWhenChecked(DependencyObject o, bool v) => o.SetValue(SinkWhenCheckedProperty, v);

        public static CornerRadius GetCornerRadius(DependencyObject o) => (CornerRadius)o.GetValue(CornerRadiusProperty);
        public static void SetCornerRadius(DependencyObject o, CornerRadius v) => o.SetValue(CornerRadiusProperty, v);

        public static string GetState(DependencyObject o) => (string)o.GetValue(StateProperty);
        public static void SetState(DependencyObject o, string v) => o.SetValue(StateProperty, v);
    }
}
