/*
 * Code-behind for the main window: when a splitter drag ends, it passes the actual heights of grid
 * rows 0 and 2 to the view model so it can recompute the live panel percentage.
 */
using EventLiveCaptions.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace EventLiveCaptions.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void CaptionSplitDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Silently returns unless the window is bound to the main view model and the sender is a
        // splitter inside a grid with at least the three rows indexed below.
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
