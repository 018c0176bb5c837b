/*
 * Code-behind for the caption output window; it handles a finished splitter drag the same way as
 * the main window, feeding rows 0 and 2 into the shared view model method.
 */
using EventLiveCaptions.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace EventLiveCaptions.App.Views;

public partial class CaptionOutputWindow : Window
{
    public CaptionOutputWindow()
    {
        InitializeComponent();
    }

    private void CaptionSplitDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Silently returns unless the data context is the main view model and the splitter sits in
        // a grid with at least three rows, so indexes 0 and 2 exist.
        if (DataContext is not MainViewModel viewModel
            || sender is not GridSplitter splitter
            || splitter.Parent is not Grid grid
            || grid.RowDefinitions.Count < 3)
        {
            return;
        }

        viewModel.UpdateLivePanelPercentFromActualHeights(
            grid.RowDefinitions[0].ActualHeight,
            grid.RowDefinitions[2].ActualHeight);
    }
}
