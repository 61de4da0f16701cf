/*
 * Loads a Crystal Reports file, optionally overrides database logins and parameter values in the
 * report and its subreports, and exports it to a chosen format. Main parses the arguments into an
 * Options object, and Export then runs four steps in order: load, login, parameters and export. A
 * failure in any step is mapped to its own exit code, and Fail writes the error text to standard
 * error. The export is written first to a hidden temporary file in the target directory and moved
 * onto the requested path only after it succeeds. On success the final output path is the only
 * text written to standard output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace CRExport64
{
    /// <summary>
    /// Holds the parsed command-line values. A null field means that option was not given,
    /// ExportType defaults to "pdf", and Parameters keeps each raw "name:value" string in
    /// command-line order.
    /// </summary>
    internal sealed class Options
    {
        public string ReportFile;
        public string OutputFile;
        public string Server;
        public string Database;
        public string UserName;
        public string Password;
        public string ExportType = "pdf";
        public bool Hana;
        public bool Help;
        public readonly List<string> Parameters = new List<string>();
    }

    internal static class Program
    {
        /// <summary>
        /// Process exit codes returned by Main. Each failing stage in Export returns its own code,
        /// so a caller can tell which stage failed.
        /// </summary>
        private const int Ok = 0;
        private const int CommandLineError = 2;
        private const int FileNotFound = 3;
        private const int ReportLoadError = 10;
        private const int DatabaseLoginError = 11;
        private const int ParameterError = 12;
        private const int ExportError = 13;
        private const int UnexpectedError = 20;

        [STAThread]
        private static int Main(string[] args)
        {
            // Any exception not handled by a more specific catch below ends up here and becomes
            // exit code 20, with the messages of the whole inner-exception chain.
            try
            {
                Options options;
                // Only ArgumentException maps to code 2. That includes invalid path characters
                // rejected by Path.GetFullPath during parsing; other parsing exceptions fall
                // through to the outer catch.
                try { options = ParseArguments(args); }
                catch (ArgumentException ex)
                {
                    return Fail(CommandLineError, "Commandlinefout: " + ex.Message + Environment.NewLine + "Gebruik --help voor uitleg.");
                }

                // Help is checked only after the whole argument list has parsed, so an unknown
                // option or a missing value still fails even when --help is present.
                if (options.Help)
                {
                    ShowHelp();
                    return Ok;
                }

                return Export(options);
            }
            catch (Exception ex)
            {
                return Fail(UnexpectedError, FormatExceptionMessages(ex));
            }
        }

        /// <summary>
        /// Options are matched case-insensitively. A repeated single-valued option keeps its last
        /// value, while -a values accumulate. The required-value checks and path resolution are
        /// skipped when help was requested.
        /// </summary>
        private static Options ParseArguments(string[] args)
        {
            var options = new Options();

            for (int i = 0; i < args.Length; i++)
            {
                string argument = args[i];

                // Because matching ignores case, "-h" selects the -H database mode rather than
                // help; only "-?" and "--help" show help.
                if (Is(argument, "-?", "--help"))
                {
                    options.Help = true;
                }
                else if (Is(argument, "-H"))
                {
                    options.Hana = true;
                }
                else if (Is(argument, "-F", "--report"))
                {
                    // Next takes the following argument as the value even if it looks like an
                    // option, so "-F -O" sets the report file to "-O".
                    options.ReportFile = Next(args, ref i, argument);
                }
                else if (Is(argument, "-O", "--output"))
                {
                    options.OutputFile = Next(args, ref i, argument);
                }
                else if (Is(argument, "-S", "--server"))
                {
                    options.Server = Next(args, ref i, argument);
                }
                else if (Is(argument, "-D", "--database"))
                {
                    options.Database = Next(args, ref i, argument);
                }
                else if (Is(argument, "-U", "--user"))
                {
                    options.UserName = Next(args, ref i, argument);
                }
                else if (Is(argument, "-P", "--password"))
                {
                    options.Password = Next(args, ref i, argument);
                }
                else if (Is(argument, "-E", "--export"))
                {
                    options.ExportType = Next(args, ref i, argument);
                }
                else if (Is(argument, "-a", "-A", "--parameter"))
                {
                    options.Parameters.Add(Next(args, ref i, argument));
                }
                else
                {
                    throw new ArgumentException("Onbekende optie: " + argument);
                }
            }

            if (!options.Help)
            {
                if (string.IsNullOrWhiteSpace(options.ReportFile))
                {
                    throw new ArgumentException("-F/--report ontbreekt.");
                }

                if (string.IsNullOrWhiteSpace(options.OutputFile))
                {
                    throw new ArgumentException("-O/--output ontbreekt.");
                }

                // A user name is required with -H because ApplyLoginToTables turns on integrated
                // security only when -H is absent and the user name is empty.
                if (options.Hana && string.IsNullOrWhiteSpace(options.UserName))
                {
                    throw new ArgumentException("Bij -H is -U met de SAP HANA-databasegebruiker verplicht.");
                }

                // Called here only for validation, so an unknown export type fails with code 2
                // before any report is loaded.
                GetExportFormat(options.ExportType);
                // Paths are resolved against the current directory, so later messages and the
                // printed result show absolute paths.
                options.ReportFile = Path.GetFullPath(options.ReportFile);
                options.OutputFile = Path.GetFullPath(options.OutputFile);
            }

            return options;
        }

        private static int Export(Options options)
        {
            // A missing report returns code 3 before the output directory is created.
            if (!File.Exists(options.ReportFile))
            {
                return Fail(FileNotFound, "Rapport niet gevonden: " + options.ReportFile);
            }

            string outputDirectory = Path.GetDirectoryName(options.OutputFile);
            // Falls back to the working directory when GetDirectoryName yields null or an empty
            // string.
            if (string.IsNullOrEmpty(outputDirectory))
            {
                outputDirectory = Environment.CurrentDirectory;
            }

            // The directory is created before the report loads, so it exists even if a later step
            // fails.
            Directory.CreateDirectory(outputDirectory);

            // The temporary file sits in the target directory, so the final Replace or Move stays
            // on one volume. For example, C:\out\r.pdf becomes C:\out\.r.pdf.<32 hex digits>.tmp,
            // and the GUID keeps concurrent runs from colliding.
            string outputTemporary = Path.Combine(outputDirectory,
                "." + Path.GetFileName(options.OutputFile) + "." + Guid.NewGuid().ToString("N") + ".tmp");

            // The using block disposes the report on every return path, including each early
            // failure return below.
            using (var report = new ReportDocument())
            {
                try
                {
                    report.Load(options.ReportFile, OpenReportMethod.OpenReportByTempCopy);
                }
                catch (Exception ex)
                {
                    return Fail(ReportLoadError, "Rapport openen mislukt: " + FormatExceptionMessages(ex));
                }

                // Logins are applied before parameters, and each stage's failure returns at once,
                // so later stages never run against a half-configured report.
                try { ApplyDatabaseLogin(report, options); }
                catch (Exception ex) { return Fail(DatabaseLoginError, "Database-aanmelding mislukt: " + FormatExceptionMessages(ex)); }

                try
                {
                    // Parameters are applied in command-line order, and the first name that is
                    // unknown or fails to convert stops the run with code 12.
                    foreach (string expression in options.Parameters)
                    {
                        ApplyParameter(report, expression);
                    }
                }
                catch (Exception ex)
                {
                    return Fail(ParameterError, "Parameterfout: " + FormatExceptionMessages(ex));
                }

                try
                {
                    // The format was already validated during parsing, so this call returns a
                    // format instead of throwing.
                    report.ExportToDisk(GetExportFormat(options.ExportType), outputTemporary);
                    report.Close();

                    ReplaceOutput(outputTemporary, options.OutputFile);
                    // Standard output receives only the final path, which keeps it usable by
                    // scripts; all error text goes to standard error.
                    Console.Out.WriteLine(options.OutputFile);
                    return Ok;
                }
                catch (Exception ex)
                {
                    // A failure in the export, the close or the final move removes the temporary
                    // file, leaving no partial export in the target directory.
                    TryDelete(outputTemporary);
                    return Fail(ExportError, "PDF-export mislukt: " + FormatExceptionMessages(ex));
                }
            }
        }

        /// <summary>
        /// The stored connection info is overridden only if at least one of server, database, user
        /// or password was given; otherwise the report's saved logins are left untouched. The
        /// override applies to the main report and to each subreport.
        /// </summary>
        private static void ApplyDatabaseLogin(ReportDocument report, Options options)
        {
            bool overrideLogin = !string.IsNullOrEmpty(options.Server)
                || !string.IsNullOrEmpty(options.Database)
                || !string.IsNullOrEmpty(options.UserName)
                || !string.IsNullOrEmpty(options.Password);

            if (!overrideLogin)
            {
                return;
            }

            ApplyLoginToTables(report.Database.Tables, options);

            foreach (ReportDocument subreport in report.Subreports)
            {
                ApplyLoginToTables(subreport.Database.Tables, options);
            }
        }

        /// <summary>
        /// For each table, server and database are replaced only when given, while user and
        /// password are always set, to an empty string when absent.
        /// </summary>
        private static void ApplyLoginToTables(Tables tables, Options options)
        {
            foreach (Table table in tables)
            {
                TableLogOnInfo info = table.LogOnInfo;
                ConnectionInfo connection = info.ConnectionInfo;

                if (!string.IsNullOrEmpty(options.Server))
                {
                    connection.ServerName = options.Server;
                }

                if (!string.IsNullOrEmpty(options.Database))
                {
                    connection.DatabaseName = options.Database;
                }

                connection.UserID = options.UserName ?? string.Empty;
                connection.Password = options.Password ?? string.Empty;
                // Example: with only -S given, UserID becomes empty, so integrated security is
                // switched on unless -H was passed.
                connection.IntegratedSecurity = !options.Hana && string.IsNullOrEmpty(connection.UserID);

                // The modified connection is assigned back to the log-on info, and ApplyLogOnInfo
                // then pushes it to the table.
                info.ConnectionInfo = connection;
                table.ApplyLogOnInfo(info);
            }
        }

        /// <summary>
        /// Splits the expression, then sets every parameter whose name matches case-insensitively,
        /// in the main report and in every subreport. One -a can therefore feed several same-named
        /// parameters, and zero matches throws, which gives exit code 12.
        /// </summary>
        private static void ApplyParameter(ReportDocument report, string expression)
        {
            string name, text;
            SplitParameter(expression, out name, out text);

            int matches = 0;

            foreach (ParameterFieldDefinition definition in report.DataDefinition.ParameterFields)
            {
                if (NamesEqual(definition.Name, name))
                {
                    SetParameter(definition, text);
                    matches++;
                }
            }

            foreach (ReportDocument subreport in report.Subreports)
            {
                foreach (ParameterFieldDefinition definition in subreport.DataDefinition.ParameterFields)
                {
                    if (NamesEqual(definition.Name, name))
                    {
                        SetParameter(definition, text);
                        matches++;
                    }
                }
            }

            if (matches == 0)
            {
                throw new ArgumentException("Onbekende rapportparameter: " + name);
            }
        }

        /// <summary>
        /// Supplies a single discrete value, converted to the parameter's declared value type.
        /// </summary>
        private static void SetParameter(ParameterFieldDefinition definition, string text)
        {
            var values = new ParameterValues();
            values.Add(new ParameterDiscreteValue { Value = ConvertValue(text, definition.ValueType) });
            definition.ApplyCurrentValues(values);
        }

        /// <summary>
        /// Parse failures throw FormatException or OverflowException, which Export reports as a
        /// parameter error with code 12. Types without a case here receive the raw text.
        /// </summary>
        private static object ConvertValue(string text, FieldValueType kind)
        {
            switch (kind)
            {
                case FieldValueType.BooleanField:
                    bool boolValue;
                    // bool.TryParse accepts "true" and "false" in any case; "1"/"ja" and "0"/"nee"
                    // are accepted as well.
                    if (bool.TryParse(text, out boolValue)) return boolValue;
                    if (text == "1" || text.Equals("ja", StringComparison.OrdinalIgnoreCase)) return true;
                    if (text == "0" || text.Equals("nee", StringComparison.OrdinalIgnoreCase)) return false;
                    throw new FormatException("Ongeldige Boolean: " + text);

                case FieldValueType.NumberField:
                case FieldValueType.CurrencyField:
                    decimal decimalValue;
                    // The invariant parse runs first with thousands separators disallowed. "1.5"
                    // therefore reads as 1.5 on every machine, while "1,5" fails here and falls
                    // through to the current culture, where a comma-decimal culture reads it as
                    // 1.5.
                    if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out decimalValue) ||
                        decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimalValue))
                    {
                        return decimalValue;
                    }
                    throw new FormatException("Ongeldig getal: " + text);

                case FieldValueType.Int8sField:
                    // Integer types parse invariantly, and out-of-range input such as "300" for an
                    // unsigned 8-bit field throws OverflowException.
                    return sbyte.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case FieldValueType.Int8uField:
                    return byte.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case FieldValueType.Int16sField:
                    return short.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case FieldValueType.Int16uField:
                    return ushort.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case FieldValueType.Int32sField:
                    return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case FieldValueType.Int32uField:
                    return uint.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);

                case FieldValueType.DateField:
                    // The time part is dropped, so a date-time string still yields midnight of
                    // that day.
                    return ParseDateTime(text).Date;
                case FieldValueType.DateTimeField:
                    return ParseDateTime(text);

                case FieldValueType.TimeField:
                    DateTime timeValue;
                    // Unlike ParseDateTime, the invariant culture is tried before the current
                    // culture. A time-only string such as "14:30" yields a DateTime on the current
                    // date.
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out timeValue) ||
                        DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out timeValue))
                    {
                        return timeValue;
                    }
                    throw new FormatException("Ongeldige tijd: " + text);

                default:
                    return text;
            }
        }

        /// <summary>
        /// The exact year-month-day forms are tried first, so they read the same on every machine.
        /// Other text is tried in the current culture before the invariant one, so day/month order
        /// in ambiguous input follows the machine's culture.
        /// </summary>
        private static DateTime ParseDateTime(string text)
        {
            DateTime value;
            var exactFormats = new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss" };

            if (DateTime.TryParseExact(text, exactFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ||
                DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value) ||
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return value;
            }

            throw new FormatException("Ongeldige datum/tijd: " + text);
        }

        private static void SplitParameter(string expression,
            out string name, out string value)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // Splits at the first colon, so the value may itself contain colons: "Start:12:00"
            // gives name "Start" and value "12:00".
            int separator = expression.IndexOf(':');

            // A separator below 1 covers both a missing colon (-1) and a colon in first position
            // (0), which would leave no name.
            if (separator < 1)
            {
                throw new ArgumentException(
                    "Gebruik parameterformaat naam:waarde; ontvangen: " + expression);
            }

            name = expression.Substring(0, separator);

            // Removes one trailing backslash before the colon so the escaped form works as well:
            // "Klant\:42" gives name "Klant" and value "42".
            if (name.EndsWith("\\", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - 1);
            }

            name = name.Trim();
            // The value is kept exactly as given, without trimming, so leading or trailing spaces
            // reach the conversion step.
            value = expression.Substring(separator + 1);

            // Catches names that are empty only after trimming, such as " :x".
            if (name.Length == 0)
            {
                throw new ArgumentException("Parameter heeft geen naam: " + expression);
            }
        }

        private static ExportFormatType GetExportFormat(string value)
        {
            // A null value means pdf. Input is trimmed, stripped of leading dots and lowercased,
            // so ".PDF" selects PDF. The error message shows the value as it was given.
            switch ((value ?? "pdf").Trim().TrimStart('.').ToLowerInvariant())
            {
                case "pdf": return ExportFormatType.PortableDocFormat;
                case "doc": return ExportFormatType.WordForWindows;
                case "xls": return ExportFormatType.Excel;
                case "rtf": return ExportFormatType.RichText;
                case "htm":
                case "html": return ExportFormatType.HTML40;
                case "rpt": return ExportFormatType.CrystalReport;
                case "txt": return ExportFormatType.Text;
                case "csv": return ExportFormatType.CharacterSeparatedValues;
                default:
                    throw new ArgumentException(
                        "Onbekend exporttype '" + value +
                        "'. Geldig: pdf, doc, xls, rtf, htm, html, rpt, txt, csv.");
            }
        }

        /// <summary>
        /// File.Replace is used when the target exists, with no backup file because the third
        /// argument is null; otherwise the temporary file is simply moved into place.
        /// </summary>
        private static void ReplaceOutput(string temporaryFile, string outputFile)
        {
            if (File.Exists(outputFile))
            {
                File.Replace(temporaryFile, outputFile, null);
            }
            else
            {
                File.Move(temporaryFile, outputFile);
            }
        }

        private static bool Is(string value, params string[] alternatives)
        {
            return alternatives.Any(a => string.Equals(value, a, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Advances the caller's loop index so the consumed value is not parsed again as an option.
        /// </summary>
        private static string Next(string[] args, ref int index, string option)
        {
            index++;
            if (index >= args.Length)
            {
                throw new ArgumentException("Waarde ontbreekt na " + option + ".");
            }
            return args[index];
        }

        private static bool NamesEqual(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the inner-exception chain from the outermost exception inward, skipping blank
        /// messages and trimming the rest. Repeated messages are dropped, keeping the first
        /// occurrence, so an outer "X" wrapping an inner "X" yields just "X"; the remaining
        /// messages are joined with " --&gt; ".
        /// </summary>
        private static string FormatExceptionMessages(Exception ex)
        {
            var messages = new List<string>();
            while (ex != null)
            {
                if (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    messages.Add(ex.Message.Trim());
                }
                ex = ex.InnerException;
            }
            return string.Join(" --> ", messages.Distinct());
        }

        private static void TryDelete(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            {
                // Een wees-temp blijft in de outputmap staan, maar het proces mag niet blokkeren.
            }
        }

        /// <summary>
        /// Writes the message to standard error and returns the code, so call sites can write
        /// return Fail(...).
        /// </summary>
        private static int Fail(int exitCode, string message)
        {
            Console.Error.WriteLine(message);
            return exitCode;
        }

        private static void ShowHelp()
        {
            // The program name shown in the help is the file name of the first command-line
            // element.
            string command = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
            Console.WriteLine(command + " - zelfstandig Crystal Reports-exportprogramma");
            Console.WriteLine();
            Console.WriteLine("Gebruik:");
            Console.WriteLine("  " + command + " -F rapport.rpt -O uitvoer.pdf");
            Console.WriteLine("    [-H] [-S server] [-D database] [-U gebruiker] [-P wachtwoord]");
            Console.WriteLine("    [-E type] [-a naam:waarde] ...");
            Console.WriteLine();
            Console.WriteLine("  -H  SAP HANA-database (rapport moet HANA-verbinding bevatten)");
            Console.WriteLine("  -U  Databasegebruikersnaam");
            Console.WriteLine("  -P  Databasewachtwoord");
            Console.WriteLine("  -F  Crystal Reports-pad en bestandsnaam (verplicht)");
            Console.WriteLine("  -S  Databaseserver/instancenaam");
            Console.WriteLine("  -D  Databasenaam");
            Console.WriteLine("  -O  Uitvoerpad en bestandsnaam (verplicht)");
            Console.WriteLine("  -E  Exporttype: pdf, doc, xls, rtf, htm, html, rpt, txt, csv");
            Console.WriteLine("      Standaard: pdf");
            Console.WriteLine("  -a  Rapportparameter naam:waarde");
            Console.WriteLine("  -A  Zelfde als -a; opties zijn niet hoofdlettergevoelig");
            Console.WriteLine();
            Console.WriteLine("Ook bestaande notatie -a naam\\:waarde wordt geaccepteerd.");
            Console.WriteLine("Een bestaand uitvoerbestand wordt altijd overschreven.");
        }
    }
}
