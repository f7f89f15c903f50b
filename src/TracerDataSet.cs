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
            DataSetName = "TracerConfiguration";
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

        private static DataColumn Column<T>(string columnName)
        {
            // A value missing from the file reads as its type's default, an empty string for text,
            // so a counter's instance name may be left out.
            return new DataColumn(columnName, typeof(T)) { DefaultValue = typeof(T) == typeof(string) ? (object)String.Empty : default(T) };
        }

        /// <summary>
        /// A table whose rows are created as TRow, so ReadXml fills typed rows.
        /// </summary>
        public class TypedTable<TRow> : DataTable where TRow : DataRow
        {
            private readonly Func<DataRowBuilder, TRow> createRow;

            public TypedTable(string tableName, Func<DataRowBuilder, TRow> createRow, params DataColumn[] columns) : base(tableName)
            {
                this.createRow = createRow;
                Columns.AddRange(columns);
            }

            public TRow this[int index]
            {
                get { return (TRow)Rows[index]; }
            }

            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return createRow(builder);
            }
        }
        #endregion

        #region Rows
        public class TracingOptionsRow : DataRow
        {
            internal TracingOptionsRow(DataRowBuilder builder) : base(builder) { }

            public string Level { get { return (string)this["Level"]; } set { this["Level"] = value; } }
            public long MaxFileSize { get { return (long)this["MaxFileSize"]; } }
            public int NumberOfFiles { get { return (int)this["NumberOfFiles"]; } }
            public int DeleteLogsOlderThanDays { get { return (int)this["DeleteLogsOlderThanDays"]; } }
            public bool EnableComponentTracing { get { return (bool)this["EnableComponentTracing"]; } }
            public bool EnablePerformanceCounters { get { return (bool)this["EnablePerformanceCounters"]; } }
            public bool EnableRemoteReporting { get { return (bool)this["EnableRemoteReporting"]; } }
            public bool EnableOcrReporting { get { return (bool)this["EnableOcrReporting"]; } }
        }

        public class PerformanceCountersRow : DataRow
        {
            internal PerformanceCountersRow(DataRowBuilder builder) : base(builder) { }

            public string CategoryName { get { return (string)this["CategoryName"]; } }
            public string CounterName { get { return (string)this["CounterName"]; } }
            public string InstanceName { get { return (string)this["InstanceName"]; } }
        }

        public class PerformanceCountersOptionsRow : DataRow
        {
            internal PerformanceCountersOptionsRow(DataRowBuilder builder) : base(builder) { }

            public int SamplingPeriod { get { return (int)this["SamplingPeriod"]; } }
            public int MaxFileSize { get { return (int)this["MaxFileSize"]; } }
        }

        public class RemoteReportingOptionsRow : DataRow
        {
            internal RemoteReportingOptionsRow(DataRowBuilder builder) : base(builder) { }

            public string IP { get { return (string)this["IP"]; } }
            public string ReportOverLevel { get { return (string)this["ReportOverLevel"]; } set { this["ReportOverLevel"] = value; } }
            public int LogContextSize { get { return (int)this["LogContextSize"]; } }
        }

        public class ComponentTraceDataTableRow : DataRow
        {
            internal ComponentTraceDataTableRow(DataRowBuilder builder) : base(builder) { }

            public string Name { get { return (string)this["Name"]; } }
            public string Level { get { return (string)this["Level"]; } set { this["Level"] = value; } }
        }
        #endregion
    }
}
