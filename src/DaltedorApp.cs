/*
 * Acts as the Revit entry point. On startup it creates the palette panel and its controller, links
 * them, matches the panel to the Revit theme, registers the dockable pane and hooks the controller
 * to Revit's Idling event. It then adds a ribbon button that runs ShowPaletteCommand. On shutdown
 * it removes those handlers again. The static panel and controller are shared with the theme
 * handler and, through Controller, with the rest of the assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Daltedor.Revit.Commands;
using Daltedor.Revit.Services;
using Daltedor.Revit.UI;

namespace Daltedor.Revit;

public class DaltedorApp : IExternalApplication
{
    static PalettePanel? _panel;
    /// <summary>
    /// Stays null until OnStartup assigns it, despite the null! initializer.
    /// </summary>
    internal static PaletteController Controller { get; private set; } = null!;

    public Result OnStartup(UIControlledApplication application)
    {
        Log.Info("DALTEDOR addon loaded");
        _panel = new PalettePanel();
        Controller = new PaletteController();
        Controller.Attach(_panel);

        _panel.ApplyHostTheme(UIThemeManager.CurrentTheme == UITheme.Dark);
        application.ThemeChanged += OnThemeChanged;
        application.RegisterDockablePane(DaltedorDockableIds.PaneId, "DALTEDOR", new DaltedorPaneProvider(_panel));

        // OnShutdown removes this same handler, so both sides must keep referring to
        // Controller.OnIdling.
        application.Idling += Controller.OnIdling;
        try
        {
            application.CreateRibbonTab("DALTEDOR");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Tab already exists.
        }

        // The tab name must match the tab created above, whether it is new or already existed.
        RibbonPanel panel = application.CreateRibbonPanel("DALTEDOR", "Tools");
        string assemblyPath = Assembly.GetExecutingAssembly().Location;
        PushButtonData showButton = new(
            "daltedorShowPalette",
            "DALTEDOR",
            assemblyPath,
            typeof(ShowPaletteCommand).FullName!)
        {
            ToolTip = "Open the DALTEDOR panel",
        };
        // With "export", this looks for the resources Daltedor.Revit.Resources.export-32.png and
        // export-16.png.
        SetButtonIcons(showButton, "export");
        panel.AddItem(showButton);

        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Controller is still null if OnStartup failed before assigning it.
        if (Controller is not null)
        {
            application.Idling -= Controller.OnIdling;
            Controller.Shutdown();
        }
        application.ThemeChanged -= OnThemeChanged;
        return Result.Succeeded;
    }

    static void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
    {
        // Keep the palette's light/dark mode matched to the Revit UI theme.
        if (e.ThemeChangedType == ThemeType.UI)
        {
            _panel?.ApplyHostTheme(UIThemeManager.CurrentTheme == UITheme.Dark);
        }
    }

    static void SetButtonIcons(PushButtonData button, string baseName)
    {
        BitmapImage? large = LoadEmbeddedImage($"Daltedor.Revit.Resources.{baseName}-32.png");
        BitmapImage? small = LoadEmbeddedImage($"Daltedor.Revit.Resources.{baseName}-16.png");
        // If a resource is missing, the button simply has no image of that size instead of
        // failing.
        if (large is not null)
        {
            button.LargeImage = large;
        }
        if (small is not null)
        {
            button.Image = small;
        }
    }

    static BitmapImage? LoadEmbeddedImage(string resourceName)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }
        BitmapImage image = new();
        image.BeginInit();
        image.StreamSource = stream;
        // OnLoad reads the whole stream during EndInit, so the image stays valid after the using
        // statement disposes the stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        image.Freeze();
        return image;
    }
}
