/*
 * Checks that a CSV writer writes its header only when it starts a file. A first writer creates
 * the file, a second opened with true adds rows without repeating the header, and a writer opened
 * with true on a path that does not exist still writes the header.
 */
using System;
using System.IO;
using RallaRia.Core.IO;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class CsvWriterTests
    {
        [Fact]
        public void WritesHeaderOnceAndLeavesUnsetColumnsEmpty()
        {
            // GetTempFileName creates the file, and deleting it lets the first writer start with
            // no file.
            string path = Path.GetTempFileName();
            File.Delete(path);
            WriteRows(new CsvWriter(path), "1", "a", "2", null);
            WriteRows(new CsvWriter(path, true), "3", "c");
            // The row "2," shows an unset Name column written as empty.
            Assert.Equal(Lines("Id,Name", "1,a", "2,", "3,c"), File.ReadAllText(path));

            string newPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            WriteRows(new CsvWriter(newPath, true), "4", "d");
            Assert.Equal(Lines("Id,Name", "4,d"), File.ReadAllText(newPath));
        }

        /// <summary>
        /// Writes the header and one row per id and name pair; a null name is left unset.
        /// </summary>
        private static void WriteRows(CsvWriter writer, params string[] values)
        {
            var idColumn = new CsvWriterColumn("Id");
            var nameColumn = new CsvWriterColumn("Name");
            writer.AddColumn(idColumn);
            writer.AddColumn(nameColumn);
            writer.WriteHeaderRow();
            for (int i = 0; i < values.Length; i += 2)
            {
                idColumn.Value = values[i];
                // When the set is skipped, Name keeps the value from the row before, so the
                // expected "2," shows that WriteCurrentRow clears column values.
                if (values[i + 1] != null)
                {
                    nameColumn.Value = values[i + 1];
                }
                writer.WriteCurrentRow();
            }
            writer.Close();
        }

        private static string Lines(params string[] lines)
        {
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }
    }
}
