/*
 * Holds the tracer's settings as a DataSet of five named tables whose rows come out as typed
 * classes. Each table is a TypedTable given a factory, so any row the DataTable creates, by NewRow
 * or while ReadXml loads a file, is built as the matching row class. Row properties read through
 * Read, which falls back to the default that Column set, so an element left out of the file still
 * gives a usable value. Only the level properties have setters, which let those values be changed
 * and saved back with the dataset.
 */
using System;
using System.Data;

namespace GALDARIO.Utilities
{
    /// <summary>
    /// The typed configuration of the Tracer, read from and written to TracerConfiguration.xml.
    /// </summary>
    public class TracerDataSet : DataSet
    {
        public TracerDataSet()
        {
            // WriteXml uses this name as the root element, and each table name below is the
            // element name of its rows, so a PerformanceCounters element under the root becomes
            // one PerformanceCounters row.
            DataSetName = "TracerConfiguration";
            // The lambda hands the DataTable's row builder to the internal row constructor. The
            // columns given here fix the names and types that Read and the row properties look up.
            Tables.Add(TracingOptions = new TypedTable<TracingOptionsRow>("TracingOptions", b => new TracingOptionsRow(b),
                Column<string>("Level"), Column<long>("MaxFileSize"), Column<int>("NumberOfFiles"), Column<int>("DeleteLogsOlderThanDays"),
                Column<bool>("EnableComponentTracing"), Column<bool>("EnablePerformanceCounters"), Column<bool>("EnableRemoteReporting"), Column<bool>("EnableOcrReporting")));
            Tables.Add(PerformanceCounters = new TypedTable<PerformanceCountersRow>("PerformanceCounters", b => new PerformanceCountersRow(b),
                Column<string>("CategoryName"), Column<string>("CounterName"), Column<string>("InstanceName")));
            Tables.Add(PerformanceCountersOptions = new TypedTable<PerformanceCountersOptionsRow>("PerformanceCountersOptions", b => new PerformanceCountersOptionsRow(b),
                Column<int>("SamplingPeriod"), Column<int>("MaxFileSize")));
            Tables.Add(RemoteReportingOptions = new TypedTable<RemoteReportingOptionsRow>("RemoteReportingOptions", b => new RemoteReportingOptionsRow(b),
                Column<string>("IP"), Column<string>("ReportOverLevel"), Column<int>("LogContextSize")));
            Tables.Add(ComponentTraceDataTable = new TypedTable<ComponentTraceDataTableRow>("ComponentTraceDataTable", b => new ComponentTraceDataTableRow(b),
                Column<string>("Name"), Column<string>("Level")));
        }

        #region Tables
        public TypedTable<TracingOptionsRow> TracingOptions { get; private set; }

        public TypedTable<PerformanceCountersRow> PerformanceCounters { get; private set; }

        public TypedTable<PerformanceCountersOptionsRow> PerformanceCountersOptions { get; private set; }

        public TypedTable<RemoteReportingOptionsRow> RemoteReportingOptions { get; private set; }

        public TypedTable<ComponentTraceDataTableRow> ComponentTraceDataTable { get; private set; }

        /// <summary>
        /// Builds a typed column whose DefaultValue is default(T) boxed, so a left-out
        /// NumberOfFiles reads 0 and a left-out flag reads false; default(string) would be null,
        /// hence the explicit empty string.
        /// </summary>
        private static DataColumn Column<T>(string columnName)
        {
            // A value missing from the file reads as its type's default, an empty string for text,
            // so a counter's instance name may be left out.
            return new DataColumn(columnName, typeof(T)) { DefaultValue = typeof(T) == typeof(string) ? (object)String.Empty : default(T) };
        }

        /// <summary>
        /// Casting DBNull to a value type such as int would throw, so a null cell is swapped for
        /// the column default before the cast; a left-out InstanceName therefore reads as an empty
        /// string.
        /// </summary>
        private static T Read<T>(DataRow row, string columnName)
        {
            // ReadXml may store DBNull for a left-out element instead of the column's default.
            return (T)(row.IsNull(columnName) ? row.Table.Columns[columnName].DefaultValue : row[columnName]);
        }

        /// <summary>
        /// A table whose rows are created as TRow, so ReadXml fills typed rows.
        /// </summary>
        public class TypedTable<TRow> : DataTable where TRow : DataRow
        {
            /// <summary>
            /// Factory supplied by TracerDataSet; NewRowFromBuilder calls it for every row this
            /// table makes.
            /// </summary>
            private readonly Func<DataRowBuilder, TRow> createRow;

            public TypedTable(string tableName, Func<DataRowBuilder, TRow> createRow, params DataColumn[] columns) : base(tableName)
            {
                this.createRow = createRow;
                Columns.AddRange(columns);
            }

            public TRow this[int index]
            {
                // The cast holds because NewRowFromBuilder builds every row of this table as TRow;
                // an index out of range throws from Rows.
                get { return (TRow)Rows[index]; }
            }

            protected override Type GetRowType()
            {
                // Tells DataTable which row class it holds, which it uses when it makes arrays of
                // its rows.
                return typeof(TRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                // DataTable calls this both for NewRow and while ReadXml loads, so rows read from
                // the file are TRow too.
                return createRow(builder);
            }
        }
        #endregion

        #region Rows
        public class TracingOptionsRow : DataRow
        {
            /// <summary>
            /// The constructor is internal, so code outside the assembly can get rows only through
            /// the table's factory.
            /// </summary>
            internal TracingOptionsRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Level has a setter so code can change the level and save it back; the other options
            /// in this row are read-only.
            /// </summary>
            public string Level { get { return Read<string>(this, "Level"); } set { this["Level"] = value; } }
            public long MaxFileSize { get { return Read<long>(this, "MaxFileSize"); } }
            public int NumberOfFiles { get { return Read<int>(this, "NumberOfFiles"); } }
            public int DeleteLogsOlderThanDays { get { return Read<int>(this, "DeleteLogsOlderThanDays"); } }
            public bool EnableComponentTracing { get { return Read<bool>(this, "EnableComponentTracing"); } }
            public bool EnablePerformanceCounters { get { return Read<bool>(this, "EnablePerformanceCounters"); } }
            public bool EnableRemoteReporting { get { return Read<bool>(this, "EnableRemoteReporting"); } }
            public bool EnableOcrReporting { get { return Read<bool>(this, "EnableOcrReporting"); } }
        }

        public class PerformanceCountersRow : DataRow
        {
            internal PerformanceCountersRow(DataRowBuilder builder) : base(builder) { }

            public string CategoryName { get { return Read<string>(this, "CategoryName"); } }
            public string CounterName { get { return Read<string>(this, "CounterName"); } }
            /// <summary>
            /// Left out of a row, this reads as an empty string through the column default.
            /// </summary>
            public string InstanceName { get { return Read<string>(this, "InstanceName"); } }
        }

        public class PerformanceCountersOptionsRow : DataRow
        {
            internal PerformanceCountersOptionsRow(DataRowBuilder builder) : base(builder) { }

            public int SamplingPeriod { get { return Read<int>(this, "SamplingPeriod"); } }
            public int MaxFileSize { get { return Read<int>(this, "MaxFileSize"); } }
        }

        public class RemoteReportingOptionsRow : DataRow
        {
            internal RemoteReportingOptionsRow(DataRowBuilder builder) : base(builder) { }

            public string IP { get { return Read<string>(this, "IP"); } }
            /// <summary>
            /// Like Level, this threshold can be set so a changed value is written back with the
            /// dataset.
            /// </summary>
            public string ReportOverLevel { get { return Read<string>(this, "ReportOverLevel"); } set { this["ReportOverLevel"] = value; } }
            public int LogContextSize { get { return Read<int>(this, "LogContextSize"); } }
        }

        public class ComponentTraceDataTableRow : DataRow
        {
            internal ComponentTraceDataTableRow(DataRowBuilder builder) : base(builder) { }

            public string Name { get { return Read<string>(this, "Name"); } }
            /// <summary>
            /// Each row pairs a Name with its own Level, which can be rewritten like the global
            /// one.
            /// </summary>
            public string Level { get { return Read<string>(this, "Level"); } set { this["Level"] = value; } }
        }
        #endregion
    }
}
