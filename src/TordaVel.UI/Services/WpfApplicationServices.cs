/*
 * WPF-backed implementations of the application's service interfaces. They cover shutting down,
 * showing analysis results, turning blueprint images into JPEG bytes, finding a system font to
 * embed in PDFs, offering file or folder actions after an export, and keeping a single sheet
 * editor window. The classes share no state. The window-based ones set the current main window as
 * owner, and the editor service keeps its open window between calls so repeated requests reuse it.
 */
using TordaVel.Drawing;
using TordaVel.Reporting.Blueprints;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TordaVel.UI.Services;

/// <summary>Closes the WPF application.</summary>
public sealed class WpfApplicationLifetime : IApplicationLifetime
{
    public void Exit() => Application.Current.Shutdown();
}

/// <summary>Displays analysis results in a non-blocking owned window.</summary>
public sealed class AnalysisResultsService : IAnalysisResultsService
{
    public void Show(string title, string details)
        => new AnalysisResultsWindow(title, details) { Owner = Application.Current.MainWindow }.Show();
}

/// <summary>Decodes supported blueprint images for PDF placement.</summary>
public sealed class WpfBlueprintImageProvider : IBlueprintImageProvider
{
    public BlueprintRasterImage Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var absolute = Path.GetFullPath(path);
        if (!File.Exists(absolute))
        {
            throw new FileNotFoundException("Blueprint image was not found.", absolute);
        }

        // The file is only read, and other readers are still allowed to open it while decoding
        // runs.
        using var stream = new FileStream(absolute, FileMode.Open, FileAccess.Read, FileShare.Read);
        // OnLoad decodes all pixels during this call, so the stream can be disposed when the
        // method returns without breaking the frame.
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        // Only the first frame is used, so later pages or frames of a multi-frame image are
        // ignored.
        var frame = decoder.Frames[0];
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // A white backing is painted under the image so transparent pixels come out white,
            // because the JPEG output has no alpha channel.
            drawing.DrawRectangle(
                Brushes.White,
                null,
                new Rect(0, 0, frame.PixelWidth, frame.PixelHeight));
            drawing.DrawImage(frame, new Rect(0, 0, frame.PixelWidth, frame.PixelHeight));
        }

        // At 96 DPI one device-independent unit equals one pixel, so the pixel-sized rectangles
        // above fill this bitmap exactly.
        var opaque = new RenderTargetBitmap(
            frame.PixelWidth,
            frame.PixelHeight,
            96,
            96,
            PixelFormats.Pbgra32);
        opaque.Render(visual);
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(opaque));
        using var encoded = new MemoryStream();
        encoder.Save(encoded);
        // The reported width and height are the source frame's pixel size, which matches the
        // rendered bitmap.
        return new BlueprintRasterImage(encoded.ToArray(), frame.PixelWidth, frame.PixelHeight);
    }
}

/// <summary>Loads the first available embeddable Windows UI font.</summary>
public sealed class WindowsBlueprintPdfFontProvider : IBlueprintPdfFontProvider
{
    public BlueprintPdfFont Load()
    {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // Candidates are tried in order: Arial wins whenever it exists, Segoe UI is the fallback,
        // and the method throws if neither file is present.
        string? file = new[] { "arial.ttf", "segoeui.ttf" }
            .Select(file => Path.Combine(fonts, file))
            .FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("No embeddable Windows blueprint font was found.");
        // The font name is the file stem with spaces removed, for example "arial" for arial.ttf.
        var name = Path.GetFileNameWithoutExtension(file).Replace(" ", "", StringComparison.Ordinal);
        return new BlueprintPdfFont(File.ReadAllBytes(file), name);
    }
}

/// <summary>Offers WPF OS actions after blueprint PDF export.</summary>
public sealed class BlueprintExportNotificationService : IBlueprintExportNotificationService
{
    public void Notify(string path)
    {
        var absolutePath = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(absolutePath)!;
        var result = MessageBox.Show(
            $"Blueprint PDF generated successfully.\n\n{absolutePath}\n\n" +
            "Choose Yes to open the PDF, No to open its containing folder, or Cancel to close.",
            "TordaVel Blueprint Export",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Information);
        // Cancel, or closing the dialog, starts nothing.
        if (result == MessageBoxResult.Yes)
        {
            Process.Start(new ProcessStartInfo(absolutePath) { UseShellExecute = true });
        }
        else if (result == MessageBoxResult.No)
        {
            // Explorer receives the containing folder as its argument.
            Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        }
    }
}

/// <summary>Opens the non-modal blueprint sheet editor owned by MainWindow.</summary>
public sealed class BlueprintSheetEditorWindowService : IBlueprintSheetEditorWindowService
{
    private BlueprintSheetEditorWindow? window;
    private readonly IServiceProvider serviceProvider;

    public BlueprintSheetEditorWindowService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public void Show()
    {
        // If the editor is already open, it is brought forward instead of opening a second one.
        if (window is { IsVisible: true })
        {
            window.Activate();
            return;
        }

        window = serviceProvider.GetRequiredService<BlueprintSheetEditorWindow>();
        window.Owner = Application.Current.MainWindow;
        // Clearing the field on close makes the next Show resolve a fresh window, since a closed
        // WPF window cannot be shown again.
        window.Closed += (_, _) => window = null;
        window.Show();
    }
}
