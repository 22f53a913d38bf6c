/*
 * Shared brushes and color arrays for painting certificate rows. There is one set for disabled
 * rows and normal, hover and pressed sets for selected and unselected rows.
 */
using System.Drawing;

namespace PKISigning.Configs
{
    /// <summary>
    /// Border brushes and five-stop background gradients for the certificate rows.
    /// </summary>
    public static class ColorSchemes
    {
        /// <summary>
        /// These static brushes are shared by every row that uses them, so they are created once
        /// for the process.
        /// </summary>
        public static SolidBrush DisabledBorder = new SolidBrush(Color.Gainsboro);
        public static SolidBrush SelectedBorder = new SolidBrush(Color.SteelBlue);
        public static SolidBrush UnSelectedBorder = new SolidBrush(Color.LightSteelBlue);

        /// <summary>
        /// Each array has five colors that go from light to darker. The second and third stops are
        /// equal and so are the fourth and fifth, which gives three bands; here the first three
        /// stops are all equal.
        /// </summary>
        public static Color[] DisabledAllColor = { Color.WhiteSmoke, Color.WhiteSmoke, Color.WhiteSmoke, Color.Gainsboro, Color.Gainsboro };
        public static Color[] SelectedNormal = { Color.White, Color.LightSkyBlue, Color.LightSkyBlue, Color.SkyBlue, Color.SkyBlue };
        public static Color[] SelectedHover = { Color.White, Color.PowderBlue, Color.PowderBlue, Color.LightSkyBlue, Color.LightSkyBlue };
        /// <summary>
        /// The pressed sets start one shade deeper than the normal and hover sets, so a pressed row
        /// looks darker from the top down.
        /// </summary>
        public static Color[] SelectedPressed = { Color.LightSkyBlue, Color.SkyBlue, Color.SkyBlue, Color.DeepSkyBlue, Color.DeepSkyBlue };
        public static Color[] UnSelectedNormal = { Color.White, Color.White, Color.White, Color.AliceBlue, Color.AliceBlue };
        public static Color[] UnSelectedHover = { Color.White, Color.AliceBlue, Color.AliceBlue, Color.LightCyan, Color.LightCyan };
        public static Color[] UnSelectedPressed = { Color.AliceBlue, Color.LightBlue, Color.LightBlue, Color.PowderBlue, Color.PowderBlue };
    }
}
