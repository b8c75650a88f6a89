/*
 * Moves a DataGridView to its first, previous, next or last data row while keeping the current
 * column, and marks that row with fixed background and selection colors. Each navigation method
 * first returns on an empty grid and works out the target row and column. It then clears the
 * colors on every row, clears the selection, selects the target, sets CurrentCell, colors the
 * target and scrolls it into view. The highlight lives only in each row's DefaultCellStyle, and
 * the new-row placeholder is never treated as a data row.
 */
namespace AldaLia
{
    using System;
    using System.Windows.Forms;
    using System.Drawing;

    /// <summary>
    /// 导航按钮处理类 - 统一管理顶部按钮的导航功能
    /// 行背景色固定使用浅蓝色 #E2F4FF
    /// </summary>
    public class NavigationButtonHandler
    {
        // 行背景色：浅蓝色 #E2F4FF
        private static readonly Color RowBackgroundColor = Color.FromArgb(226, 244, 255);
        /// <summary>
        /// Used as the highlighted row's SelectionBackColor, so that row shows this darker blue
        /// rather than the grid's default selection color while it is selected.
        /// </summary>
        private static readonly Color CellSelectionColor = Color.FromArgb(184, 218, 255);

        /// <summary>
        /// The grid every method acts on; it is set once in the constructor and cannot be null.
        /// </summary>
        private readonly DataGridView _dataGridView;

        public NavigationButtonHandler(DataGridView dataGridView)
        {
            _dataGridView = dataGridView ?? throw new ArgumentNullException(nameof(dataGridView));
        }

        /// <summary>
        /// 移动到第一行，保持当前列位置不变
        /// </summary>
        public void NavigateToTop()
        {
            if (_dataGridView.Rows.Count == 0)
                return;

            // With no current cell this falls back to the first visible column; that gives -1 when
            // no column is visible, and the range check below then skips setting CurrentCell, so
            // only the row is selected.
            int currentColumnIndex = _dataGridView.CurrentCell?.ColumnIndex ?? GetFirstVisibleColumnIndex();

            ClearAllRowBackgroundColors();
            // Clearing first leaves the target as the only selected row.
            _dataGridView.ClearSelection();
            _dataGridView.Rows[0].Selected = true;

            if (currentColumnIndex >= 0 && currentColumnIndex < _dataGridView.Columns.Count)
            {
                // Setting CurrentCell also moves CurrentRow, which NavigateUp and NavigateDown
                // read as their starting point on the next call.
                _dataGridView.CurrentCell = _dataGridView.Rows[0].Cells[currentColumnIndex];
            }

            ApplyRowBackgroundColor(0);
            _dataGridView.FirstDisplayedScrollingRowIndex = 0;
            Console.WriteLine($"[NavigationButtonHandler] 导航到第一行，列:{currentColumnIndex}");
        }

        /// <summary>
        /// 向上移动一行，保持当前列位置不变
        /// </summary>
        public void NavigateUp()
        {
            if (_dataGridView.Rows.Count == 0)
                return;

            // With no current row the start is taken as row 0, so the method returns without
            // moving.
            int currentRowIndex = _dataGridView.CurrentRow?.Index ?? 0;

            if (currentRowIndex <= 0)
            {
                Console.WriteLine("[NavigationButtonHandler] 已在第一行，无法向上");
                return;
            }

            int currentColumnIndex = _dataGridView.CurrentCell?.ColumnIndex ?? GetFirstVisibleColumnIndex();
            int newRowIndex = currentRowIndex - 1;

            ClearAllRowBackgroundColors();
            _dataGridView.ClearSelection();
            _dataGridView.Rows[newRowIndex].Selected = true;

            if (currentColumnIndex >= 0 && currentColumnIndex < _dataGridView.Columns.Count)
            {
                _dataGridView.CurrentCell = _dataGridView.Rows[newRowIndex].Cells[currentColumnIndex];
            }

            ApplyRowBackgroundColor(newRowIndex);

            // Scrolls only when the new row is above the first displayed row, so moving within the
            // visible rows does not scroll.
            if (newRowIndex < _dataGridView.FirstDisplayedScrollingRowIndex)
            {
                _dataGridView.FirstDisplayedScrollingRowIndex = newRowIndex;
            }

            Console.WriteLine($"[NavigationButtonHandler] 从行 {currentRowIndex} 向上到行 {newRowIndex}，列:{currentColumnIndex}");
        }

        /// <summary>
        /// 向下移动一行，保持当前列位置不变
        /// </summary>
        public void NavigateDown()
        {
            if (_dataGridView.Rows.Count == 0)
                return;

            // With no current row the start is -1, so the next step goes to row 0.
            int currentRowIndex = _dataGridView.CurrentRow?.Index ?? -1;
            int lastRowIndex = GetLastDataRowIndex();

            // Stopping at the last data row keeps the new-row placeholder from ever being entered;
            // when only the placeholder exists, lastRowIndex is -1 and this returns.
            if (currentRowIndex >= lastRowIndex)
            {
                Console.WriteLine("[NavigationButtonHandler] 已在最后一行，无法向下");
                return;
            }

            int currentColumnIndex = _dataGridView.CurrentCell?.ColumnIndex ?? GetFirstVisibleColumnIndex();
            int newRowIndex = currentRowIndex + 1;

            ClearAllRowBackgroundColors();
            _dataGridView.ClearSelection();
            _dataGridView.Rows[newRowIndex].Selected = true;

            if (currentColumnIndex >= 0 && currentColumnIndex < _dataGridView.Columns.Count)
            {
                _dataGridView.CurrentCell = _dataGridView.Rows[newRowIndex].Cells[currentColumnIndex];
            }

            ApplyRowBackgroundColor(newRowIndex);

            // DisplayedRowCount(false) counts only fully shown rows: with the first displayed row
            // at 10 and 5 rows shown, the last visible row is 14, and moving to 15 sets the first
            // displayed row to 15 - 5 + 1 = 11.
            int lastVisibleRow = _dataGridView.FirstDisplayedScrollingRowIndex + _dataGridView.DisplayedRowCount(false) - 1;
            if (newRowIndex > lastVisibleRow)
            {
                _dataGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, newRowIndex - _dataGridView.DisplayedRowCount(false) + 1);
            }

            Console.WriteLine($"[NavigationButtonHandler] 从行 {currentRowIndex} 向下到行 {newRowIndex}，列:{currentColumnIndex}");
        }

        /// <summary>
        /// 移动到最后一行，保持当前列位置不变
        /// </summary>
        public void NavigateToBottom()
        {
            if (_dataGridView.Rows.Count == 0)
                return;

            int lastRowIndex = GetLastDataRowIndex();
            // This is -1 when the grid holds only the new-row placeholder.
            if (lastRowIndex < 0)
                return;
            int currentColumnIndex = _dataGridView.CurrentCell?.ColumnIndex ?? GetFirstVisibleColumnIndex();

            ClearAllRowBackgroundColors();
            _dataGridView.ClearSelection();
            _dataGridView.Rows[lastRowIndex].Selected = true;

            if (currentColumnIndex >= 0 && currentColumnIndex < _dataGridView.Columns.Count)
            {
                _dataGridView.CurrentCell = _dataGridView.Rows[lastRowIndex].Cells[currentColumnIndex];
            }

            ApplyRowBackgroundColor(lastRowIndex);
            // For a last row of 99 with 20 rows shown, the first displayed row becomes 80;
            // Math.Max keeps the result at 0 when every row fits.
            _dataGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, lastRowIndex - _dataGridView.DisplayedRowCount(false) + 1);
            Console.WriteLine($"[NavigationButtonHandler] 导航到最后一行 (行 {lastRowIndex})，列:{currentColumnIndex}");
        }

        /// <summary>
        /// Index of the last data row: the new-row placeholder at the end of an editable grid is
        /// not one. Callers have checked that the grid has rows.
        /// </summary>
        private int GetLastDataRowIndex()
        {
            // For 6 rows whose last one is the placeholder this gives 6 - 2 = 4; without the
            // placeholder it gives 5.
            return _dataGridView.Rows.Count - (_dataGridView.Rows[_dataGridView.Rows.Count - 1].IsNewRow ? 2 : 1);
        }

        /// <summary>
        /// Scans columns by index, not display order, and returns -1 when no column is visible.
        /// </summary>
        private int GetFirstVisibleColumnIndex()
        {
            for (int i = 0; i < _dataGridView.Columns.Count; i++)
            {
                if (_dataGridView.Columns[i].Visible)
                    return i;
            }
            return -1;
        }

        private void ClearAllRowBackgroundColors()
        {
            // Any exception is swallowed, so navigation goes on even if resetting the styles fails
            // partway.
            try
            {
                foreach (DataGridViewRow row in _dataGridView.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        // Color.Empty clears the row's own setting, so the row falls back to the
                        // colors inherited from the grid.
                        row.DefaultCellStyle.BackColor = Color.Empty;
                        row.DefaultCellStyle.SelectionBackColor = Color.Empty;
                    }
                }
            }
            catch { }
        }

        private void ApplyRowBackgroundColor(int rowIndex)
        {
            try
            {
                // The bounds and placeholder check makes a bad index or the new row a silent
                // no-op.
                if (rowIndex >= 0 && rowIndex < _dataGridView.Rows.Count && !_dataGridView.Rows[rowIndex].IsNewRow)
                {
                    _dataGridView.Rows[rowIndex].DefaultCellStyle.BackColor = RowBackgroundColor;
                    _dataGridView.Rows[rowIndex].DefaultCellStyle.SelectionBackColor = CellSelectionColor;
                }
            }
            catch { }
        }
    }
}
