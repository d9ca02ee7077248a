/*
 * Holds the brand palette, an application icon loaded on first use, and a helper that gives
 * buttons a flat style whose colours follow their enabled state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DalsaRio.Desktop {
    internal static class BrandTheme {
        public static readonly Color Primary = Color.FromArgb(20, 5, 150), Hover = Color.FromArgb(42, 25, 181),
            Pressed = Color.FromArgb(14, 3, 108), Surface = Color.FromArgb(247, 246, 253),
            Tint = Color.FromArgb(237, 234, 252), Ink = Color.FromArgb(35, 27, 76);
        /// <summary>
        /// The icon is read once on first access and cloned so the resource stream can be closed;
        /// every caller shares the same instance.
        /// </summary>
        readonly static Lazy<Icon> ApplicationIcon = new Lazy<Icon>(() => {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DalsaRio.Brand.Icon"))
            using (Icon icon = new Icon(stream)) return (Icon)icon.Clone();
        });
        public static Icon Icon { get { return ApplicationIcon.Value; } }
        /// <summary>
        /// Primary buttons are filled with Primary and white text, secondary ones white with
        /// Primary text, and disabled ones use Tint with greyed text and border. Colours are set
        /// immediately and again on every EnabledChanged, so calling this twice on one button
        /// subscribes twice.
        /// </summary>
        public static void StyleButton(Button button, bool primary = true) {
            button.FlatStyle = FlatStyle.Flat; button.UseVisualStyleBackColor = false; button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = primary ? Hover : Tint;
            button.FlatAppearance.MouseDownBackColor = primary ? Pressed : Color.FromArgb(221, 216, 249);
            Action applyState = () => {
                button.BackColor = button.Enabled ? (primary ? Primary : Color.White) : Tint;
                button.ForeColor = button.Enabled ? (primary ? Color.White : Primary) : Color.FromArgb(126, 119, 155);
                button.FlatAppearance.BorderColor = button.Enabled ? Primary : Color.FromArgb(211, 206, 232);
            };
            button.EnabledChanged += (s, a) => applyState(); applyState();
        }
    }
}
