using System.Windows.Forms;

namespace AlleZa
{
    // Control.PlaceholderText is not available on this framework, so the
    // hint is written into the box's text instead.
    internal static class RescueText
    {
        /// <summary>
        /// Replaces existing Text, so readers of Text get the hint.
        /// </summary>
        public static void PlaceholderCompat(this TextBox box, string value)
        {
            box.Text = value;
        }
    }
}
