/*
 * Draws the view model's segments as a row of grid columns, one coloured Border per segment, each
 * sized by its segment's Width. The bar is rebuilt from scratch when the data context changes, or
 * when the view model reports HasFlow or an all-properties change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views
{
    /// <summary>
    /// Shows how an item's quantity is split across its batches, drawn as a proportional
    /// bar with one segment per batch.
    /// </summary>
    public partial class BatchDistributionView : UserControl
    {
        public BatchDistributionView()
        {
            InitializeComponent();

            // Unsubscribing from the old model stops a replaced view model from still rebuilding
            // this bar.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is BatchDistributionViewModel old)
                    old.PropertyChanged -= OnVmChanged;
                if (e.NewValue is BatchDistributionViewModel next)
                    next.PropertyChanged += OnVmChanged;
                RebuildBar();
            };
        }

        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, so it also
            // rebuilds.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(BatchDistributionViewModel.HasFlow))
                RebuildBar();
        }

        private void RebuildBar()
        {
            // Clearing happens before the type check, so a non-matching data context leaves an
            // empty bar.
            FlowBar.Children.Clear();
            FlowBar.ColumnDefinitions.Clear();

            if (DataContext is not BatchDistributionViewModel vm) return;

            int column = 0;
            foreach (var segment in vm.Segments)
            {
                FlowBar.ColumnDefinitions.Add(new ColumnDefinition { Width = segment.Width });
                var bar = new Border
                {
                    Background = segment.Brush,
                    // 1px gap between segments so adjacent lanes stay tellable apart.
                    Margin = new Thickness(column == 0 ? 0 : 1, 0, 0, 0),
                    ToolTip = $"{segment.Label}: {segment.QtyText} {vm.UnitText}".TrimEnd(),
                };
                // Example: three segments fill columns 0, 1 and 2, and only columns 1 and 2 get
                // the left gap.
                Grid.SetColumn(bar, column++);
                FlowBar.Children.Add(bar);
            }
        }
    }
}
