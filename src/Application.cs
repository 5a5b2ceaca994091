/*
 * Runs a Windows Forms tool that connects to a SQL Server database and imports PQDS .csv files
 * from an import folder into it. Each imported file is mirrored into a DataFiles folder under the
 * export folder, and the tool can build a zip of that mirror. Connection and folder settings are
 * loaded from the executable's config file at start and written back when the form closes, with
 * the password encrypted for the current user. Connect tests the server through master and offers
 * Initialize to run Schema.sql when the named database is missing. Process then imports changed
 * files, optionally prunes copies whose source is gone, and optionally rebuilds the zip, with File
 * rows recording what was imported and progress going to the log box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.PQDS;
using Gemstone.IO.Checksums;
using System.IO.Compression;

namespace DisturbanceLibraryLoaderAndSynchronizationApplication
{
    /// <summary>
    /// All UI state lives in the controls: connectButton's caption serves as the connected flag,
    /// the count labels' text marks folder validity, and the helper methods read those captions
    /// back.
    /// </summary>
    public class Application : Form
    {
        #region Constructors

        /// <summary>
        /// Loads saved settings into the controls; any exception is logged and stops loading the
        /// settings that come after it.
        /// </summary>
        public Application()
        {
            try
            {
                // Settings come from the config file of the program's own executable.
                Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(Application).Assembly.Location);
                // Controls must exist before their Text is set below; setting the folder texts
                // also fires their TextChanged handlers, so the file counts are filled in during
                // construction.
                InitializeComponent();
                serverText.Text = config.AppSettings.Settings["Server"]?.Value ?? "";
                databaseText.Text = config.AppSettings.Settings["Database"]?.Value ?? "";
                credentialText.Text = config.AppSettings.Settings["Credential"]?.Value ?? "";
                // The password is kept encrypted for the current user, never as plain text.
                string protectedPassword = config.AppSettings.Settings["ProtectedPassword"]?.Value;
                // A missing key leaves the box empty; a stored value can only be decrypted by the
                // Windows user that saved it, and a failure here skips the settings that follow.
                passwordText.Text = protectedPassword == null ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser));
                // Only the exact string "True" checks the box; a missing key counts as "False".
                useCurrentUserCheckbox.Checked = (config.AppSettings.Settings["UseIntegratedSecurity"]?.Value ?? "False") == "True";
                importFolderText.Text = config.AppSettings.Settings["ImportFolder"]?.Value ?? "";
                exportFolderText.Text = config.AppSettings.Settings["ExportFolder"]?.Value ?? "";
            }
            catch (Exception exception)
            {
                AppendTextBox("Application failure: " + exception.Message);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs on FormClosed and rewrites the config from the controls' current values.
        /// </summary>
        private void Application_Close(object sender, EventArgs e)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(Application).Assembly.Location);
                // Clearing first keeps Add from failing on keys that already exist, and it also
                // drops any other appSettings keys the file held.
                config.AppSettings.Settings.Clear();
                config.AppSettings.Settings.Add("Server", serverText.Text);
                config.AppSettings.Settings.Add("Database", databaseText.Text);
                config.AppSettings.Settings.Add("Credential", credentialText.Text);
                // The password is always encrypted with the current-user scope, even when empty,
                // so only that user can read it back in the constructor.
                config.AppSettings.Settings.Add("ProtectedPassword", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(passwordText.Text), null, DataProtectionScope.CurrentUser)));
                config.AppSettings.Settings.Add("ImportFolder", importFolderText.Text);
                config.AppSettings.Settings.Add("ExportFolder", exportFolderText.Text);
                config.AppSettings.Settings.Add("UseIntegratedSecurity", useCurrentUserCheckbox.Checked ? "True" : "False");
                config.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception exception)
            {
                AppendTextBox("Application failure: " + exception.Message);
            }
        }

        /// <summary>
        /// Creates the database by running Schema.sql against master, then hides itself and
        /// re-enables Connect whether or not the script succeeded.
        /// </summary>
        private void initializeButton_Click(object sender, EventArgs e)
        {
            AppendTextBox("Initializing Database...");
            initializeDBButton.Enabled = false;
            // The script's [DatabaseName] placeholder becomes the bracket-quoted name with each
            // ']' doubled, so "my]db" becomes "[my]]db]". Schema.sql must sit in the executable's
            // folder, and reading it happens outside the try block below.
            string script = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Schema.sql").Replace("[DatabaseName]", "[" + databaseText.Text.Replace("]", "]]") + "]");

            using TextReader reader = new StringReader(script);
            using AdoDataConnection connection = new AdoDataConnection(GetConnectionString(true), DataProvider);

            try
            {
                // The whole script is read from the reader and run on the master connection.
                connection.ExecuteScript(reader);
                AppendTextBox("Database initialization completed successfully...");
            }
            catch (Exception exception)
            {
                AppendTextBox("Database initialization failed: " + exception.Message);
            }
            initializeDBButton.Enabled = true;
            initializeDBButton.Visible = false;
            connectButton.Enabled = true;
        }

        /// <summary>
        /// Toggles on the button caption, not on a held connection: both test connections are
        /// disposed before the method returns, so "Disconnect" only unlocks the settings fields
        /// again.
        /// </summary>
        private void connectButton_Click(object sender, EventArgs e)
        {
            if (connectButton.Text == "Disconnect")
            {
                connectButton.Text = "Connect";
                serverText.Enabled = true;
                databaseText.Enabled = true;
                credentialText.Enabled = CredentialTextEnabled();
                passwordText.Enabled = PasswordTextEnabled();
                processButton.Enabled = ProcessButtonEnabled();
            }
            else
            {
                connectButton.Enabled = false;
                AppendTextBox("Establishing Database Connection ...");

                using (SqlConnection serverConnection = new SqlConnection(GetConnectionString(true)))
                {
                    try
                    {
                        // Connecting to master first separates a bad server or login from a
                        // missing database.
                        serverConnection.Open();
                        AppendTextBox("SQL server Connection OK...");

                        DataTable databases = serverConnection.GetSchema("Databases");
                        // Looks for an exact, case-sensitive match of the typed name among the
                        // server's databases; no match leads to the Initialize path.
                        DataRow databaseRow = databases.Select().FirstOrDefault(row => row["database_name"].ToString() == databaseText.Text);

                        if (databaseRow != null)
                        {
                            // A second connection, opened on the target database itself, confirms
                            // the login can use it before the fields are locked and Process can be
                            // enabled.
                            using (SqlConnection databaseConnection = new SqlConnection(GetConnectionString(false)))
                            {
                                try
                                {
                                    databaseConnection.Open();
                                    AppendTextBox("Database Connection OK...");
                                    connectButton.Text = "Disconnect";
                                    serverText.Enabled = false;
                                    databaseText.Enabled = false;
                                    credentialText.Enabled = CredentialTextEnabled();
                                    passwordText.Enabled = PasswordTextEnabled();
                                    processButton.Enabled = ProcessButtonEnabled();
                                }
                                catch (Exception exception)
                                {
                                    AppendTextBox("Database connection failed: " + exception.Message);
                                }
                            }
                        }
                        else
                        {
                            // Returning here skips the re-enable at the end, so Connect stays
                            // disabled until the Initialize click or an edit of the connection
                            // settings turns it back on.
                            AppendTextBox("Database does not exist, run Initialize script...");
                            initializeDBButton.Visible = true;
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        AppendTextBox("SQL server connection failed: " + exception.Message);
                    }
                }
            }
            connectButton.Enabled = true;
        }

        private void importFolderButton_Click(object sender, EventArgs e)
        {
            // Both folder buttons share one dialog; Cancel leaves the text unchanged, while an
            // accepted path fires the text box's TextChanged handler and recounts.
            DialogResult pathResult = folderBrowserDialog.ShowDialog();
            if (pathResult == DialogResult.OK)
            {
                importFolderText.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void exportFolderButton_Click(object sender, EventArgs e)
        {
            DialogResult pathResult = folderBrowserDialog.ShowDialog();
            if (pathResult == DialogResult.OK)
            {
                exportFolderText.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Any change to the connection settings makes an earlier "database does not exist" result
        /// stale, so Initialize is hidden and Connect is enabled again.
        /// </summary>
        private void serverText_TextChanged(object sender, EventArgs e)
        {
            initializeDBButton.Visible = false;
            connectButton.Enabled = true;
        }

        private void databaseText_TextChanged(object sender, EventArgs e)
        {
            initializeDBButton.Visible = false;
            connectButton.Enabled = true;
        }

        private void credentialText_TextChanged(object sender, EventArgs e)
        {
            initializeDBButton.Visible = false;
            connectButton.Enabled = true;
        }

        private void passwordText_TextChanged(object sender, EventArgs e)
        {
            initializeDBButton.Visible = false;
            connectButton.Enabled = true;
        }

        /// <summary>
        /// An empty path leaves the previous count label as it is, but Process is re-evaluated
        /// either way.
        /// </summary>
        private void importFolderText_TextChanged(object sender, EventArgs e)
        {
            if (importFolderText.Text != string.Empty)
            {
                try
                {
                    // Counts .csv files in all subfolders; any exception, such as a missing or
                    // inaccessible folder, shows "Bad folder path", which ProcessButtonEnabled
                    // reads back to keep Process disabled.
                    string[] files = Directory.GetFiles(importFolderText.Text, "*.csv", new EnumerationOptions() { RecurseSubdirectories = true });
                    importCount.Text = $"{files.Count()} files";
                }
                catch(Exception)
                {
                    importCount.Text = "Bad folder path";
                }
            }
            processButton.Enabled = ProcessButtonEnabled();
        }

        private void exportFolderText_TextChanged(object sender, EventArgs e)
        {
            if (exportFolderText.Text != string.Empty)
            {
                try
                {
                    // The export folder is counted the same way, so its DataFiles copies are
                    // included in the total.
                    string[] files = Directory.GetFiles(exportFolderText.Text, "*.csv", new EnumerationOptions() { RecurseSubdirectories = true });
                    exportCount.Text = $"{files.Count()} files";
                }
                catch(Exception)
                {
                    exportCount.Text = "Bad folder path";
                }
            }
            processButton.Enabled = ProcessButtonEnabled();
        }

        private void processButton_Click(object sender, EventArgs e)
        {
            // Order matters: import first, then prune files no longer imported, then zip what
            // remains in the export folder. Pruning and the zip each run only while checked.
            ProcessImportFolder();
            if (pruneDBCheckBox.Checked)
                ProcessExportFolder();
            if (allZipCheck.Checked)
                PrepositionZipFiles();
        }

        private void clearButton_Click(object sender, EventArgs e)
        {
            infoTextBox.Text = "";
        }

        private void useCurrentUserCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            credentialText.Enabled = CredentialTextEnabled();
            passwordText.Enabled = PasswordTextEnabled();
        }

        /// <summary>
        /// The credential and password boxes follow the same rule: they are locked while integrated
        /// security is chosen or while the Disconnect caption shows a passed connection check.
        /// </summary>
        private bool CredentialTextEnabled()
        {
            if (useCurrentUserCheckbox.Checked)
                return false;
            else if (connectButton.Text == "Disconnect")
                return false;
            return true;
        }

        private bool PasswordTextEnabled()
        {
            if (useCurrentUserCheckbox.Checked)
                return false;
            else if (connectButton.Text == "Disconnect")
                return false;
            return true;
        }

        /// <summary>
        /// Process needs a passed connection check, read from the caption, and neither folder count
        /// showing "Bad folder path"; the designer starts it disabled.
        /// </summary>
        private bool ProcessButtonEnabled()
        {
            if (connectButton.Text == "Connect")
                return false;
            else if (importCount.Text.Contains("Bad folder path"))
                return false;
            else if (exportCount.Text.Contains("Bad folder path"))
                return false;
            return true;
        }

        /// <summary>
        /// Builds a SQL Server connection string from the fields. For example, server "srv",
        /// database "Lib" and Use Current User give "Data Source=srv;database=Lib;Integrated
        /// Security=SSPI", and passing true swaps "Lib" for "master".
        /// </summary>
        private string GetConnectionString(bool master = false)
        {
            return $"Data Source={serverText.Text};database={(master ? "master" : databaseText.Text)};" +
                $"{(useCurrentUserCheckbox.Checked ? "Integrated Security=SSPI" : $"User ID={credentialText.Text};Password={passwordText.Text}")}";
        }

        /// <summary>
        /// Finds or creates the AdditionalField row named after a metadata key, opening its own
        /// connection per call; after an insert the row is read back so the caller gets the stored
        /// row with its ID.
        /// </summary>
        private AdditionalField GetAdditionalFieldRecord(MetaDataTag metaDataTag)
        {
            using AdoDataConnection connection = new AdoDataConnection(GetConnectionString(), DataProvider);

            TableOperations<AdditionalField> table = new TableOperations<AdditionalField>(connection);
            AdditionalField record = table.QueryRecordWhere("Name = {0}", metaDataTag.Key);

            if (record == null)
            {
                record = new AdditionalField()
                {
                    Name = metaDataTag.Key,
                    Description = metaDataTag.Key
                };
                table.AddNewRecord(record);
                record = table.QueryRecordWhere("Name = {0}", metaDataTag.Key);
            }
            return record;
        }

        /// <summary>
        /// Upserts one metadata value for a file and field pair. An existing row keeps its ID and
        /// has its value, type and units overwritten, while a missing pair gets a new record
        /// starting at ID 0.
        /// </summary>
        private void SetAdditionalFieldValueRecord(int additionalFieldID, int fileID, MetaDataTag metaDataTag)
        {
            using AdoDataConnection connection = new AdoDataConnection(GetConnectionString(), DataProvider);

            TableOperations<AdditionalFieldValue> table = new TableOperations<AdditionalFieldValue>(connection);
            AdditionalFieldValue record = table.QueryRecordWhere("FileID = {0} AND AdditionalFieldID = {1}", fileID, additionalFieldID);

            if (record == null)
            {
                record = new AdditionalFieldValue()
                {
                    ID = 0,
                    FileID = fileID,
                    AdditionalFieldID = additionalFieldID
                };
            }
            record.Value = metaDataTag.RawValue;
            record.Type = metaDataTag.Type().ToString();
            record.Units = metaDataTag.Unit;
            table.AddNewOrUpdateRecord(record);
        }

        /// <summary>
        /// Returns the File row for a bare file name and creates it from the arguments only when
        /// none exists. An existing row comes back unchanged, so its crc, path and flags are
        /// ignored. Lookup uses Name alone, so files with the same name in different subfolders
        /// share one row.
        /// </summary>
        private Model.File GetFileRecord(FileInfo fileInfo, int crc, string exportPath, bool processed = false, bool prepositionedZip = false)
        {
            using AdoDataConnection connection = new AdoDataConnection(GetConnectionString(), DataProvider);

            TableOperations<Model.File> table = new TableOperations<Model.File>(connection);
            Model.File record = table.QueryRecordWhere("Name = {0}", fileInfo.Name);

            if (record == null)
            {
                record = new Model.File()
                {
                    ID = 0,
                    Name = fileInfo.Name,
                    Path = exportPath,
                    ProcessedDate = DateTime.Now,
                    FileHash = crc,
                    Processed = processed,
                    PrepositionedZip = prepositionedZip
                };
                table.AddNewRecord(record);
                record = table.QueryRecordWhere("Name = {0}", fileInfo.Name);
            }
            return record;
        }

        private void UpdateFileRecord(Model.File record)
        {
            using AdoDataConnection connection = new AdoDataConnection(GetConnectionString(), DataProvider);

            TableOperations<Model.File> table = new TableOperations<Model.File>(connection);
            table.UpdateRecord(record);
        }

        /// <summary>
        /// Does nothing for an unknown name; otherwise it deletes the file's AdditionalFieldValue
        /// rows before the File row, so no value is left pointing at a removed file ID.
        /// </summary>
        private void RemoveFileRecord(string fileName)
        {
            using AdoDataConnection connection = new AdoDataConnection(GetConnectionString(), DataProvider);

            TableOperations<Model.File> table = new TableOperations<Model.File>(connection);
            Model.File record = table.QueryRecordWhere("Name = {0}", fileName);

            if (record == null)
                return;
            connection.ExecuteNonQuery("DELETE FROM AdditionalFieldValue WHERE FileID = {0}", record.ID);
            table.DeleteRecord(record);
        }

        /// <summary>
        /// Walks every .csv below the import folder, logging and skipping per-file failures so one
        /// bad file does not stop the rest.
        /// </summary>
        private void ProcessImportFolder()
        {
            AppendTextBox("Processing files in the Import Folder...");

            // The mirror root is created up front so the copies and later pruning have a folder to
            // work in.
            string dataFilesPath = exportFolderText.Text + Path.DirectorySeparatorChar + DataFilesFolder;
            Directory.CreateDirectory(dataFilesPath);

            try
            {
                string[] files = Directory.GetFiles(importFolderText.Text, "*.csv", new EnumerationOptions() { RecurseSubdirectories = true });
                foreach (string file in files)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // Mirrors the path relative to the import folder. For example, import
                        // "C:\in" and file "C:\in\sub\a.csv" give "<export>\DataFiles\sub\a.csv".
                        // The import folder is taken as a full path without a trailing separator,
                        // so the prefix matches the file's full name.
                        string exportPath = Path.Combine(dataFilesPath, fileInfo.FullName.Replace(Path.GetFullPath(importFolderText.Text).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, ""));
                        byte[] data = File.ReadAllBytes(fileInfo.FullName);

                        // The CRC-32 of the whole file is the change detector kept in FileHash; it
                        // is cast to int to fit that field.
                        Crc32 crc = new Crc32();
                        crc.Update(data);
                        int crcValue = (int)crc.Value;

                        // A new row starts with Processed false, so a file seen for the first time
                        // always falls through to the import below.
                        Model.File record = GetFileRecord(fileInfo, crcValue, exportPath);

                        // Example: a file imported earlier with CRC 123 and read again with CRC
                        // 123 is skipped. If an edit changes its CRC, the file is parsed again,
                        // its metadata values are overwritten in place and the copy is refreshed.
                        if (record.Processed && crcValue == record.FileHash)
                        {
                            AppendTextBox($"Import process skipped for {file}, no change detected...");
                            continue;
                        }

                        PQDSFile pqdsFile = new PQDSFile();
                        pqdsFile.ReadFromFile(file);

                        // Each metadata tag yields a field row, created the first time its key
                        // appears, plus one value row for this file.
                        foreach (MetaDataTag metaDataTag in pqdsFile.MetaData)
                        {
                            AdditionalField field = GetAdditionalFieldRecord(metaDataTag);
                            SetAdditionalFieldValueRecord(field.ID, record.ID, metaDataTag);
                        }

                        // Processed and the new hash are stored only after all tags are written,
                        // so a failure part-way leaves a mismatch and the file is retried next
                        // run.
                        record.Processed = true;
                        record.FileHash = crcValue;
                        UpdateFileRecord(record);

                        // The target folder is found by cutting the file name out of the export
                        // path, then created if it is absent.
                        Directory.CreateDirectory(exportPath.Replace(record.Name, ""));
                        // A changed file overwrites its earlier copy.
                        File.Copy(file, exportPath, true);
                        AppendTextBox($"Import process completed for {file}...");
                    }
                    catch(Exception exception)
                    {
                        AppendTextBox($"Import process failed for {file}... " + exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                AppendTextBox("Import process failed... " + exception.Message + "\n");
            }
        }

        /// <summary>
        /// Prunes the mirror: each copy under DataFiles whose matching path in the import folder no
        /// longer exists loses its File row and is deleted, then emptied folders are removed.
        /// </summary>
        private void ProcessExportFolder()
        {
            AppendTextBox("Processing files in the Export Folder...");
            string dataFilesPath = exportFolderText.Text + Path.DirectorySeparatorChar + DataFilesFolder;

            try
            {
                string[] files = Directory.GetFiles(dataFilesPath, "*.csv", new EnumerationOptions() { RecurseSubdirectories = true });
                foreach (string file in files)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // Maps the copy back to its source; for example,
                        // "<export>\DataFiles\sub\a.csv" maps to "<import>\sub\a.csv".
                        string importPath = Path.Combine(importFolderText.Text, fileInfo.FullName.Replace(Path.GetFullPath(dataFilesPath) + Path.DirectorySeparatorChar, ""));
                        if (File.Exists(importPath))
                        {
                            continue;
                        }
                        // The row is removed first, looked up by bare file name, and the copy is
                        // deleted only if that succeeds.
                        RemoveFileRecord(fileInfo.Name);
                        File.Delete(file);
                        AppendTextBox($"Export process removed {file}... ");
                    }
                    catch(Exception exception)
                    {
                        AppendTextBox($"Export process failed for {file}... " + exception.Message);
                    }
                }

                // The list has parents before their children, so it is walked backwards to remove
                // the deepest folders first.
                string[] directoryList = Directory.GetDirectories(dataFilesPath, "*", new EnumerationOptions() { RecurseSubdirectories = true });
                // The DataFiles root is not in the list, so it is kept even when empty.
                foreach (string directory in directoryList.Reverse())
                {
                    // The recursive count still gives zero for a parent whose empty children were
                    // already deleted earlier in this backward walk.
                    int fileCount = Directory.GetFiles(directory, "*", new EnumerationOptions() { RecurseSubdirectories = true }).Length;
                    if (fileCount == 0)
                        Directory.Delete(directory);
                }
            }
            catch (Exception exception)
            {
                AppendTextBox("Export process failed... " + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds the prepositioned zip: every existing .zip under PrepositionedZipFiles is
        /// deleted along with its File row, then allfiles.zip is created from the DataFiles mirror
        /// and recorded.
        /// </summary>
        private void PrepositionZipFiles()
        {
            AppendTextBox("Processing prepositioned zip files in the Export Folder...");

            string prepositionedZipPath = exportFolderText.Text + Path.DirectorySeparatorChar + PrepositionedZipFilesFolder;
            Directory.CreateDirectory(prepositionedZipPath);

            try
            {
                // Old archives must go first because ZipFile.CreateFromDirectory fails when the
                // target file already exists.
                string[] files = Directory.GetFiles(prepositionedZipPath, "*.zip", new EnumerationOptions() { RecurseSubdirectories = true });
                foreach (string file in files)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        File.Delete(file);
                        // The file is deleted before its row, so a failed delete keeps the row as
                        // well.
                        RemoveFileRecord(fileInfo.Name);
                    }
                    catch (Exception exception)
                    {
                        AppendTextBox($"Zip building process failed for {file}... " + exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                AppendTextBox("Zip process failed... " + exception.Message);
            }

            try
            {
                // The loop builds one archive per listed name; there is one.
                string[] allFiles = { "allfiles.zip" };
                string dataFilesPath = exportFolderText.Text + Path.DirectorySeparatorChar + DataFilesFolder;
                foreach (string zipFile in allFiles)
                {
                    string zipPath = prepositionedZipPath + Path.DirectorySeparatorChar + zipFile;
                    // Zips the whole DataFiles tree, keeping its subfolder layout.
                    ZipFile.CreateFromDirectory(dataFilesPath, zipPath);

                    FileInfo fileInfo = new FileInfo(zipPath);
                    byte[] data = File.ReadAllBytes(fileInfo.FullName);

                    Crc32 crc = new Crc32();
                    crc.Update(data);
                    int crcValue = (int)crc.Value;

                    // Recorded as processed and prepositioned, with the zip's own CRC and full
                    // path; an older row with this name would be returned unchanged, which is why
                    // the removal step runs first.
                    GetFileRecord(fileInfo, crcValue, zipPath, true, true);
                    AppendTextBox($"Zip process created {zipFile}...");
                }
            }
            catch (DirectoryNotFoundException)
            {
                // A DirectoryNotFoundException, such as from a missing DataFiles folder, is logged
                // as completion rather than as a failure.
                AppendTextBox("Zip process complete...");
            }
            catch (Exception exception)
            {
                AppendTextBox("Zip process failed... " + exception.Message);
            }
        }

        /// <summary>
        /// Every status message goes through here; a newline ends each entry and the box scrolls so
        /// the newest one stays visible.
        /// </summary>
        private void AppendTextBox(string text)
        {
            infoTextBox.AppendText(text + Environment.NewLine);
            infoTextBox.ScrollToCaret();
        }

        #endregion

        #region [ Windows Form Designer generated code ]
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Starts hidden and is shown only when Connect finds the named database missing.
        /// </summary>
        private Button initializeDBButton;
        private FolderBrowserDialog folderBrowserDialog;
        private GroupBox databaseSettings;
        private TextBox passwordText;
        private TextBox credentialText;
        private Label passwordLabel;
        private Label credentialLabel;
        private Label databaseLabel;
        private Label serverLabel;
        private TextBox databaseText;
        private TextBox serverText;
        /// <summary>
        /// Its caption, "Connect" or "Disconnect", is the only record of a passed connection check.
        /// </summary>
        private Button connectButton;
        private GroupBox folderGroup;
        private Button importFolderButton;
        private TextBox importFolderText;
        private RichTextBox infoTextBox;
        private Label exportLabel;
        private TextBox exportFolderText;
        private Button exportFolderButton;
        private Label importLabel;
        /// <summary>
        /// The count labels also act as folder validity flags that ProcessButtonEnabled reads.
        /// </summary>
        private Label exportCount;
        private Label importCount;
        private GroupBox processGroupBox;
        /// <summary>
        /// Starts checked in the designer; when cleared, Process skips the zip rebuild.
        /// </summary>
        private CheckBox allZipCheck;
        private Button processButton;
        /// <summary>
        /// Passed to every AdoDataConnection so that it uses the Microsoft.Data.SqlClient
        /// connection and adapter types named here.
        /// </summary>
        private const string DataProvider = "AssemblyName={Microsoft.Data.SqlClient, Version=1.1.2.0, Culture=neutral}; ConnectionType=Microsoft.Data.SqlClient.SqlConnection; AdapterType=Microsoft.Data.SqlClient.SqlDataAdapter";
        /// <summary>
        /// Subfolder under the export folder that holds the zip archives.
        /// </summary>
        private const string PrepositionedZipFilesFolder = "PrepositionedZipFiles";
        /// <summary>
        /// Subfolder under the export folder that holds the mirrored .csv copies.
        /// </summary>
        private const string DataFilesFolder = "DataFiles";
        /// <summary>
        /// Starts checked; when cleared, Process skips pruning the mirror.
        /// </summary>
        private CheckBox pruneDBCheckBox;
        private Button clearButton;
        private CheckBox useCurrentUserCheckbox;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            initializeDBButton = new Button();
            folderBrowserDialog = new FolderBrowserDialog();
            databaseSettings = new GroupBox();
            connectButton = new Button();
            passwordText = new TextBox();
            credentialText = new TextBox();
            passwordLabel = new Label();
            credentialLabel = new Label();
            databaseLabel = new Label();
            serverLabel = new Label();
            databaseText = new TextBox();
            serverText = new TextBox();
            folderGroup = new GroupBox();
            exportCount = new Label();
            importCount = new Label();
            exportLabel = new Label();
            exportFolderText = new TextBox();
            exportFolderButton = new Button();
            importLabel = new Label();
            importFolderButton = new Button();
            importFolderText = new TextBox();
            infoTextBox = new RichTextBox();
            processGroupBox = new GroupBox();
            clearButton = new Button();
            processButton = new Button();
            pruneDBCheckBox = new CheckBox();
            allZipCheck = new CheckBox();
            useCurrentUserCheckbox = new CheckBox();
            databaseSettings.SuspendLayout();
            folderGroup.SuspendLayout();
            processGroupBox.SuspendLayout();
            SuspendLayout();
            // 
            // initializeDBButton
            // 
            initializeDBButton.Location = new System.Drawing.Point(265, 48);
            initializeDBButton.Name = "initializeDBButton";
            initializeDBButton.Size = new System.Drawing.Size(112, 23);
            initializeDBButton.TabIndex = 0;
            initializeDBButton.Text = "Initialize";
            initializeDBButton.UseVisualStyleBackColor = true;
            initializeDBButton.Visible = false;
            initializeDBButton.Click += new EventHandler(initializeButton_Click);
            // 
            // databaseSettings
            // 
            databaseSettings.Controls.Add(useCurrentUserCheckbox);
            databaseSettings.Controls.Add(connectButton);
            databaseSettings.Controls.Add(passwordText);
            databaseSettings.Controls.Add(initializeDBButton);
            databaseSettings.Controls.Add(credentialText);
            databaseSettings.Controls.Add(passwordLabel);
            databaseSettings.Controls.Add(credentialLabel);
            databaseSettings.Controls.Add(databaseLabel);
            databaseSettings.Controls.Add(serverLabel);
            databaseSettings.Controls.Add(databaseText);
            databaseSettings.Controls.Add(serverText);
            databaseSettings.Location = new System.Drawing.Point(12, 12);
            databaseSettings.Name = "databaseSettings";
            databaseSettings.Size = new System.Drawing.Size(395, 145);
            databaseSettings.TabIndex = 1;
            databaseSettings.TabStop = false;
            databaseSettings.Text = "Database Settings";
            // 
            // connectButton
            // 
            connectButton.Location = new System.Drawing.Point(265, 19);
            connectButton.Name = "connectButton";
            connectButton.Size = new System.Drawing.Size(112, 23);
            connectButton.TabIndex = 8;
            connectButton.Text = "Connect";
            connectButton.UseVisualStyleBackColor = true;
            connectButton.Click += new EventHandler(connectButton_Click);
            // 
            // passwordText
            // 
            passwordText.Location = new System.Drawing.Point(99, 107);
            passwordText.Name = "passwordText";
            passwordText.Size = new System.Drawing.Size(144, 23);
            passwordText.TabIndex = 7;
            passwordText.UseSystemPasswordChar = true;
            passwordText.TextChanged += new EventHandler(passwordText_TextChanged);
            // 
            // credentialText
            // 
            credentialText.Location = new System.Drawing.Point(99, 78);
            credentialText.Name = "credentialText";
            credentialText.Size = new System.Drawing.Size(144, 23);
            credentialText.TabIndex = 6;
            credentialText.TextChanged += new EventHandler(credentialText_TextChanged);
            // 
            // passwordLabel
            // 
            passwordLabel.AutoSize = true;
            passwordLabel.Location = new System.Drawing.Point(6, 106);
            passwordLabel.Name = "passwordLabel";
            passwordLabel.Size = new System.Drawing.Size(57, 15);
            passwordLabel.TabIndex = 5;
            passwordLabel.Text = "Password";
            // 
            // credentialLabel
            // 
            credentialLabel.AutoSize = true;
            credentialLabel.Location = new System.Drawing.Point(6, 77);
            credentialLabel.Name = "credentialLabel";
            credentialLabel.Size = new System.Drawing.Size(61, 15);
            credentialLabel.TabIndex = 4;
            credentialLabel.Text = "Credential";
            // 
            // databaseLabel
            // 
            databaseLabel.AutoSize = true;
            databaseLabel.Location = new System.Drawing.Point(6, 48);
            databaseLabel.Name = "databaseLabel";
            databaseLabel.Size = new System.Drawing.Size(55, 15);
            databaseLabel.TabIndex = 3;
            databaseLabel.Text = "Database";
            databaseLabel.UseMnemonic = false;
            // 
            // serverLabel
            // 
            serverLabel.AutoSize = true;
            serverLabel.Location = new System.Drawing.Point(6, 19);
            serverLabel.Name = "serverLabel";
            serverLabel.Size = new System.Drawing.Size(39, 15);
            serverLabel.TabIndex = 2;
            serverLabel.Text = "Server";
            // 
            // databaseText
            // 
            databaseText.Location = new System.Drawing.Point(99, 49);
            databaseText.Name = "databaseText";
            databaseText.Size = new System.Drawing.Size(144, 23);
            databaseText.TabIndex = 1;
            databaseText.TextChanged += new EventHandler(databaseText_TextChanged);
            // 
            // serverText
            // 
            serverText.Location = new System.Drawing.Point(99, 20);
            serverText.Name = "serverText";
            serverText.Size = new System.Drawing.Size(144, 23);
            serverText.TabIndex = 0;
            serverText.TextChanged += new EventHandler(serverText_TextChanged);
            // 
            // folderGroup
            // 
            folderGroup.Controls.Add(exportCount);
            folderGroup.Controls.Add(importCount);
            folderGroup.Controls.Add(exportLabel);
            folderGroup.Controls.Add(exportFolderText);
            folderGroup.Controls.Add(exportFolderButton);
            folderGroup.Controls.Add(importLabel);
            folderGroup.Controls.Add(importFolderButton);
            folderGroup.Controls.Add(importFolderText);
            folderGroup.Location = new System.Drawing.Point(445, 12);
            folderGroup.Name = "folderGroup";
            folderGroup.Size = new System.Drawing.Size(707, 92);
            folderGroup.TabIndex = 2;
            folderGroup.TabStop = false;
            folderGroup.Text = "Folder Settings";
            // 
            // exportCount
            // 
            exportCount.AutoSize = true;
            exportCount.Location = new System.Drawing.Point(592, 54);
            exportCount.Name = "exportCount";
            exportCount.Size = new System.Drawing.Size(37, 15);
            exportCount.TabIndex = 7;
            exportCount.Text = "0 files";
            // 
            // importCount
            // 
            importCount.AutoSize = true;
            importCount.Location = new System.Drawing.Point(592, 23);
            importCount.Name = "importCount";
            importCount.Size = new System.Drawing.Size(37, 15);
            importCount.TabIndex = 6;
            importCount.Text = "0 files";
            // 
            // exportLabel
            // 
            exportLabel.AutoSize = true;
            exportLabel.Location = new System.Drawing.Point(7, 47);
            exportLabel.Name = "exportLabel";
            exportLabel.Size = new System.Drawing.Size(77, 15);
            exportLabel.TabIndex = 5;
            exportLabel.Text = "Export Folder";
            // 
            // exportFolderText
            // 
            exportFolderText.Location = new System.Drawing.Point(102, 47);
            exportFolderText.Name = "exportFolderText";
            exportFolderText.Size = new System.Drawing.Size(402, 23);
            exportFolderText.TabIndex = 4;
            exportFolderText.TextChanged += new EventHandler(exportFolderText_TextChanged);
            // 
            // exportFolderButton
            // 
            exportFolderButton.Location = new System.Drawing.Point(511, 48);
            exportFolderButton.Name = "exportFolderButton";
            exportFolderButton.Size = new System.Drawing.Size(75, 23);
            exportFolderButton.TabIndex = 3;
            exportFolderButton.Text = "Select";
            exportFolderButton.UseVisualStyleBackColor = true;
            exportFolderButton.Click += new EventHandler(exportFolderButton_Click);
            // 
            // importLabel
            // 
            importLabel.AutoSize = true;
            importLabel.Location = new System.Drawing.Point(7, 19);
            importLabel.Name = "importLabel";
            importLabel.Size = new System.Drawing.Size(79, 15);
            importLabel.TabIndex = 2;
            importLabel.Text = "Import Folder";
            // 
            // importFolderButton
            // 
            importFolderButton.Location = new System.Drawing.Point(510, 19);
            importFolderButton.Name = "importFolderButton";
            importFolderButton.Size = new System.Drawing.Size(75, 23);
            importFolderButton.TabIndex = 1;
            importFolderButton.Text = "Select";
            importFolderButton.UseVisualStyleBackColor = true;
            importFolderButton.Click += new EventHandler(importFolderButton_Click);
            // 
            // importFolderText
            // 
            importFolderText.Location = new System.Drawing.Point(102, 19);
            importFolderText.Name = "importFolderText";
            importFolderText.Size = new System.Drawing.Size(402, 23);
            importFolderText.TabIndex = 0;
            importFolderText.TextChanged += new EventHandler(importFolderText_TextChanged);
            // 
            // infoTextBox
            // 
            infoTextBox.Location = new System.Drawing.Point(12, 164);
            infoTextBox.Name = "infoTextBox";
            infoTextBox.Size = new System.Drawing.Size(1140, 462);
            infoTextBox.TabIndex = 3;
            infoTextBox.Text = "";
            // 
            // processGroupBox
            // 
            processGroupBox.Controls.Add(clearButton);
            processGroupBox.Controls.Add(processButton);
            processGroupBox.Controls.Add(pruneDBCheckBox);
            processGroupBox.Controls.Add(allZipCheck);
            processGroupBox.Location = new System.Drawing.Point(445, 111);
            processGroupBox.Name = "processGroupBox";
            processGroupBox.Size = new System.Drawing.Size(707, 46);
            processGroupBox.TabIndex = 4;
            processGroupBox.TabStop = false;
            processGroupBox.Text = "Process";
            // 
            // clearButton
            // 
            clearButton.Location = new System.Drawing.Point(626, 17);
            clearButton.Name = "clearButton";
            clearButton.Size = new System.Drawing.Size(75, 23);
            clearButton.TabIndex = 3;
            clearButton.Text = "Clear";
            clearButton.UseVisualStyleBackColor = true;
            clearButton.Click += new EventHandler(clearButton_Click);
            // 
            // processButton
            // 
            processButton.Enabled = false;
            processButton.Location = new System.Drawing.Point(537, 17);
            processButton.Name = "processButton";
            processButton.Size = new System.Drawing.Size(83, 23);
            processButton.TabIndex = 2;
            processButton.Text = "Process";
            processButton.UseVisualStyleBackColor = true;
            processButton.Click += new EventHandler(processButton_Click);
            // 
            // pruneDBCheckBox
            // 
            pruneDBCheckBox.AutoSize = true;
            pruneDBCheckBox.Checked = true;
            pruneDBCheckBox.CheckState = CheckState.Checked;
            pruneDBCheckBox.Location = new System.Drawing.Point(141, 23);
            pruneDBCheckBox.Name = "pruneDBCheckBox";
            pruneDBCheckBox.Size = new System.Drawing.Size(130, 19);
            pruneDBCheckBox.TabIndex = 1;
            pruneDBCheckBox.Text = "Prune Export Folder";
            pruneDBCheckBox.UseVisualStyleBackColor = true;
            // 
            // allZipCheck
            // 
            allZipCheck.AutoSize = true;
            allZipCheck.Checked = true;
            allZipCheck.CheckState = CheckState.Checked;
            allZipCheck.Location = new System.Drawing.Point(7, 23);
            allZipCheck.Name = "allZipCheck";
            allZipCheck.Size = new System.Drawing.Size(127, 19);
            allZipCheck.TabIndex = 0;
            allZipCheck.Text = "Include All files .zip";
            allZipCheck.UseVisualStyleBackColor = true;
            // 
            // useCurrentUserCheckbox
            // 
            useCurrentUserCheckbox.AutoSize = true;
            useCurrentUserCheckbox.Location = new System.Drawing.Point(265, 81);
            useCurrentUserCheckbox.Name = "useCurrentUserCheckbox";
            useCurrentUserCheckbox.Size = new System.Drawing.Size(114, 19);
            useCurrentUserCheckbox.TabIndex = 9;
            useCurrentUserCheckbox.Text = "Use Current User";
            useCurrentUserCheckbox.UseVisualStyleBackColor = true;
            useCurrentUserCheckbox.CheckedChanged += new EventHandler(useCurrentUserCheckbox_CheckedChanged);
            // 
            // Application
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Font = new System.Drawing.Font("Segoe UI", 9F);
            ClientSize = new System.Drawing.Size(1164, 638);
            Controls.Add(processGroupBox);
            Controls.Add(infoTextBox);
            Controls.Add(folderGroup);
            Controls.Add(databaseSettings);
            Name = "Application";
            Text = "PELMETRA Bulk Data Loader and Synchronization Application";
            FormClosed += new FormClosedEventHandler(Application_Close);
            databaseSettings.ResumeLayout(false);
            databaseSettings.PerformLayout();
            folderGroup.ResumeLayout(false);
            folderGroup.PerformLayout();
            processGroupBox.ResumeLayout(false);
            processGroupBox.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null and only the base
            // form's disposal runs.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
