/*
 * Drives the Application form end to end through its private controls, against a SQL Server
 * process started by SqlServerStandIn, which one xunit class fixture shares across every test of
 * ApplicationTests. Each test runs in a fresh ApplicationTests instance, so each gets its own
 * import and export folders under the temp path and a database name no other test uses. Tests set
 * text boxes and check boxes through reflection and press buttons with PerformClick. They then
 * read the log box, the export folder and the database, which they reach over a separate
 * SqlConnection. Most tests must connect, initialize the missing database and connect again before
 * processing, and InitializeAndConnect does those steps in that order.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DisturbanceLibraryLoaderAndSynchronizationApplication.Tests
{
    /// <summary>
    /// Runs the SQL Server stand-in of stubs/sqlserver on a free port with a temporary data folder.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        private readonly Process m_process;

        public SqlServerStandIn()
        {
            // Walks up from the test binaries' folder until it reaches one that holds a stubs
            // folder, because the server script sits under that folder.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

            string script = Path.Combine(root, "stubs", "sqlserver", "tds_server.py");
            string dataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The script gets port 0 (a free port, per the class summary), the sa login with the
            // same password that the tests and Query use, and a data folder path named by a new
            // GUID.
            m_process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" 0 sa Stand-in1 \"{dataFolder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the script prints its first line, so the fixture waits for it;
            // the last space-separated word of that line becomes the address the tests connect to.
            Server = m_process.StandardOutput.ReadLine().Split(' ').Last();

            // Mono leaves the separator off the base folder of xunit's AppDomain, and the form reads
            // "<base folder>Schema.sql".
            string schema = AppDomain.CurrentDomain.BaseDirectory + "Schema.sql";
            // With a base folder of /out/bin and no trailing separator, schema is
            // /out/binSchema.sql, and /out/bin/Schema.sql is copied there; when the separator is
            // present, both paths are the same file, it exists, and nothing is copied.
            if (!File.Exists(schema))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"), schema);
        }

        public string Server { get; }

        public void Dispose() => m_process.Kill();
    }

    public sealed class ApplicationTests : IClassFixture<SqlServerStandIn>, IDisposable
    {
        /// <summary>
        /// Two five-field metadata lines come before the waveform-data header, so each imported
        /// copy yields two tags: DeviceName, and NominalVoltage with value 138 and unit kV; the
        /// sample lines after the header are never read as metadata.
        /// </summary>
        private const string PQDSText = "DeviceName,Relay 1,,A,device\nNominalVoltage,138,kV,N,nominal\nwaveform-data,VA\n0,1.5\n1,2.5\n";

        private readonly SqlServerStandIn m_server;
        private readonly string m_import;
        private readonly string m_export;
        /// <summary>
        /// The N format gives 32 hex digits without hyphens, so every test's first connect finds
        /// its own database missing.
        /// </summary>
        private readonly string m_database = "Catalog" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Not readonly, because CloseSavesTheSettingsThatTheNextStartShows replaces it with a
        /// second form, and Dispose then disposes that one.
        /// </summary>
        private Application m_form;

        public ApplicationTests(SqlServerStandIn server)
        {
            m_server = server;
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            m_import = Directory.CreateDirectory(Path.Combine(folder, "import")).FullName;
            m_export = Directory.CreateDirectory(Path.Combine(folder, "export")).FullName;

            m_form = new Application();
            m_form.Show();
            // Unchecked, the form logs in with the sa credentials set below; the last test shows
            // that the server refuses the current-user login.
            Field<CheckBox>("useCurrentUserCheckbox").Checked = false;
            Field<TextBox>("serverText").Text = server.Server;
            Field<TextBox>("databaseText").Text = m_database;
            Field<TextBox>("credentialText").Text = "sa";
            Field<TextBox>("passwordText").Text = "Stand-in1";
            Field<TextBox>("importFolderText").Text = m_import;
            Field<TextBox>("exportFolderText").Text = m_export;
        }

        public void Dispose() => m_form.Dispose();

        /// <summary>
        /// Reads a private instance field of the form by its control name; if a control is renamed,
        /// GetField returns null and the test fails with a NullReferenceException.
        /// </summary>
        private T Field<T>(string name) => (T)typeof(Application).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_form);

        private string Log => Field<RichTextBox>("infoTextBox").Text;

        /// <summary>
        /// Assertions made right after a click rely on the handler having written its log lines and
        /// changed the controls before PerformClick returns.
        /// </summary>
        private void Click(string button) => Field<Button>(button).PerformClick();

        private void InitializeAndConnect()
        {
            // The initialize button appears only after a connect reports the database missing, and
            // only the connect after initializing logs the OK line.
            Click("connectButton");
            Click("initializeDBButton");
            Click("connectButton");
            Assert.Contains("Database Connection OK...", Log);
        }

        private void WriteImport(string relativePath, string text)
        {
            string path = Path.Combine(m_import, relativePath);
            // Creates any missing subfolders first, so nested paths such as sub/b.csv can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Splitting the log on newlines and matching a prefix lets a test count one kind of
        /// message exactly, where Contains would also pass on duplicates.
        /// </summary>
        private string[] Lines(string start) => Log.Split('\n').Where(line => line.StartsWith(start)).ToArray();

        /// <summary>
        /// ExecuteScalar returns the first column of the first row; callers pass counts through
        /// Convert.ToInt64 so that the check does not depend on which integer type the driver
        /// returns.
        /// </summary>
        private object Query(string sql)
        {
            using SqlConnection connection = new SqlConnection($"Data Source={m_server.Server};database={m_database};User ID=sa;Password=Stand-in1");
            connection.Open();
            using SqlCommand command = new SqlCommand(sql, connection);
            return command.ExecuteScalar();
        }

        [Fact]
        public void CloseSavesTheSettingsThatTheNextStartShows()
        {
            // The password was typed in the constructor; its plain text must not reach the config
            // file, while the login name is stored there as a quoted value.
            Field<TextBox>("credentialText").Text = "operator";
            Field<CheckBox>("useCurrentUserCheckbox").Checked = true;
            m_form.Close();
            string config = File.ReadAllText(typeof(Application).Assembly.Location + ".config");
            Assert.Contains("\"operator\"", config);
            Assert.DoesNotContain("Stand-in1", config);

            // This form is never shown, so its constructor alone must restore every setting,
            // including a password whose plain text the config file does not hold.
            m_form = new Application();
            Assert.Equal(m_server.Server, Field<TextBox>("serverText").Text);
            Assert.Equal(m_database, Field<TextBox>("databaseText").Text);
            Assert.Equal("operator", Field<TextBox>("credentialText").Text);
            Assert.Equal("Stand-in1", Field<TextBox>("passwordText").Text);
            Assert.True(Field<CheckBox>("useCurrentUserCheckbox").Checked);
            Assert.Equal(m_import, Field<TextBox>("importFolderText").Text);
            Assert.Equal(m_export, Field<TextBox>("exportFolderText").Text);
        }

        [Fact]
        public void ConnectLocksTheFieldsAndDisconnectUnlocksThem()
        {
            InitializeAndConnect();
            Assert.False(Field<TextBox>("serverText").Enabled);
            Assert.False(Field<TextBox>("passwordText").Enabled);
            Assert.True(Field<Button>("processButton").Enabled);

            // A second click disconnects: the button's label goes back to Connect, the fields
            // unlock and processing is disabled.
            Click("connectButton");
            Assert.Equal("Connect", Field<Button>("connectButton").Text);
            Assert.True(Field<TextBox>("serverText").Enabled);
            Assert.True(Field<TextBox>("passwordText").Enabled);
            Assert.False(Field<Button>("processButton").Enabled);
        }

        [Fact]
        public void ConnectWithAWrongPasswordFails()
        {
            // The form's prefix must be followed by the server's login error word for word, and
            // processing must stay disabled.
            Field<TextBox>("passwordText").Text = "wrong";
            Click("connectButton");
            Assert.Contains("SQL server connection failed: Login failed for user 'sa'.", Log);
            Assert.False(Field<Button>("processButton").Enabled);
        }

        [Fact]
        public void InitializeCreatesTheMissingDatabase()
        {
            // With a new database name, the connect logs that the database is missing and shows
            // the initialize button.
            Click("connectButton");
            Assert.Contains("Database does not exist, run Initialize script...", Log);
            Assert.True(Field<Button>("initializeDBButton").Visible);

            Click("initializeDBButton");
            Assert.Contains("Database initialization completed successfully...", Log);
            Assert.False(Field<Button>("initializeDBButton").Visible);

            Click("connectButton");
            Assert.Contains("Database Connection OK...", Log);
            // A count of zero shows that initializing created an empty File table.
            Assert.Equal(0L, Convert.ToInt64(Query("SELECT COUNT(*) FROM [File]")));
        }

        [Fact]
        public void EditingTheDatabaseNameHidesInitializeAndEnablesConnect()
        {
            // After that connect, Connect stays disabled until the database name is edited; the
            // edit also hides the initialize button.
            Click("connectButton");
            Assert.True(Field<Button>("initializeDBButton").Visible);
            Assert.False(Field<Button>("connectButton").Enabled);

            Field<TextBox>("databaseText").Text = "Other";
            Assert.False(Field<Button>("initializeDBButton").Visible);
            Assert.True(Field<Button>("connectButton").Enabled);
        }

        [Fact]
        public void FolderCountsTheCsvFilesBeneathAndFlagsABadPath()
        {
            WriteImport("a.csv", PQDSText);
            WriteImport(Path.Combine("sub", "b.csv"), PQDSText);
            WriteImport("notes.txt", "");
            InitializeAndConnect();
            // Clearing and then restoring the text makes it really change, so the form's reaction
            // to the folder text runs again after connecting; setting the same text raises no
            // TextChanged.
            Field<TextBox>("importFolderText").Text = "";
            Field<TextBox>("importFolderText").Text = m_import;
            // a.csv and sub/b.csv count and notes.txt does not, so the count reaches into
            // subfolders, includes only .csv files, and comes to 2.
            Assert.Equal("2 files", Field<Label>("importCount").Text);

            // A folder that does not exist shows Bad folder path and disables processing, even
            // while connected.
            Field<TextBox>("importFolderText").Text = Path.Combine(m_import, "missing");
            Assert.Equal("Bad folder path", Field<Label>("importCount").Text);
            Assert.False(Field<Button>("processButton").Enabled);
        }

        [Fact]
        public void ProcessImportsNewAndChangedFilesAndReportsANonPQDSFileAlone()
        {
            WriteImport("a.csv", PQDSText);
            WriteImport(Path.Combine("sub", "b.csv"), PQDSText);
            // plain.csv has no waveform-data line, so PQDSFile.ReadFromFile throws; the form must
            // report that file alone and still import the others.
            WriteImport("plain.csv", "x,y\n1,2\n");
            InitializeAndConnect();

            Click("processButton");
            Assert.Equal(File.ReadAllText(Path.Combine(m_import, "sub", "b.csv")), File.ReadAllText(Path.Combine(m_export, "DataFiles", "sub", "b.csv")));
            Assert.True(File.Exists(Path.Combine(m_export, "DataFiles", "a.csv")));
            // Each failure line is cut after its first "..." because exception text follows it,
            // and exactly one such line, for plain.csv, must remain.
            Assert.Equal(new[] { $"Import process failed for {Path.Combine(m_import, "plain.csv")}..." }, Lines("Import process failed").Select(line => line.Substring(0, line.IndexOf("...") + 3)));
            // Two files carrying the same two tag names give 2 shared AdditionalField rows and 2 ×
            // 2 = 4 AdditionalFieldValue rows.
            Assert.Equal(2L, Convert.ToInt64(Query("SELECT COUNT(*) FROM AdditionalField")));
            Assert.Equal(4L, Convert.ToInt64(Query("SELECT COUNT(*) FROM AdditionalFieldValue")));
            Assert.Equal("kV", Query("SELECT Units FROM AdditionalFieldValue v JOIN [File] f ON f.ID = v.FileID WHERE f.Name = 'b.csv' AND v.Value = '138'"));

            // Changing 138 to 69 alters only b.csv, so the next run must re-import it, overwrite
            // its exported copy and replace its stored value, while a.csv is reported as skipped.
            WriteImport(Path.Combine("sub", "b.csv"), PQDSText.Replace("138", "69"));
            Click("clearButton");
            Click("processButton");
            // plain.csv must not appear among the skipped lines; a.csv must be the only one.
            Assert.Equal(new[] { $"Import process skipped for {Path.Combine(m_import, "a.csv")}, no change detected..." }, Lines("Import process skipped for"));
            Assert.Contains($"Import process completed for {Path.Combine(m_import, "sub", "b.csv")}...", Log);
            Assert.Contains("69", File.ReadAllText(Path.Combine(m_export, "DataFiles", "sub", "b.csv")));
            Assert.Equal("69", Query("SELECT Value FROM AdditionalFieldValue v JOIN [File] f ON f.ID = v.FileID WHERE f.Name = 'b.csv' AND v.Units = 'kV'"));

            Click("clearButton");
            Click("processButton");
            // Nothing changed since the last run, so both PQDS files are skipped and plain.csv is
            // again not among them, which makes two lines.
            Assert.Equal(2, Lines("Import process skipped for").Length);
        }

        [Fact]
        public void ProcessPrunesRemovedFilesWithTheirRecordsAndEmptyFolders()
        {
            WriteImport("a.csv", PQDSText);
            WriteImport(Path.Combine("deep", "er", "est", "gone.csv"), PQDSText);
            // Trailing separators on both folders check that export paths and pruning still work
            // when the folder text ends with a separator.
            Field<TextBox>("importFolderText").Text = m_import + Path.DirectorySeparatorChar;
            Field<TextBox>("exportFolderText").Text = m_export + Path.DirectorySeparatorChar;
            InitializeAndConnect();
            Click("processButton");
            Assert.True(File.Exists(Path.Combine(m_export, "DataFiles", "deep", "er", "est", "gone.csv")));

            // Deleting the whole import branch must remove gone.csv's exported copy, every folder
            // under DataFiles down from deep, its File row and its two tag values, which leaves
            // a.csv's 2 values.
            Directory.Delete(Path.Combine(m_import, "deep"), true);
            Click("processButton");
            Assert.DoesNotContain("Export process failed", Log);
            Assert.False(Directory.Exists(Path.Combine(m_export, "DataFiles", "deep")));
            Assert.True(File.Exists(Path.Combine(m_export, "DataFiles", "a.csv")));
            Assert.Equal(0L, Convert.ToInt64(Query("SELECT COUNT(*) FROM [File] WHERE Name = 'gone.csv'")));
            Assert.Equal(2L, Convert.ToInt64(Query("SELECT COUNT(*) FROM AdditionalFieldValue")));
            // Processing must leave the source file unchanged.
            Assert.Equal(PQDSText, File.ReadAllText(Path.Combine(m_import, "a.csv")));
        }

        [Fact]
        public void ProcessPrunesAndZipsOnlyWhileTheirBoxesAreChecked()
        {
            WriteImport("a.csv", PQDSText);
            // With both boxes cleared, a deleted import file keeps its exported copy and no zip is
            // written.
            Field<CheckBox>("pruneDBCheckBox").Checked = false;
            Field<CheckBox>("allZipCheck").Checked = false;
            InitializeAndConnect();
            Click("processButton");

            File.Delete(Path.Combine(m_import, "a.csv"));
            Click("processButton");
            Assert.True(File.Exists(Path.Combine(m_export, "DataFiles", "a.csv")));
            Assert.False(File.Exists(Path.Combine(m_export, "PrepositionedZipFiles", "allfiles.zip")));
        }

        [Fact]
        public void ProcessZipsTheDataFilesAndRecordsTheZip()
        {
            WriteImport("a.csv", PQDSText);
            WriteImport(Path.Combine("sub", "b.csv"), PQDSText);
            InitializeAndConnect();
            Click("processButton");
            Click("processButton");

            Assert.Contains("Zip process created allfiles.zip...", Log);
            // Entry names are converted to forward slashes and limited to .csv, so folder entries
            // and the zip's separator do not matter; sub/b.csv shows that the zip keeps the
            // relative layout.
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(m_export, "PrepositionedZipFiles", "allfiles.zip")))
                Assert.Equal(new[] { "a.csv", "sub/b.csv" }, zip.Entries.Select(entry => entry.FullName.Replace('\\', '/')).Where(name => name.EndsWith(".csv")).OrderBy(name => name));
            // The zip gets its own File row, flagged as a prepositioned zip and as processed.
            Assert.Equal(1L, Convert.ToInt64(Query("SELECT COUNT(*) FROM [File] WHERE Name = 'allfiles.zip' AND PrepositionedZip = 1 AND Processed = 1")));
        }

        [Fact]
        public void ClearEmptiesTheLog()
        {
            // Even a failed connect writes at least one log line, which Clear must remove.
            Click("connectButton");
            Assert.NotEmpty(Log);
            Click("clearButton");
            Assert.Empty(Log);
        }

        [Fact]
        public void UseCurrentUserLocksTheCredentialsAndTheServerRefusesIt()
        {
            // Checking the box disables both credential fields; the server refuses the
            // current-user login, and only the message prefix is checked.
            Field<CheckBox>("useCurrentUserCheckbox").Checked = true;
            Assert.False(Field<TextBox>("credentialText").Enabled);
            Assert.False(Field<TextBox>("passwordText").Enabled);

            Click("connectButton");
            Assert.Contains("SQL server connection failed: ", Log);
        }
    }
}
