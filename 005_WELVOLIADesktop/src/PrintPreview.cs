/*
 * Shows a FlowDocument in a modal A4-style preview window and prints it on request. Show builds
 * the window, makes the application's main window its owner and blocks until the user closes it.
 * The constructor lays out a header with the title, a hint and two buttons above a white, shadowed
 * card that holds a scrolling viewer. Print changes the caller's document to fit the chosen
 * printer, sends it, reports the result through Shell.Notify, and then puts the document's
 * original layout back.
 */
using System.Printing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WELVOLIA.Desktop;

/// <summary>A4 print preview with paging. "Save as PDF" is available through the Windows print
/// dialog (choose "Microsoft Print to PDF" as the printer).</summary>
public sealed class PrintPreview : Window
{
    private readonly FlowDocument _document;
    private readonly string _title;

    /// <summary>
    /// Looks up an application-level resource and casts it to the requested type; an unknown key or
    /// a resource of a different type throws, so every key used below must exist in the
    /// application's resources.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    private PrintPreview(FlowDocument document, string title)
    {
        _document = document;
        _title = title;
        Title = title + " · Yazdırma Önizleme";
        Width = 920;
        Height = 860;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Res<Brush>("CanvasBrush");
        FontFamily = Res<FontFamily>("UiFont");
        UseLayoutRounding = true;

        // IsDefault makes Enter trigger printing while the window is active.
        var printButton = new Button { Style = Res<Style>("SolidButton"), Height = 42, Padding = new Thickness(20, 0, 20, 0), IsDefault = true };
        printButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { new TextBlock { Style = Res<Style>("Icon"), Text = "\uE749", FontSize = 14, Margin = new Thickness(0, 0, 8, 0) },
                         new TextBlock { Text = "Yazdır" } }
        };
        AutomationProperties.SetName(printButton, "Yazdır");
        printButton.Click += (_, _) => Print();

        // IsCancel lets Escape close the modal window without any extra handler.
        var closeButton = new Button
        {
            Style = Res<Style>("ChipButton"),
            Content = "Kapat",
            Height = 42,
            Padding = new Thickness(18, 0, 18, 0),
            Margin = new Thickness(0, 0, 10, 0),
            IsCancel = true
        };
        AutomationProperties.SetName(closeButton, "Önizlemeyi kapat");

        // Both children share the grid's single cell: the title stack keeps its default stretch
        // alignment and the button row aligns right, so the two overlap if the window is too
        // narrow.
        var header = new Grid { Margin = new Thickness(28, 20, 28, 16) };
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock { Text = title, FontFamily = Res<FontFamily>("DisplayFont"), FontSize = 20, FontWeight = FontWeights.Bold,
                                                Foreground = Res<Brush>("NavyBrush") });
        titleStack.Children.Add(new TextBlock { Text = "A4 önizleme · PDF için yazıcı listesinden “Microsoft Print to PDF” seçin",
                                                Style = Res<Style>("Muted"), FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0) });
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttonRow.Children.Add(closeButton);
        buttonRow.Children.Add(printButton);
        header.Children.Add(titleStack);
        header.Children.Add(buttonRow);

        var viewer = new FlowDocumentScrollViewer
        {
            Document = document,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsToolBarVisible = false,
            Background = Brushes.White,
            Focusable = false
        };
        var page = new Border
        {
            Margin = new Thickness(28, 0, 28, 28),
            MaxWidth = 820,
            Background = Brushes.White,
            BorderBrush = Res<Brush>("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = viewer,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Direction = 270, Color = Color.FromRgb(16, 36, 58), Opacity = 0.12 }
        };

        // DockPanel fills its last child by default, so the page card takes all the space below
        // the docked header.
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(page);
        Content = root;
    }

    private void Print()
    {
        var dialog = new PrintDialog();
        // Cancelling the dialog returns before the document is touched.
        if (dialog.ShowDialog() != true) return;

        // Print at the printer's printable area regardless of the preview's layout.
        double height = _document.PageHeight, width = _document.PageWidth, columns = _document.ColumnWidth;
        var padding = _document.PagePadding;
        try
        {
            _document.PageHeight = dialog.PrintableAreaHeight;
            _document.PageWidth = dialog.PrintableAreaWidth;
            // Setting the column width to the full printable width keeps the text in one column
            // per page instead of letting FlowDocument split it into several.
            _document.ColumnWidth = dialog.PrintableAreaWidth;
            // Margins are in device-independent units of 1/96 inch, so 60 is 0.625 inch at the
            // sides and 56 about 0.58 inch at the top and bottom.
            _document.PagePadding = new Thickness(60, 56, 60, 56);
            dialog.PrintDocument(((IDocumentPaginatorSource)_document).DocumentPaginator, _title);
            Shell.Notify("“" + _title + "” yazıcıya gönderildi.");
        }
        catch (PrintSystemException)
        {
            // Only PrintSystemException is reported here; any other exception propagates, but the
            // finally block still restores the layout.
            Shell.Notify("Yazıcıya gönderilemedi. Yazıcının bağlı ve hazır olduğundan emin olun.");
        }
        finally
        {
            _document.PageHeight = height;
            _document.PageWidth = width;
            _document.ColumnWidth = columns;
            _document.PagePadding = padding;
        }
    }

    public static void Show(FlowDocument document, string title)
    {
        // Setting the owner gives CenterOwner a window to center on, and ShowDialog blocks the
        // caller until the preview closes.
        var window = new PrintPreview(document, title) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
    }
}
