// Replacement for the ExcelDataReader.DataSet package, which no package registry serves: reads
// every worksheet of an IExcelDataReader into a DataTable of a DataSet.
using System.Data;

namespace ExcelDataReader;

public sealed class ExcelDataTableConfiguration
{
    /// <summary>The first row names the columns instead of being data.</summary>
    public bool UseHeaderRow { get; set; }
}

public sealed class ExcelDataSetConfiguration
{
    /// <summary>The configuration of each worksheet's table, asked with the reader on that sheet.</summary>
    public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
}

public static class ExcelDataReaderExtensions
{
    /// <summary>
    /// One table per worksheet, named after the sheet; cells keep the values the reader gives.
    /// </summary>
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
    {
        var result = new DataSet();
        do
        {
            var tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
            var table = new DataTable(reader.Name);
            bool first = true;
            while (reader.Read())
            {
                while (table.Columns.Count < reader.FieldCount)
                    table.Columns.Add("Column" + table.Columns.Count, typeof(object));
                if (first && tableConfiguration.UseHeaderRow)
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var name = Convert.ToString(reader.GetValue(i));
                        // Empty or repeated header cells keep the generated column name.
                        if (!string.IsNullOrEmpty(name) && !table.Columns.Contains(name))
                            table.Columns[i].ColumnName = name;
                    }
                    first = false;
                    continue;
                }
                first = false;
                var row = table.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.GetValue(i) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            result.Tables.Add(table);
        }
        while (reader.NextResult());
        return result;
    }
}
