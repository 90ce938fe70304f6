using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Reads the rows of one sheet of an Excel file (.xls or .xlsx).
    /// </summary>
    public class ExcelHelper
    {
        /// <summary>
        /// Returns the rows of the named sheet (the first sheet when no name is given), each as an
        /// ArrayList of its cells' displayed text, skipping the first skipRows rows (for example 1
        /// for a header row). Every row holds as many cells as the sheet's first row, blank cells
        /// as empty strings; rows never written are left out. The file type comes from fileExtension, or
        /// from the file name when that is null. A missing sheet gives an empty list.
        /// </summary>
        public List<ArrayList> Parser(string filePath, string fileExtension, string sheetName, int skipRows = 0)
        {
            var rows = new List<ArrayList>();
            string extension = (fileExtension ?? Path.GetExtension(filePath)).ToLower();

            IWorkbook workbook;
            using (FileStream stream = File.OpenRead(filePath))
            {
                workbook = extension == ".xls" ? new HSSFWorkbook(stream) : new XSSFWorkbook(stream);
            }

            ISheet sheet = string.IsNullOrEmpty(sheetName) ? workbook.GetSheetAt(0) : workbook.GetSheet(sheetName);
            if (sheet == null)
                return rows;

            var formatter = new DataFormatter();
            IFormulaEvaluator evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
            IRow firstRow = sheet.GetRow(sheet.FirstRowNum);
            int width = firstRow != null ? firstRow.LastCellNum : 0;

            for (int r = sheet.FirstRowNum + skipRows; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null)
                    continue;

                var cells = new ArrayList();
                int count = width > 0 ? width : row.LastCellNum;
                for (int c = 0; c < count; c++)
                {
                    ICell cell = row.GetCell(c);
                    cells.Add(cell == null ? string.Empty : formatter.FormatCellValue(cell, evaluator));
                }
                rows.Add(cells);
            }

            return rows;
        }
    }
}
