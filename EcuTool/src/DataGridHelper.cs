using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace EcuTool
{
    /// <summary>
    /// Finds the generated cells and controls of a DataGrid, which the grid does not expose.
    /// </summary>
    public static class DataGridHelper
    {
        /// <summary>
        /// Returns the cell at row and column, or null while that row has no generated container.
        /// </summary>
        public static DataGridCell? GetCell(DataGrid grid, int row, int column)
        {
            if (grid.ItemContainerGenerator.ContainerFromIndex(row) is not DataGridRow rowContainer)
                return null;

            DataGridCellsPresenter? presenter = FindVisualChild<DataGridCellsPresenter>(rowContainer);
            return presenter?.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
        }

        /// <summary>
        /// Returns the first visual descendant of type T, searched depth first, or null.
        /// </summary>
        public static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    return found;

                T? descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }
    }
}
