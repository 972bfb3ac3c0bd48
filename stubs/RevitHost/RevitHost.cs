// Stand-in for Revit, the host program, which is not rebuilt. It does Revit's part for this add-in and
// no more: starts DaltedorApp, opens a small document, shows the ribbon buttons and the pane that the
// add-in registered, raises Idling from a timer, runs raised external events and shuts the add-in down.
// The list of elements stands in for the model view (picking selects), the check box for Revit's theme
// setting. Windows only (WPF).
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Daltedor.Revit;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Color = Autodesk.Revit.DB.Color;

namespace RevitHost;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var wpf = new System.Windows.Application();
        var uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        var controlled = new UIControlledApplication(uiApp);
        var addIn = new DaltedorApp();
        addIn.OnStartup(controlled);

        var (doc, elements) = OpenDocument();
        var uiDoc = new UIDocument(doc);
        uiApp.ActiveUIDocument = uiDoc;

        var ribbon = new ToolBar();
        foreach (var data in controlled.RibbonPanels.SelectMany(p => p.Items))
        {
            var button = new Button { ToolTip = data.ToolTip };
            button.Content = new StackPanel
            {
                Children = { new System.Windows.Controls.Image { Source = data.LargeImage, Width = 32 }, new TextBlock { Text = data.Text } },
            };
            button.Click += (_, _) =>
            {
                // As Revit does: the command class is created from the assembly the button names.
                var command = (IExternalCommand)Assembly.LoadFrom(data.AssemblyName).CreateInstance(data.ClassName)!;
                var message = string.Empty;
                command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            };
            ribbon.Items.Add(button);
        }

        var paneHost = new ContentControl { Width = 360 };
        foreach (var pane in uiApp.Panes.Values)
        {
            pane.Showing += (_, _) => paneHost.Content = pane.Content;
        }

        var view = new ListBox { ItemsSource = elements, DisplayMemberPath = "Name", SelectionMode = SelectionMode.Extended };
        view.SelectionChanged += (_, _) => uiDoc.Selection.SetElementIds(
            view.SelectedItems.Cast<Element>().Select(e => e.Id).ToList());

        var dark = new CheckBox { Content = "Dark theme", VerticalAlignment = VerticalAlignment.Center };
        dark.Click += (_, _) => controlled.RaiseThemeChanged(dark.IsChecked == true ? UITheme.Dark : UITheme.Light);
        ribbon.Items.Add(dark);

        var layout = new DockPanel();
        DockPanel.SetDock(ribbon, Dock.Top);
        DockPanel.SetDock(paneHost, Dock.Right);
        layout.Children.Add(ribbon);
        layout.Children.Add(paneHost);
        layout.Children.Add(view);

        // Raised external events run first, then Idling; the add-in may ask for the next Idling at once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            ExternalEvent.RunRaised(uiApp);
            timer.Interval = TimeSpan.FromMilliseconds(controlled.RaiseIdling() ? 10 : 250);
        };
        timer.Start();

        var window = new Window { Title = $"Revit stand-in - {doc.Title}", Width = 1000, Height = 700, Content = layout };
        window.Closed += (_, _) =>
        {
            timer.Stop();
            addIn.OnShutdown(controlled);
        };
        wpf.Run(window);
    }

    private static (Document, List<Element>) OpenDocument()
    {
        var folder = Path.Combine(Path.GetTempPath(), "RevitHost");
        Directory.CreateDirectory(folder);
        var texture = Path.Combine(folder, "brick.png");
        using (var image = new Image<Rgba32>(64, 64))
        {
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    image[x, y] = (y / 16 + x / 32) % 2 == 0 ? new Rgba32(170, 70, 50) : new Rgba32(220, 215, 205);
                }
            }

            image.SaveAsPng(texture);
        }

        var doc = new Document("Sample House", Path.Combine(folder, "Sample House.rvt"));
        var diffuse = new AssetProperty("generic_diffuse");
        diffuse.AddConnectedAsset(new Asset(
            "UnifiedBitmapSchema",
            new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap, texture),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX, 24, UnitTypeId.Inches),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY, 24, UnitTypeId.Inches)));
        var appearance = doc.Add(new AppearanceAssetElement(new Asset("Generic", diffuse)));
        var brick = doc.Add(new Material { Name = "Brick", Color = new Color(170, 70, 50), AppearanceAssetId = appearance.Id });
        var concrete = doc.Add(new Material { Name = "Concrete", Color = new Color(160, 160, 160) });
        var glass = doc.Add(new Material { Name = "Glass", Color = new Color(120, 170, 220), Transparency = 60 });

        List<Element> elements =
        [
            Box(doc, "Floor", concrete.Id, (0, 0, -1), (20, 12, 0)),
            Box(doc, "Wall", brick.Id, (0, 0, 0), (20, 1, 10)),
            Box(doc, "Window", glass.Id, (8, -0.1, 4), (12, 1.1, 7)),
        ];
        doc.ActiveView = doc.Add(new View3D { Name = "{3D}" });
        return (doc, elements);
    }

    // Corner i of a box takes the max X, Y, Z where bit 1, 2, 4 of i is set; faces run anticlockwise seen from outside.
    private static readonly (int[] Corners, int Axis, int Sign)[] Faces =
    [
        ([0, 4, 6, 2], 0, -1), ([1, 3, 7, 5], 0, 1),
        ([0, 1, 5, 4], 1, -1), ([2, 6, 7, 3], 1, 1),
        ([0, 2, 3, 1], 2, -1), ([4, 5, 7, 6], 2, 1),
    ];

    /// <summary>An element holding one axis-aligned box mesh in feet, with a normal and a UV (in feet) at each point.</summary>
    private static Element Box(Document doc, string name, ElementId materialId,
        (double X, double Y, double Z) min, (double X, double Y, double Z) max)
    {
        var (points, normals, uvs, facets) = (new List<XYZ>(), new List<XYZ>(), new List<UV>(), new List<PolymeshFacet>());
        foreach (var (corners, axis, sign) in Faces)
        {
            var first = points.Count;
            foreach (var i in corners)
            {
                double[] p = [(i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z];
                points.Add(new XYZ(p[0], p[1], p[2]));
                normals.Add(new XYZ(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0));
                uvs.Add(new UV(p[axis == 0 ? 1 : 0], p[axis == 2 ? 1 : 2]));
            }

            facets.Add(new PolymeshFacet(first, first + 1, first + 2));
            facets.Add(new PolymeshFacet(first, first + 2, first + 3));
        }

        var element = doc.Add(new Element { Name = name });
        element.Meshes.Add(new ElementMesh(new PolymeshTopology(points, facets, normals, uvs), materialId));
        return element;
    }
}
