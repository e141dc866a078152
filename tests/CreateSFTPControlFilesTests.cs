/*
 * Each test builds a fresh SQLite schema with the sqlite3 tool in its own temporary folder, runs
 * the built program against it, and checks the exit code, the console text and the control files
 * left in the out subfolder. xUnit creates a new instance for each test, so the constructor and
 * Dispose give every test an empty tree and delete it afterwards. MakeDatabase always writes
 * schema.db, so each test calls it once.
 */
using System.Diagnostics;
using Xunit;

// Runs the built program under mono as the scheduler does, on an SQLite database standing in for the
// schema. Exit codes are the low 8 bits of the return codes: 40 is 9000, 41 is 9001, 215 is -9001,
// 214 is -9002.
public class CreateSFTPControlFilesTests : IDisposable {
    /// <summary>
    /// Climbs four levels from the test output directory to the program's Debug net48 build output,
    /// so that build must exist first.
    /// </summary>
    private static readonly string binDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "..", "..", "..", "..", "src", "bin", "Debug", "net48"));
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string output;

    public CreateSFTPControlFilesTests() {
        output = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
    }

    public void Dispose() {
        Directory.Delete(folder, true);
    }

    private string MakeDatabase(string sql) {
        string path = Path.Combine(folder, "schema.db");
        Run("sqlite3", path, sql);
        return path;
    }

    private string SchemaWithEveryKind() {
        return MakeDatabase("CREATE TABLE AG_ACCOUNT (CAL_STARTDATE, MEMBER_TECH_KEY, NAME, AMOUNT);" +
                            "CREATE TABLE EXT_EPSD_IMPORT_MEMBER_REL (PARENT, CHILD);" +
                            "CREATE TABLE PKB_ACTUAL_SALES (TRANS_TYPE, AMOUNT);" +
                            "CREATE TABLE OTHER (ID);");
    }

    /// <summary>
    /// Reads all of standard output before WaitForExit, so a full pipe cannot stall the child;
    /// standard error is not captured. MONO_IOMAP is set for sqlite3 as well as mono.
    /// </summary>
    private static (int Code, string Text) Run(string program, params string[] args) {
        ProcessStartInfo start = new ProcessStartInfo(program, args) { RedirectStandardOutput = true };
        start.Environment["MONO_IOMAP"] = "all";
        using Process process = Process.Start(start)!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, text);
    }

    private (int Code, string Text) RunProgram(params string[] args) {
        return Run("mono", [Path.Combine(binDirectory, "CreateSFTPControlFiles.exe"), .. args]);
    }

    private string[] Written() {
        // Sorted so comparisons do not depend on directory enumeration order.
        return Directory.GetFiles(output).Select(Path.GetFileName).Order().ToArray()!;
    }

    [Fact]
    public void StructureWritesAControlFileForEachStructureTable() {
        // Of the four tables, only AG_ACCOUNT and EXT_EPSD_IMPORT_MEMBER_REL are expected as
        // structure tables; the capitalised type still succeeds.
        var (code, text) = RunProgram("EPBATCH", SchemaWithEveryKind(), output, "Structure");

        Assert.Equal(40, code);
        Assert.Contains("Number of structure table SQLLDR control files written: 2", text);
        Assert.Equal(["AG_ACCOUNT.ctl", "EXT_EPSD_IMPORT_MEMBER_REL.ctl"], Written());
        string template = File.ReadAllText(Path.Combine(binDirectory, "SFTPControlTemplate.ctl"));
        // MEMBER_TECH_KEY is left out, CAL_STARTDATE gains a date mask, and columns are indented
        // three spaces and joined by a comma and newline; the template gets the table name and
        // this list, plus a final newline.
        string columns = "   CAL_STARTDATE DATE \"MM-DD-YYYY\",\n   NAME,\n   AMOUNT";
        Assert.Equal(string.Format(template, "AG_ACCOUNT", columns) + "\n",
                     File.ReadAllText(Path.Combine(output, "AG_ACCOUNT.ctl")));
    }

    [Fact]
    public void ActualsWritesOnlyTheActualsTablesWithoutTheImportColumns() {
        var (code, _) = RunProgram("EPBATCH", SchemaWithEveryKind(), output, "actuals");

        Assert.Equal(40, code);
        Assert.Equal(["PKB_ACTUAL_SALES.ctl"], Written());
        string file = File.ReadAllText(Path.Combine(output, "PKB_ACTUAL_SALES.ctl"));
        // TRANS_TYPE is dropped, so AMOUNT is the only column.
        Assert.Contains("(\n   AMOUNT\n)", file);
        Assert.DoesNotContain("TRANS_TYPE", file);
    }

    [Fact]
    public void NoEligibleTablesIsReportedApartAndWritesNothing() {
        var (code, text) = RunProgram("EPBATCH", MakeDatabase("CREATE TABLE OTHER (ID);"), output, "actuals");

        Assert.Equal(41, code);
        Assert.Contains("No eligible actuals tables found to create SQLLDR control files for.", text);
        Assert.Empty(Written());
    }

    [Fact]
    public void WrongUseIsReportedAndWritesNothing() {
        string database = SchemaWithEveryKind();
        string missing = Path.Combine(folder, "missing.db");

        // Three arguments give 214, that is -9002, and only the usage line.
        Assert.Equal((214, "Usage: [user] [data source] [output path] [structure/actuals]\n"),
                     RunProgram("EPBATCH", database, output));
        Assert.Equal((215, "Type must be 'structure' or 'actuals'\nCreate SQLLDR control file failed\n"),
                     RunProgram("EPBATCH", database, output, "both"));
        // An unknown user fails in the password lookup, whose message quotes the name.
        var (code, text) = RunProgram("NOBODY", database, output, "structure");
        Assert.Equal(215, code);
        Assert.Contains("'NOBODY'", text);
        Assert.EndsWith("Create SQLLDR control file failed\n", text);
        (code, text) = RunProgram("EPBATCH", missing, output, "structure");
        Assert.Equal(215, code);
        Assert.EndsWith("Create SQLLDR control file failed\n", text);
        // The connection opens with FailIfMissing, so a missing database is not created.
        Assert.False(File.Exists(missing));
        Assert.Empty(Written());
    }
}
