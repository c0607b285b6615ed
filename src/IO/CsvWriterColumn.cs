using System;

namespace RallaRia.Core.IO
{
    /// <summary>
    /// One csv column, holding a header and the value for the row being built; subclasses can
    /// change how the value is formatted.
    /// </summary>
    public class CsvWriterColumn
    {

        private readonly string _columnHeader;
        private object _value;

        ///<summary>
        /// A <see cref="System.String"/>
        /// The string passed in is the header for the csv column.
        ///</summary>
        public CsvWriterColumn(string columnHeader)
        {
            _columnHeader = columnHeader;
        }

        ///<summary>
        /// Sets the value for the column, and when the CsvWriter.WriteCurrentRow method is called,
        /// the FormattedColumnValue will be used to write to the csv.
        ///</summary>
        public virtual object Value
        {
            get { return _value;}
            set { _value = value;}
        }

        public string ColumnHeader
        {
            get { return _columnHeader;}
        }

        /// <summary>
        /// By default, this uses the Object.ToString() method to get the string representation of the result.
        /// </summary>
        public virtual string FormattedColumnValue
        {
            // A null value, which is the state after Reset, is written as an empty field.
            get { return _value != null ? _value.ToString() : string.Empty; }
        }

        public void Reset()
        {
            _value = null;
        }

        /// <summary>
        /// Called by CsvWriter.AddColumn once the column has been added; it does nothing by
        /// default.
        /// </summary>
        public virtual void OnAddToCsvWriter(CsvWriter csvWriter)
        {
            
        }

    }
}
