// Stand-in for the report engine: only the types and members that src/Program.cs uses.
// A stand-in report file is plain text, one item a line (blank lines are skipped):
//   table NAME SERVER DATABASE
//   parameter NAME TYPE        (TYPE is a FieldValueType name)
//   subreport NAME             (the lines after it belong to that subreport)
// ExportToDisk writes a plain text file that shows the format, the logins as the tables now use
// them and each parameter's current value; it renders nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private string name;

        public Database Database { get; } = new Database();
        public DataDefinition DataDefinition { get; } = new DataDefinition();
        public List<ReportDocument> Subreports { get; } = new List<ReportDocument>();

        /// <summary>
        /// The openMethod argument is ignored in this stub, whereas the real engine uses it to
        /// choose how it opens the report file.
        /// </summary>
        public void Load(string filename, OpenReportMethod openMethod)
        {
            ReportDocument current = this;
            foreach (string line in File.ReadAllLines(filename))
            {
                string[] item = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (item.Length == 0)
                {
                    continue;
                }

                if (item[0] == "table" && item.Length == 4)
                {
                    current.Database.Tables.Add(new Table(item[1], item[2], item[3]));
                }
                else if (item[0] == "parameter" && item.Length == 3 && Enum.IsDefined(typeof(FieldValueType), item[2]))
                {
                    current.DataDefinition.ParameterFields.Add(
                        new ParameterFieldDefinition(item[1], (FieldValueType)Enum.Parse(typeof(FieldValueType), item[2])));
                }
                else if (item[0] == "subreport" && item.Length == 2)
                {
                    current = new ReportDocument { name = item[1] };
                    Subreports.Add(current);
                }
                else
                {
                    // A line that fits no item gives FormatException here, whereas the real engine
                    // reports a file it cannot load with its own load exception type.
                    throw new FormatException("Not a report file: " + filename + " (line: " + line + ")");
                }
            }
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            var lines = new List<string> { formatType.ToString() };
            Describe(lines);
            foreach (ReportDocument subreport in Subreports)
            {
                lines.Add("subreport " + subreport.name);
                subreport.Describe(lines);
            }
            File.WriteAllLines(fileName, lines);
        }

        private void Describe(List<string> lines)
        {
            foreach (Table table in Database.Tables)
            {
                ConnectionInfo connection = table.LogOnInfo.ConnectionInfo;
                lines.Add(string.Format("table {0} server={1} database={2} user={3} password={4} integratedsecurity={5}",
                    table.Name, connection.ServerName, connection.DatabaseName, connection.UserID,
                    connection.Password, connection.IntegratedSecurity));
            }

            foreach (ParameterFieldDefinition parameter in DataDefinition.ParameterFields)
            {
                if (parameter.CurrentValues == null || parameter.CurrentValues.Count == 0)
                {
                    throw new InvalidOperationException("Missing parameter value: " + parameter.Name);
                }

                object value = parameter.CurrentValues[0].Value;
                lines.Add("parameter " + parameter.Name + "=" + Convert.ToString(value, CultureInfo.InvariantCulture)
                    + " (" + value.GetType().FullName + ")");
            }
        }

        /// <summary>
        /// Close does nothing in this stub, whereas the real engine's Close releases the loaded
        /// report.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class Database
    {
        public Tables Tables { get; } = new Tables();
    }

    public class Tables : List<Table>
    {
    }

    public class Table
    {
        private TableLogOnInfo logOnInfo = new TableLogOnInfo();

        internal Table(string name, string server, string database)
        {
            Name = name;
            logOnInfo.ConnectionInfo.ServerName = server;
            logOnInfo.ConnectionInfo.DatabaseName = database;
        }

        internal string Name { get; }

        public TableLogOnInfo LogOnInfo
        {
            get { return logOnInfo.Copy(); }
        }

        public void ApplyLogOnInfo(TableLogOnInfo info)
        {
            logOnInfo = info.Copy();
        }
    }

    public class DataDefinition
    {
        public List<ParameterFieldDefinition> ParameterFields { get; } = new List<ParameterFieldDefinition>();
    }

    public class ParameterFieldDefinition
    {
        internal ParameterFieldDefinition(string name, FieldValueType valueType)
        {
            Name = name;
            ValueType = valueType;
        }

        public string Name { get; }
        public FieldValueType ValueType { get; }
        /// <summary>
        /// CurrentValues cannot be read from outside the stub, whereas the real definition exposes
        /// them publicly.
        /// </summary>
        internal ParameterValues CurrentValues { get; private set; }

        public void ApplyCurrentValues(ParameterValues currentValues)
        {
            CurrentValues = currentValues;
        }
    }
}
