/*
 * Supplies shared branding: a page header from ToolkitDesign.Heading with a fixed caption, a
 * vector logo built from two filled paths, and an icon decoded from the embedded app.ico resource.
 * Both images are built once by static initializers on first use of the class, then frozen, so all
 * callers share one immutable instance each.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlleZa
{
    internal static class BrandIdentity
    {
        internal static System.Windows.FrameworkElement Header(string title)
        {
            return ToolkitDesign.Heading(title, "NW UNIVERSAL TOOLKIT");
        }

        public static readonly ImageSource Logo = CreateLogo();
        public static readonly ImageSource Icon = CreateIcon();

        static ImageSource CreateLogo()
        {
            DrawingGroup group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDF5FC")), null,
                Geometry.Parse("F0 M592 5H870L980 90C996 103 1000 114 1000 136V195C1000 218 997 227 982 241L930 288L984 342C997 355 1000 366 1000 387V488C1000 507 995 518 980 532L891 612C884 619 878 620 866 620H592Z M592 130H807C844 130 855 142 855 172V208C855 240 839 255 807 255H592Z M592 370H815C855 370 875 387 875 420V446C875 483 854 505 815 505H592Z")));
            // Added second, so it paints over the first drawing where they meet; neither drawing
            // has a pen, so no outline is stroked.
            group.Children.Add(new GeometryDrawing(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#21C8EF")), null,
                Geometry.Parse("F0 M0 42L42 0H115L308 208L500 5H592V620H460V225L308 430L132 225V620H50L0 570Z")));
            group.Freeze();
            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        static ImageSource CreateIcon()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
            {
                // OnLoad decodes the whole image now, which is needed because the using block
                // disposes the stream as soon as this method returns.
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
        }
    }
}
