// Stand-in for HelixToolkit.Wpf (not served by the NuGet registry here): the viewport, the default
// lights and the XAML namespace that Model3DViewport.xaml uses.
using System;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    /// <summary>A Viewport3D that can frame its content.</summary>
    public class HelixViewport3D : System.Windows.Controls.Viewport3D
    {
        /// <summary>Moves the perspective camera back along its look direction until the content's bounds fit the view.</summary>
        public void ZoomExtents(double animationTime = 0)
        {
            var bounds = Rect3D.Empty;
            foreach (var child in Children)
                bounds.Union(VisualTreeHelper.GetDescendantBounds(child));
            if (bounds.IsEmpty || Camera is not PerspectiveCamera camera) return;

            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double radius = Math.Max(new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2, 1);
            double distance = radius / Math.Sin(camera.FieldOfView * Math.PI / 360);
            var look = camera.LookDirection;
            look.Normalize();
            camera.Position = center - look * distance;
            camera.LookDirection = look * distance;
        }
    }

    /// <summary>An ambient light and a directional light.</summary>
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            Content = new Model3DGroup
            {
                Children =
                {
                    new AmbientLight(Color.FromRgb(96, 96, 96)),
                    new DirectionalLight(Colors.White, new Vector3D(-1, -1, -1)),
                }
            };
        }
    }
}
