/*
 * Generates SQL*Loader control files (`.ctl`) from an Oracle schema, one file per table. `Main`
 * checks the arguments and the constructor reads them, including a type of structure or actuals.
 * `DoCreate` looks up the password from the XML configuration next to the executable and opens the
 * Oracle connection. For each table that `GetTables` selects by the type's name pattern, it gets
 * the columns from `GetColumnsForTable`, and `CreateFile` fills the template with the table name
 * and columns. The static fields `type` and `outputFiles` carry state from that work back to
 * `Main`, which prints a summary and returns the code as the process exit code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using ElredorEPLibrary;

using Oracle.ManagedDataAccess.Client;

// NOTE:  If you change the name of this class, you MUST change the Properties->Application->Assembly Name!
namespace QuavoVel {

    internal class CreateSFTPControlFiles {
        /// <summary>
        /// These fields are set only by the constructor; `configurationPath` points to
        /// `EPBatchFacility.xml` in the entry assembly's directory.
        /// </summary>
        private readonly string configurationPath = string.Empty;
        private readonly string dataSource = string.Empty;
        private readonly string login = string.Empty;
        private readonly string outputPath = string.Empty;

        // Return codes are all NEGATIVE so you know your program had a problem and did not complete. 
        // POSITIVE return codes are used within the 'Windows Scheduler tasks' and in the EPBatchManager 
        // ONLY to communicate the state of the 'known' programs that return those values.
        private enum ReturnCode {
            ARGUMENT_MISSING = -9002,
            CANNOT_CREATE = -9001,
            SUCCESSFUL_CREATE = 9000,
            NO_FILES_TO_CREATE = 9001
        }

        /// <summary>
        /// This is static so `Main` can print it after the instance is gone; it stays empty only
        /// when fewer than four arguments were given, and that case prints usage instead.
        /// </summary>
        private static string type = string.Empty;

        /// <summary>
        /// Holds the name of each file written, added only after its `CreateFile` call returns;
        /// `Main` prints its count on success.
        /// </summary>
        private static readonly List<string> outputFiles = new List<string>();


        /// <summary>
        /// Extra arguments beyond four are ignored, and an exception from the constructor, such as
        /// a bad type, ends as `CANNOT_CREATE`.
        /// </summary>
        private static int Main(string[] args) {
            int returnCode = (int)ReturnCode.CANNOT_CREATE;
            if (args.Length < 4) {
                returnCode = (int)ReturnCode.ARGUMENT_MISSING;
            } else {
                try {
                    CreateSFTPControlFiles csftpcf = new CreateSFTPControlFiles(args);
                    returnCode = (int)csftpcf.DoCreate();
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                    returnCode = (int)ReturnCode.CANNOT_CREATE;
                }
            }

            // `DoCreate` returns only `CANNOT_CREATE`, `NO_FILES_TO_CREATE` or
            // `SUCCESSFUL_CREATE`, so the default branch is reached only on success.
            switch (returnCode) {
                case (int)ReturnCode.ARGUMENT_MISSING:
                    Console.WriteLine("Usage: [user] [data source] [output path] [structure/actuals]");
                    break;
                case (int)ReturnCode.CANNOT_CREATE:
                    Console.WriteLine("Create SQLLDR control file failed");
                    break;
                case (int)ReturnCode.NO_FILES_TO_CREATE:
                    Console.WriteLine("No eligible {0} tables found to create SQLLDR control files for.", type);
                    break;
                default:
                    Console.WriteLine("Number of {0} table SQLLDR control files written: {1}",
                            type, outputFiles.Count);
                    break;
            }

            return returnCode;
        }

        private CreateSFTPControlFiles(string[] args) {
            login = args[0].Trim();
            dataSource = args[1].Trim();
            outputPath = args[2].Trim();
            // Lowercasing lets "Actuals" or "STRUCTURE" pass the check below; the value is stored
            // before it is validated.
            type = args[3].Trim().ToLower();

            FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
            string workingDir = fi.Directory.ToString();
            configurationPath = workingDir + "\\EPBatchFacility.xml";

            if ((type != "structure") && (type != "actuals")) {
                throw new ArgumentException("Type must be 'structure' or 'actuals'");
            }
        }

        private ReturnCode DoCreate() {
            ReturnCode rc = ReturnCode.CANNOT_CREATE;

            // Using a singleton of the configuration manager allows us to initialize once
            // during runtime and share a single configuration state.
            ConfigurationManager cm = ConfigurationManager.Instance;
            // `Initialize` must run before `PasswordForKey`, which reads the loaded configuration.
            cm.Initialize(configurationPath);

            string password = cm.PasswordForKey(login, login);

            string connectionString = string.Format("Data Source={0};User ID={1};Password={2}", dataSource,
                                                    login,
                                                    password);
            // `Close` in the `finally` block runs even if `Open` throws, and any error here is
            // printed and returned as `CANNOT_CREATE`, not rethrown.
            OracleConnection conn = new OracleConnection(connectionString);
            try {
                conn.Open();

                List<string> tableNames = GetTables(conn);
                // If a later table fails, files already written stay on disk and the result is
                // still `CANNOT_CREATE`.
                foreach (string tableName in tableNames) {
                    List<string> columns = GetColumnsForTable(conn, tableName);

                    // Given the list of columns built above, concatenate them into a comma
                    // delimited string to substitute into the control file template.
                    StringBuilder sb = new StringBuilder();
                    // A separator is added only when the builder already has text, so columns A
                    // and B become "   A," then a newline and "   B"; a table with no remaining
                    // columns still gets a file with an empty column list.
                    foreach (string column in columns) {
                        if (sb.Length != 0) {
                            sb.Append("," + Environment.NewLine);
                        }
                        sb.Append("   " + column);
                    }

                    string ctlFilename = string.Format("{0}.ctl", tableName);
                    CreateFile(tableName, sb.ToString(), ctlFilename);
                    outputFiles.Add(ctlFilename);
                }

                // The count can be zero only when `GetTables` found no matching tables, since
                // every table that succeeds adds a file.
                if (outputFiles.Count == 0) {
                    rc = ReturnCode.NO_FILES_TO_CREATE;
                } else {
                    rc = ReturnCode.SUCCESSFUL_CREATE;
                }
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                rc = ReturnCode.CANNOT_CREATE;
            } finally {
                conn.Close();
            }

            return rc;
        }

        private void CreateFile(string table, string columnsString, string fileName) {
            // The target file in `outputPath` is created or overwritten before the template is
            // opened.
            TextWriter outputFile = System.IO.File.CreateText(string.Format("{0}\\{1}", outputPath, fileName));
            StreamReader inputFile = null;
            try {
                // Open up the text template file for appending values into its 'variables'
                FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
                string workingDir = fi.Directory.ToString();
                string templateFilename = workingDir + "\\SFTPControlTemplate.ctl";
                inputFile = System.IO.File.OpenText(templateFilename);

                // The template is used as a composite format string: {0} receives the table name
                // and {1} the column list, so any literal braces in the template must be doubled
                // or `Format` throws.
                string fileContents = string.Format(inputFile.ReadToEnd(), table, columnsString);
                outputFile.WriteLine(fileContents);
            } finally {
                outputFile.Close();
                if (inputFile != null) {
                    inputFile.Close();
                }
            }
        }

        /// <summary>
        /// The table name is bound as a parameter and must match the stored name's case exactly,
        /// which holds for names read from `user_tables`; the `NOT IN` list drops the named import
        /// columns from the control file.
        /// </summary>
        private List<string> GetColumnsForTable(OracleConnection dbConnection, string tableName) {
            List<string> listToReturn = new List<string>();
            OracleCommand command = dbConnection.CreateCommand();
            command.CommandText = "SELECT column_name " +
                                  "FROM   user_tab_columns " +
                                  "WHERE  table_name = :tableName " +
                                  // Do not include certain import columns.
                                  "AND column_name NOT IN ( 'MEMBER_TECH_KEY', 'MESSAGEID', 'MESSAGETEXT', " +
                                                "'MATCHING_KEY', 'EXT_BATCH_ID', 'FIX_LIST_POT_TECH_KEY', " +
                                                "'CURRENT_DECIMAL_VALUE', 'PROCESS_DECIMAL_VALUE', " +
                                                "'DECIMAL_VALUE', 'CURRENT_LONG_VALUE', 'PROCESS_LONG_VALUE', " +
                                                "'LONG_VALUE', 'CURRENT_INTEGER_VALUE', 'PROCESS_INTEGER_VALUE', " +
                                                "'INTEGER_VALUE', 'TRANS_TYPE' )";
            command.Parameters.Add(new OracleParameter("tableName", tableName));
            OracleDataReader reader = command.ExecuteReader();
            while (reader.Read()) {
                string columnName = reader["column_name"].ToString();
                // Only `CAL_STARTDATE` gets a SQL*Loader date mask, so its input is read as
                // month-day-year with hyphens; every other column uses the loader's default
                // handling.
                if (columnName == "CAL_STARTDATE") {
                    listToReturn.Add(columnName + " DATE \"MM-DD-YYYY\"");
                } else {
                    listToReturn.Add(columnName);
                }
            }
            reader.Close();
            return listToReturn;
        }

        private List<string> GetTables(OracleConnection dbConnection) {
            List<string> listToReturn = new List<string>();
            OracleCommand command = dbConnection.CreateCommand();
            // Only the first literal is verbatim, so the later "\\" pieces reach Oracle as a
            // single backslash; `ESCAPE` then makes each underscore literal, so `AG_` matches a
            // real prefix and not "AG" plus any one character. Two named import tables are added
            // to that set.
            if (type == "structure") {
                command.CommandText = @"SELECT table_name " +
                                        "FROM   user_tables " +
                                        "WHERE  table_name LIKE 'AG\\_%' ESCAPE '\\' " +
                                        "OR table_name IN ( " +
                                           "'EXT_EPSD_IMPORT_MEMBER_REL', " +
                                           "'EXT_EPSD_IMPORT_ATTR_DEF_POT' )";
            } else {
                // Actuals tables are those whose names start with the literal prefix
                // `PKB_ACTUAL_`, escaped the same way.
                command.CommandText = @"SELECT table_name " +
                                        "FROM   user_tables " +
                                        "WHERE  table_name LIKE 'PKB\\_ACTUAL\\_%' ESCAPE '\\'";
            }
            OracleDataReader reader = command.ExecuteReader();
            while (reader.Read()) {
                listToReturn.Add(reader["table_name"].ToString());
            }
            reader.Close();
            return listToReturn;
        }
    }
}
