using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRia.Core.IO
{
    ///<summary>
    /// This class allows for csv writing.
    ///</summary>
    public class CsvWriter
    {

        private readonly TextWriter _writer;
        private readonly List<CsvWriterColumn> _columns;
        private readonly bool _appendMode = false;

        ///<summary>
        /// Writes to a file named filePath.
        ///</summary>
        ///<param name="filePath">
        /// A <see cref="System.String"/>
        ///</param>
        public CsvWriter(string filePath)
        {
            // This overwrites any existing file, and the header row is always written.
            _writer = new StreamWriter(filePath);
            _columns = new List<CsvWriterColumn>();
        }

        /// <summary>
        /// Write to a file named filePath. Appends to the file if the append parameter is true.
        /// </summary>
        /// <param name="filePath">
        /// A <see cref="System.String"/>
        /// </param>
        /// <param name="append">
        /// A <see cref="System.Boolean"/>
        /// </param>
        public CsvWriter(string filePath, bool append)
        {
            // Append mode is only turned on when the file already exists, so a new file still gets
            // its header row even if append was requested.
            if (append && FileSystem.Current.FileExists(filePath))
            {
                _appendMode = true;
            }
            _writer = new StreamWriter(filePath, append);
            _columns = new List<CsvWriterColumn>();
        }

        /// <summary>
        /// Add a data column to your csv. This is how the data will be formatted in the csv file.
        /// Make sure you add the columns in the order that you want them and before writing the header row
        /// </summary>
        /// <param name="csvWriterColumn">
        /// A <see cref="CsvWriterColumn"/>
        /// </param>
        public void AddColumn(CsvWriterColumn csvWriterColumn)
        {
            _columns.Add(csvWriterColumn);
            // The column is told after it has been stored, so a hook that reads Columns already
            // sees it.
            csvWriterColumn.OnAddToCsvWriter(this);
        }

        /// <summary>
        /// Write the header row of the csv. Always call this after adding the columns, but before writing data.
        /// </summary>
        public void WriteHeaderRow()
        {
            // In append mode the file already has a header, so writing one again would put it in
            // the middle of the data.
            if (!_appendMode)
            {
                // With no columns nothing is written, not even an empty line.
                if (_columns.Count > 0)
                {
                    _writer.Write(_columns[0].ColumnHeader);
                    for (int i = 1; i < _columns.Count; ++i)
                    {
                        _writer.Write(",{0}", _columns[i].ColumnHeader);
                    }
                    _writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Writes the current data to a row in the csv.
        /// </summary>
        public void WriteCurrentRow()
        {
            if (_columns.Count > 0)
            {
                // Each value is reset right after it is written, so a column left unset in the
                // next row comes out as an empty field instead of repeating the old value.
                _writer.Write(_columns[0].FormattedColumnValue);
                _columns[0].Reset();
                for (int i = 1; i < _columns.Count; ++i)
                {

                    // Values are joined with commas as they are; a value that contains a comma or
                    // a line break is not quoted.
                    _writer.Write(",{0}", _columns[i].FormattedColumnValue);
                    _columns[i].Reset();
                }
                _writer.WriteLine();
            }
        }

        /// <summary>
        /// Close the csv.
        /// </summary>
        public void Close()
        {
            _writer.Close();
        }

        ///<summary>
        /// Use this to see the csv's columns that you have so far.
        ///</summary>
        public List<CsvWriterColumn> Columns
        {
            get { return _columns; }
        }


    }
}
