/*
 * Shows a decoded model, with an optional texture, in a 3D viewport. SetModel stores the model and
 * texture, then RebuildScene turns each part into a mesh that shares one material. It places the
 * meshes in ModelContainer, updates StatsLabel and aims the camera at the group's bounds. The
 * wireframe toggle rebuilds the scene, and the reset button re-aims the camera from the bounds of
 * the current content.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using RuneterraVault.Core.LoL;

namespace RuneterraVault.Modules.Lol.Controls;

public partial class Model3DViewport : UserControl
{
    /// <summary>
    /// Both are kept so that RebuildScene can redraw from them when the toggle changes.
    /// </summary>
    private DecodedModel? _currentModel;
    private DecodedTexture? _currentTexture;

    public Model3DViewport() => InitializeComponent();

    public void SetModel(DecodedModel model, DecodedTexture? texture = null)
    {
        _currentModel = model;
        _currentTexture = texture;
        RebuildScene();
    }

    public void Clear()
    {
        _currentModel = null;
        _currentTexture = null;
        ModelContainer.Content = null;
        StatsLabel.Text = "暂无模型";
    }

    private void RebuildScene()
    {
        // A null model or one with no parts clears the view rather than showing an empty group.
        if (_currentModel is null || _currentModel.Parts.Count == 0) { Clear(); return; }

        Material material;
        if (WireframeToggle.IsChecked == true)
        {
            material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(34, 211, 238)));
        }
        else if (_currentTexture is not null)
        {
            // The pixels arrive as RGBA but Bgra32 expects B, G, R, A order, so they are swapped
            // first; the row stride comes from the texture.
            var bmp = BitmapSource.Create(
                _currentTexture.Width, _currentTexture.Height, 96, 96,
                PixelFormats.Bgra32, null, RgbaToBgra(_currentTexture.Rgba), _currentTexture.Stride);
            // Freezing makes the bitmap read-only, which lets WPF share it without change
            // tracking.
            bmp.Freeze();
            var brush = new ImageBrush(bmp) { ViewportUnits = BrushMappingMode.Absolute, TileMode = TileMode.Tile };
            material = new DiffuseMaterial(brush);
        }
        else
        {
            material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(148, 163, 184)));
        }

        var group = new Model3DGroup();
        foreach (var part in _currentModel.Parts)
        {
            var mesh = new MeshGeometry3D();
            for (var v = 0; v < part.VertexCount; v++)
            {
                // LoL coordinate system is Y-up, WPF 3D is Z-up; remap to keep models upright.
                mesh.Positions.Add(new Point3D(part.Positions[v * 3], part.Positions[v * 3 + 2], part.Positions[v * 3 + 1]));
                // Texture coordinates are added only when the array has data for vertex v; for
                // example, v = 2 needs a length of at least 6.
                if (part.TexCoords.Length >= (v + 1) * 2)
                {
                    mesh.TextureCoordinates.Add(new System.Windows.Point(part.TexCoords[v * 2], part.TexCoords[v * 2 + 1]));
                }
                if (part.Normals.Length >= (v + 1) * 3)
                {
                    // Normals get the same Y/Z swap as positions so that lighting matches the
                    // remapped geometry.
                    mesh.Normals.Add(new Vector3D(part.Normals[v * 3], part.Normals[v * 3 + 2], part.Normals[v * 3 + 1]));
                }
            }
            foreach (var idx in part.Indices)
            {
                mesh.TriangleIndices.Add(idx);
            }

            // Giving the back faces the same material keeps them visible from inside or behind.
            var geometry = new GeometryModel3D(mesh, material)
            {
                BackMaterial = material
            };
            group.Children.Add(geometry);
        }

        ModelContainer.Content = group;
        StatsLabel.Text = _currentModel.Summary + (_currentTexture is null ? "" : $" · 贴图 {_currentTexture.Width}×{_currentTexture.Height}");
        FrameHeroCamera(group.Bounds);
    }

    private void FrameHeroCamera(Rect3D bounds)
    {
        // Empty or nearly zero-size bounds cannot be framed, so the viewport's zoom-extents is
        // used.
        if (bounds.IsEmpty || (bounds.SizeX + bounds.SizeY + bounds.SizeZ) <= 0.001)
        {
            Viewport.ZoomExtents(150);
            return;
        }

        // The centre sits at 52% of the Z extent, slightly above the middle height.
        var center = new Point3D(
            bounds.X + (bounds.SizeX / 2.0),
            bounds.Y + (bounds.SizeY / 2.0),
            bounds.Z + (bounds.SizeZ * 0.52));
        // Example: extents of 100, 40 and 180 give a radius of 243, which puts the camera 68.04,
        // 272.16 and 38.88 from the centre on X, Y and Z.
        var radius = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ)) * 1.35;
        if (radius < 1) radius = 100;
        var cameraPosition = new Point3D(
            center.X + (radius * 0.28),
            center.Y + (radius * 1.12),
            center.Z + (radius * 0.16));
        var look = new Vector3D(center.X - cameraPosition.X, center.Y - cameraPosition.Y, center.Z - cameraPosition.Z);
        // Only a perspective camera is positioned by hand; any other camera falls back to
        // zoom-extents.
        if (Viewport.Camera is PerspectiveCamera camera)
        {
            camera.Position = cameraPosition;
            camera.LookDirection = look;
            camera.UpDirection = new Vector3D(0, 0, 1);
            camera.FieldOfView = 42;
        }
        else
        {
            Viewport.ZoomExtents(150);
        }
    }

    /// <summary>
    /// Each 4-byte pixel swaps bytes 0 and 2 into a new array, and the input length must be a
    /// multiple of 4 or i + 3 runs past the end.
    /// </summary>
    private static byte[] RgbaToBgra(byte[] rgba)
    {
        var bgra = new byte[rgba.Length];
        for (var i = 0; i < rgba.Length; i += 4)
        {
            bgra[i] = rgba[i + 2];
            bgra[i + 1] = rgba[i + 1];
            bgra[i + 2] = rgba[i];
            bgra[i + 3] = rgba[i + 3];
        }
        return bgra;
    }

    private void WireframeToggle_Click(object sender, System.Windows.RoutedEventArgs e) => RebuildScene();

    /// <summary>
    /// Without a Model3DGroup in the container, zoom-extents with a wider margin is used instead.
    /// </summary>
    private void ResetCamera_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ModelContainer.Content is Model3DGroup group)
        {
            FrameHeroCamera(group.Bounds);
        }
        else
        {
            Viewport.ZoomExtents(250);
        }
    }
}
