/*
 * Adds a TextBox extension that assigns the given value straight to Text.
 */
using System.Windows.Forms;

namespace AlleZa
{
    internal static class RescueText
    {
        public static void PlaceholderCompat(this TextBox box, string value) { box.Text = value; }
    }
}
