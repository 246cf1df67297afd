/*
 * Extension methods on NPOI sheets that write a string, number or date into one cell, creating the
 * row and cell first if they don't exist yet. Each write applies the optional cell style and logs
 * the row, column and value through a shared static logger. UseExcelHelper must run before any
 * setter, because every setter logs through that logger.
 */
using NPOI.SS.UserModel;
using System;
using Jalrinix.SparePartManagement.Localization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalrinix.SparePartManagement.Exports;

/// <summary>
/// Excel帮助类
/// </summary>
public static class ExcelHelper
{
    /// <summary>
    /// Set only by UseExcelHelper; it stays null until then.
    /// </summary>
    private static ILogger<DangerousExportAppService> _logger;

    /// <summary>
    /// Call once at startup so the setters can log.
    /// </summary>
    public static void UseExcelHelper(this IApplicationBuilder app)
    {
        _logger = app.ApplicationServices.GetRequiredService<ILogger<DangerousExportAppService>>();
    }

    public static void SetStringValue(this ISheet sheet, int _rowIndex, int _column, string value,
        ICellStyle _style = null, ICellStyle _rowStyle = null)
    {
        _logger.LogInformation($"开始记录 第:{_rowIndex}行  第:{_column}列  值:{value}");
        // GetRow returns null for a row never created, so the row is created on demand; an
        // existing row is reused.
        var row = sheet.GetRow(_rowIndex);
        if (row == null)
        {
            row = sheet.CreateRow(_rowIndex);
        }

        // Same pattern for the cell: reuse it if it exists, otherwise create it at this column.
        var cell = row.GetCell(_column);
        if (cell == null)
        {
            cell = row.CreateCell(_column);
        }

        if (cell != null)
        {
            cell.SetCellValue(value);
            if (_style != null)
            {
                cell.CellStyle = _style;
            }

            // Forces the cell to text after the value is set, so a string like 007 is stored as
            // text.
            cell.SetCellType(NPOI.SS.UserModel.CellType.String);
        }
    }

    public static void SetNumValue(this ISheet sheet, int _rowIndex, int _column, double value,
        ICellStyle _style = null, ICellStyle _rowStyle = null)
    {
        _logger.LogInformation($"开始记录 第:{_rowIndex}行  第:{_column}列  值:{value}");
        var row = sheet.GetRow(_rowIndex);
        if (row == null)
        {
            row = sheet.CreateRow(_rowIndex);
        }

        var cell = row.GetCell(_column);
        if (cell == null)
        {
            cell = row.CreateCell(_column);
        }

        if (cell != null)
        {
            if (_style != null)
            {
                cell.CellStyle = _style;
            }

            cell.SetCellValue(value);
            // The value is set first and the cell is then forced to numeric.
            cell.SetCellType(NPOI.SS.UserModel.CellType.Numeric);
        }
    }

    public static void SetTimeValue(this ISheet sheet, int _rowIndex, int _column, DateTime value,
        ICellStyle _style = null, ICellStyle _rowStyle = null)
    {
        _logger.LogInformation($"开始记录 第:{_rowIndex}行  第:{_column}列  值:{value}");
        var row = sheet.GetRow(_rowIndex);
        if (row == null)
        {
            row = sheet.CreateRow(_rowIndex);
        }

        var cell = row.GetCell(_column);
        if (cell == null)
        {
            cell = row.CreateCell(_column);
        }

        if (cell != null)
        {
            if (_style != null)
            {
                cell.CellStyle = _style;
            }

            // NPOI stores a DateTime as an Excel date serial number, so without a date-format
            // style the cell shows a plain number.
            cell.SetCellValue(value);
        }
    }
}
