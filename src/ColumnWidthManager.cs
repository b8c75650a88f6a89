/*
 * Prepares a DataGridView for a given table. It applies display settings and sets each column's
 * width from the table's width mapping or a default. It also fixes minimum width, sort mode and
 * alignment by column name, stores the table name in the grid's Tag and hands the grid to
 * ColumnFreezeManager. Column, row and header auto-sizing are switched off while widths are set
 * and restored afterwards. Two small helpers reset every column to the default width or size all
 * columns to their contents.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 列宽管理器
    /// </summary>
    public static class ColumnWidthManager
    {
        /// <summary>
        /// 设置DataGridView的列宽
        /// </summary>
        /// <param name="dataGridView">数据表格视图</param>
        /// <param name="tableName">数据库表名</param>
        public static void SetupColumnWidths(DataGridView dataGridView, string tableName)
        {
            // Errors are written to the console with the table name. An error before the column
            // loop also skips the header handler and freeze setup.
            try
            {
                // 性能优化
                OptimizeDataGridViewPerformance(dataGridView);
                
                // 获取字段映射
                var widthMapping = DatabaseConstants.GetFieldWidthMapping(tableName);
                
                // 设置列宽
                // Layout is suspended here, and the finally block below resumes it even when the
                // loop throws.
                dataGridView.SuspendLayout();

                // 保存原始设置
                var originalAutoSizeMode = dataGridView.AutoSizeColumnsMode;
                // The three modes are captured after OptimizeDataGridViewPerformance has run, so
                // the AutoSize header mode it set is what the finally block puts back.
                var originalAutoSizeRows = dataGridView.AutoSizeRowsMode;
                var originalHeaderHeight = dataGridView.ColumnHeadersHeightSizeMode;

                // While auto-sizing is active, the grid would recompute widths and heights and
                // override the values assigned in the loop.
                try
                {
                    // 临时禁用自动调整
                    dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                    dataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                    
                    // 临时禁止调整列标题高度
                    dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                    
                    // 循环设置每个列
                    foreach (DataGridViewColumn column in dataGridView.Columns)
                    {
                        // 设置列宽
                        if (widthMapping.TryGetValue(column.Name, out int width))
                        {
                            // Columns missing from the table's width mapping get
                            // DefaultColumnWidth.
                            column.Width = width;
                        }
                        else
                        {
                            // 如果没有找到特定宽度，使用默认宽度
                            column.Width = DatabaseConstants.DefaultColumnWidth;
                        }

                        // 设置列属性
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        // Per-column AutoSizeMode None keeps the assigned width once the grid-wide
                        // mode is restored. Users may still drag the width, but not below the
                        // minimum set next.
                        column.Resizable = DataGridViewTriState.True;

                        // 设置最小宽度
                        column.MinimumWidth = DatabaseConstants.MinimumColumnWidth;

                        // 设置排序模式
                        string columnName = column.Name.ToLower();
                        // Names are lower-cased before the substring test, so Idx, IDX and MagIdx
                        // all count as index columns and are the only ones set to Programmatic
                        // sorting. ColumnFreezeManager's click handler sorts those among them that
                        // are also key columns.
                        if (columnName.Contains("idx"))
                        {
                            // 序号列保持程序化排序
                            column.SortMode = DataGridViewColumnSortMode.Programmatic;
                        }
                        else
                        {
                            // 其他列禁用点击标题排序功能
                            column.SortMode = DataGridViewColumnSortMode.NotSortable;
                        }

                        // 设置单元格对齐方式
                        if (columnName.Contains("name") || columnName.Contains("idx"))
                        {
                            // The substring tests send Name, MagName and any idx column to the
                            // left. Everything else goes to the right, including MagID, whose
                            // lower-case form contains neither name nor idx.
                            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                        }
                        else
                        {
                            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        }
                    }
                }
                finally
                {
                    // 恢复设置
                    dataGridView.AutoSizeColumnsMode = originalAutoSizeMode;
                    dataGridView.AutoSizeRowsMode = originalAutoSizeRows;
                    dataGridView.ColumnHeadersHeightSizeMode = originalHeaderHeight;
                    // ResumeLayout(false) skips an immediate layout pass. Invalidate then requests
                    // one repaint with the new widths.
                    dataGridView.ResumeLayout(false);
                    dataGridView.Invalidate();
                }
                
                // 设置事件处理
                // This must run after the column loop, and the freeze setup must run last, because
                // it reads the sort modes and header texts set up by now.
                SetupColumnHeaderClickEvent(dataGridView, tableName);
                
                // 初始化列冻结功能
                // The freeze manager attaches its own ColumnHeaderMouseClick handler next to the
                // one above, so one header click reaches both.
                ColumnFreezeManager.InitializeColumnFreeze(dataGridView, tableName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"设置列宽时发生错误 ({tableName}): {ex.Message}");
            }
        }

        /// <summary>
        /// 设置列标题点击事件
        /// </summary>
        private static void SetupColumnHeaderClickEvent(DataGridView dataGridView, string tableName)
        {
            // The Tag now holds the table name that OnColumnHeaderClick reads back. Any earlier
            // value in this grid's Tag is overwritten.
            try
            {
                // 移除之前可能存在的事件处理程序
                dataGridView.ColumnHeaderMouseClick -= OnColumnHeaderClick;

                // 添加新的事件处理程序
                dataGridView.ColumnHeaderMouseClick += OnColumnHeaderClick;

                // 将表名存储到DataGridView的Tag中
                dataGridView.Tag = tableName;
            }
            catch (Exception)
            {
                // 静默处理错误
            }
        }

        /// <summary>
        /// 列标题点击事件处理程序
        /// </summary>
        private static void OnColumnHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                if (sender is DataGridView dataGridView && e.ColumnIndex >= 0)
                {
                    var column = dataGridView.Columns[e.ColumnIndex];
                    // A grid whose Tag is null gives the placeholder table name 未知表 to the mapping
                    // lookups.
                    string tableName = dataGridView.Tag?.ToString() ?? "未知表";

                    // 获取字段映射
                    var widthMapping = DatabaseConstants.GetFieldWidthMapping(tableName);
                    var chineseMapping = DatabaseConstants.GetFieldChineseMapping(tableName);

                    // 获取显示名称和宽度
                    chineseMapping.TryGetValue(column.Name, out string? chineseName);
                    widthMapping.TryGetValue(column.Name, out int width);
                    // A column missing from the width mapping reads as 0 and is replaced by the
                    // default width, the same fallback SetupColumnWidths uses.
                    int actualWidth = width == 0 ? DatabaseConstants.DefaultColumnWidth : width;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理列标题点击事件时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 优化DataGridView性能
        /// </summary>
        private static void OptimizeDataGridViewPerformance(DataGridView dataGridView)
        {
            try
            {
                // DoubleBuffered is a protected property, so it is set through reflection on the
                // DataGridView type. The grid then paints through an off-screen buffer.
                dataGridView.SuspendLayout();

                // 启用双缓冲以减少闪烁
                typeof(DataGridView).InvokeMember("DoubleBuffered", 
                    System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.Instance | 
                    System.Reflection.BindingFlags.SetProperty, 
                    null, dataGridView, new object[] { true });

                // 设置滚动条显示
                dataGridView.ScrollBars = ScrollBars.Both;

                // 禁用自动生成列
                dataGridView.AutoGenerateColumns = false;

                // 启用样式
                dataGridView.EnableHeadersVisualStyles = false;
                dataGridView.CellBorderStyle = DataGridViewCellBorderStyle.Single;
                dataGridView.GridColor = Color.LightGray;

                // 允许多选
                dataGridView.MultiSelect = true;
                
                // 设置为可编辑模式
                dataGridView.ReadOnly = false;
                // Cells stay editable, but users cannot add or delete rows from the grid itself.
                dataGridView.AllowUserToAddRows = false;
                dataGridView.AllowUserToDeleteRows = false;

                // 优化列标题显示
                dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                dataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
                // The row header is fixed at 35 pixels and users cannot resize it.
                dataGridView.RowHeadersWidth = 35;

                dataGridView.ResumeLayout(false);
            }
            catch (Exception)
            {
                // 静默处理错误
                try
                {
                    // Layout is resumed here as well, so a failure partway through does not leave
                    // the grid suspended. Any error from this second call is ignored.
                    dataGridView.ResumeLayout(false);
                }
                catch { }
            }
        }

        /// <summary>
        /// 重置列宽到默认值
        /// </summary>
        public static void ResetColumnWidths(DataGridView dataGridView)
        {
            try
            {
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    // Every column gets the same default width and the mapping is ignored. Sort
                    // mode, alignment and minimum width set earlier are left as they are.
                    column.Width = DatabaseConstants.DefaultColumnWidth;
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                }
            }
            catch (Exception)
            {
                // 静默处理错误
            }
        }

        /// <summary>
        /// 自动调整列宽以适应内容
        /// </summary>
        public static void AutoSizeColumns(DataGridView dataGridView)
        {
            try
            {
                // AllCells measures the header and every cell. This is a one-off resize and does
                // not change the grid's AutoSizeColumnsMode.
                dataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
            }
            catch (Exception)
            {
                // 静默处理错误
            }
        }
    }
}
