// Stand-in for the report engine's shared types: only what src/Program.cs uses, so that the
// program builds and runs without the real engine. See Engine.cs for the report file it reads.
using System.Collections.Generic;

namespace CrystalDecisions.Shared
{
    public enum OpenReportMethod
    {
        OpenReportByTempCopy
    }

    /// <summary>
    /// Only some of the real engine's export formats are listed, so a format the real enum has
    /// cannot be named at all with this stub.
    /// </summary>
    public enum ExportFormatType
    {
        CrystalReport,
        RichText,
        WordForWindows,
        Excel,
        PortableDocFormat,
        HTML40,
        Text,
        CharacterSeparatedValues
    }

    public enum FieldValueType
    {
        Int8sField,
        Int8uField,
        Int16sField,
        Int16uField,
        Int32sField,
        Int32uField,
        NumberField,
        CurrencyField,
        BooleanField,
        DateField,
        TimeField,
        StringField,
        DateTimeField
    }

    public class ConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public bool IntegratedSecurity { get; set; }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();

        internal TableLogOnInfo Copy()
        {
            var copy = new TableLogOnInfo();
            copy.ConnectionInfo.ServerName = ConnectionInfo.ServerName;
            copy.ConnectionInfo.DatabaseName = ConnectionInfo.DatabaseName;
            copy.ConnectionInfo.UserID = ConnectionInfo.UserID;
            copy.ConnectionInfo.Password = ConnectionInfo.Password;
            copy.ConnectionInfo.IntegratedSecurity = ConnectionInfo.IntegratedSecurity;
            return copy;
        }
    }

    public class ParameterDiscreteValue
    {
        public object Value { get; set; }
    }

    public class ParameterValues : List<ParameterDiscreteValue>
    {
    }
}
