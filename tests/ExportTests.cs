/*
 * End-to-end tests for the export program. Each test writes a report in the stub's text format
 * into a temporary folder and starts the built program as a child process. It then checks the exit
 * code, standard output and error, and the text file that the stub's ExportToDisk wrote. xUnit
 * makes a new instance for each test, so each test gets a fresh folder, and Dispose deletes it
 * with everything in it. The expected exit codes are 0 on success, 2 for a command line mistake, 3
 * for an absent report, 10 for a file the stub cannot load, 12 for a bad parameter and 13 for a
 * parameter left without a value.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace CRExport64.Tests
{
    // Runs the built CRExport64.exe under mono, as a Dutch user does, in a folder of its own.
    public sealed class ExportTests : IDisposable
    {
        /// <summary>
        /// Orders sits in the main report and Regels in subreport Regels, both on srv/db, so login
        /// checks cover subreport tables; the one parameter Klant makes any run without -a
        /// Klant:... end with exit 13.
        /// </summary>
        private const string Report =
            "table Orders srv db\n" +
            "parameter Klant StringField\n" +
            "subreport Regels\n" +
            "table Regels srv db\n";

        /// <summary>
        /// Single throws unless exactly one attribute with key CRExport64 is present, and then
        /// every test fails before starting a process.
        /// </summary>
        private static readonly string Exe = typeof(ExportTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CRExport64").Value;

        /// <summary>
        /// As an instance field initializer this runs once per test, giving each test its own
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("crexport64-").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private (int Code, string Out, string Err) Run(string report, params string[] args)
        {
            // The report is always written as r.rpt, so a run that names another file with -F
            // finds no report.
            File.WriteAllText(Path.Combine(folder, "r.rpt"), report);
            var start = new ProcessStartInfo("mono")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Mono takes its current culture from LC_ALL, so the program runs with Dutch culture
            // settings.
            start.Environment["LC_ALL"] = "nl_NL.UTF-8";
            start.ArgumentList.Add(Exe);
            foreach (string argument in args)
            {
                start.ArgumentList.Add(argument);
            }

            using Process process = Process.Start(start);
            // Standard error is drained asynchronously while standard output is read to the end,
            // so neither full pipe can block the child while the other is being read.
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }

        private string[] Written(string name)
        {
            return File.ReadAllLines(Path.Combine(folder, name));
        }

        private string[] Files()
        {
            // Only the file names are returned, sorted, so checks such as { "r.rpt", "uit.doc" }
            // do not depend on directory order and prove that no other file was left behind.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            var result = Run(Report, "--help");

            Assert.Equal(0, result.Code);
            Assert.Contains("Gebruik:", result.Out);
            Assert.Contains("-E  Exporttype", result.Out);
        }

        [Fact]
        public void ExportReplacesOutputInTheGivenType()
        {
            // A stale uit.doc already exists, so the test shows that the export overwrites it and
            // does not fail or write beside it.
            File.WriteAllText(Path.Combine(folder, "uit.doc"), "oud");

            var result = Run(Report, "-F", "r.rpt", "-O", "uit.doc", "-E", "doc", "-a", "Klant:Jansen");

            Assert.Equal(0, result.Code);
            Assert.Equal(Path.Combine(folder, "uit.doc"), result.Out.Trim());
            // The stub writes the format name on the first line, so "doc" is expected to map to
            // WordForWindows.
            Assert.Equal("WordForWindows", Written("uit.doc")[0]);
            Assert.Equal(new[] { "r.rpt", "uit.doc" }, Files());
        }

        /// <summary>
        /// Three rows: with -S, -U and -P, server, user and password are replaced and integrated
        /// security stays off. With only -D, the database changes and integrated security turns on.
        /// With no login option, the file's server and database are kept, and the stub prints the
        /// unset user and password as empty.
        /// </summary>
        [Theory]
        [InlineData("server=srv2 database=db user=sa password=pw integratedsecurity=False", "-S", "srv2", "-U", "sa", "-P", "pw")]
        [InlineData("server=srv database=db2 user= password= integratedsecurity=True", "-D", "db2")]
        [InlineData("server=srv database=db user= password= integratedsecurity=False")]
        public void LoginReachesEveryTable(string expected, params string[] login)
        {
            // Klant needs a value, or the run would end with 13 before any table line is written.
            var result = Run(Report, new[] { "-F", "r.rpt", "-O", "uit.pdf", "-a", "Klant:x" }.Concat(login).ToArray());

            Assert.Equal(0, result.Code);
            string[] written = Written("uit.pdf");
            Assert.Contains("table Orders " + expected, written);
            Assert.Contains("table Regels " + expected, written);
        }

        /// <summary>
        /// KLANT sets both Klant and the subreport's klant, so names match without regard to case.
        /// The value is split at the first colon only, so "Jansen: Zn" keeps its colon. Expected
        /// conversions include ja to True, 0 to False, and both 12.50 and the Dutch 1,5 to
        /// decimals.
        /// </summary>
        [Fact]
        public void ParametersAreSetByNameInEachReportAndConverted()
        {
            var result = Run(
                "parameter Klant StringField\nparameter Open BooleanField\nparameter Dicht BooleanField\n" +
                "parameter Bedrag CurrencyField\nparameter Getal Int8uField\nparameter Datum DateField\n" +
                "parameter Moment DateTimeField\nparameter Tijd TimeField\nparameter Prijs NumberField\nparameter Dag DateField\nsubreport Regels\nparameter klant StringField\n",
                "-F", "r.rpt", "-O", "uit.pdf", "-a", "KLANT:Jansen: Zn", "-A", "Open\\:ja", "-a", "Dicht:0",
                "-a", "Bedrag:12.50", "-a", "Getal:255", "-a", "Datum:2026-03-04 10:00:00",
                "-a", "Moment:2026-03-04T10:11:12", "-a", "Tijd:13:14:15", "-a", "Prijs:1,5", "-a", "Dag:04-03-2026");

            Assert.Equal(0, result.Code);
            string[] written = Written("uit.pdf");
            Assert.Contains("parameter Klant=Jansen: Zn (System.String)", written);
            Assert.Contains("parameter klant=Jansen: Zn (System.String)", written);
            Assert.Contains("parameter Open=True (System.Boolean)", written);
            Assert.Contains("parameter Dicht=False (System.Boolean)", written);
            Assert.Contains("parameter Bedrag=12.50 (System.Decimal)", written);
            Assert.Contains("parameter Getal=255 (System.Byte)", written);
            // The stub prints dates in invariant form, month first, so 03/04/2026 is 4 March. A
            // DateField drops the time given in the argument, and Dag's 04-03-2026 is read day
            // first.
            Assert.Contains("parameter Datum=03/04/2026 00:00:00 (System.DateTime)", written);
            Assert.Contains("parameter Moment=03/04/2026 10:11:12 (System.DateTime)", written);
            Assert.Contains("parameter Prijs=1.5 (System.Decimal)", written);
            Assert.Contains("parameter Dag=03/04/2026 00:00:00 (System.DateTime)", written);
            // A TimeField becomes a DateTime whose date part is not checked, only the 13:14:15
            // time.
            Assert.Contains(written, line => line.StartsWith("parameter Tijd=") && line.EndsWith(" 13:14:15 (System.DateTime)"));
        }

        /// <summary>
        /// The rows are an unknown option, -F without its value, only -O, only -F, a trailing -H,
        /// and the unknown export type jpg. In each case only r.rpt may remain.
        /// </summary>
        [Theory]
        [InlineData("-X")]
        [InlineData("-F")]
        [InlineData("-O", "uit.pdf")]
        [InlineData("-F", "r.rpt")]
        [InlineData("-F", "r.rpt", "-O", "uit.pdf", "-H")]
        [InlineData("-F", "r.rpt", "-O", "uit.pdf", "-E", "jpg")]
        public void CommandLineMistakeExitsWithTwo(params string[] args)
        {
            var result = Run(Report, args);

            Assert.Equal(2, result.Code);
            Assert.StartsWith("Commandlinefout: ", result.Err);
            Assert.Equal(new[] { "r.rpt" }, Files());
        }

        [Fact]
        public void MissingReportExitsWithThree()
        {
            Assert.Equal(3, Run(Report, "-F", "weg.rpt", "-O", "uit.pdf").Code);
        }

        [Fact]
        public void FileThatIsNoReportExitsWithTen()
        {
            // "geen rapport" matches no stub item, so Load throws and the program is expected to
            // exit with 10.
            Assert.Equal(10, Run("geen rapport\n", "-F", "r.rpt", "-O", "uit.pdf").Code);
        }

        /// <summary>
        /// The rows are an unknown name, a value with no colon, a word that is not a boolean, a
        /// non-number, 256 (one past the 255 an Int8uField takes) and a non-date.
        /// </summary>
        [Theory]
        [InlineData("Onbekend:1")]
        [InlineData("Klant")]
        [InlineData("Open:misschien")]
        [InlineData("Bedrag:veel")]
        [InlineData("Getal:256")]
        [InlineData("Datum:gisteren")]
        public void ParameterErrorExitsWithTwelve(string parameter)
        {
            var result = Run(
                "parameter Klant StringField\nparameter Open BooleanField\nparameter Bedrag NumberField\n" +
                "parameter Getal Int8uField\nparameter Datum DateField\n",
                "-F", "r.rpt", "-O", "uit.pdf", "-a", parameter);

            Assert.Equal(12, result.Code);
            Assert.StartsWith("Parameterfout: ", result.Err);
        }

        [Fact]
        public void MissingParameterValueExitsWithThirteenAndLeavesNoFile()
        {
            // Without -a, Klant has no value, and the stub's Describe throws before
            // File.WriteAllLines, so no uit.pdf may appear.
            var result = Run(Report, "-F", "r.rpt", "-O", "uit.pdf");

            Assert.Equal(13, result.Code);
            Assert.Contains("Klant", result.Err);
            Assert.Equal(new[] { "r.rpt" }, Files());
        }
    }
}
