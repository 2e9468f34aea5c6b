/*
 * Keeps a local SQLite record of the files each patch lists in its XML file, and removes those
 * records when the patch is uninstalled. Each public entry point makes sure the record database
 * and its InstallAllFileList table exist, then hands the patch's XML file to a fill method. The
 * fill method walks every fileinfo node and either inserts a row or sets a flag on a row that is
 * already there. The fill variants differ in what else they consult: FillTable looks only at the
 * record table, the increase and interface-change fills also read InstallFiles.db and the
 * exclusion rules, and the smart-client fill reads InstalledState.db. Every query opens its own
 * connection through connectToDatabase, and every existence check reads a COUNT-aliased result
 * through IsTableFileExistLine. Uninstall deletes rows by patch name, except that HY- patches keep
 * the files named in a separate XML keep-list and reduce each kept file to a single row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Xml;
using System.Runtime.InteropServices;
using System.IO;
using System.Data.Common;
using System.Text;
using Microsoft.Win32;

namespace UFIDA.U8.Setup.SetPatchInfoToSqlLite
{
    /// <summary>
    /// The only instance state is the three database paths, fixed when the object is built. Each
    /// method opens its own connections, so no connection or transaction carries over from one call
    /// to the next.
    /// </summary>
    public class AddAllPatchFileInfos
    {
        /// <summary>
        /// The record database lives under the install root's Admin folder, while the setup and
        /// installed-state databases are only read.
        /// </summary>
        private string m_mypathfilepath = GetU8softroot()+@"\Admin\MyPatchFileInfo.db";
        /// <summary>
        /// InstallFiles.db is queried only through its InstallFilePath and RegistryFiles tables, by
        /// the increase and interface-change fills.
        /// </summary>
        private string m_setuppathfile = GetU8softroot()+@"\SmartClient\InstallFiles.db";
        /// <summary>
        /// InstalledState.db is queried only through its installedfiles table with bState=1, by
        /// FillSmartclientTable.
        /// </summary>
        private string m_myNotIntercept = GetU8softroot()+@"\SmartClient\InstalledState.db";

        /// <summary>
        /// Records every file listed for the named patch through FillTable, with all three flags
        /// left at 0. Running it again for the same patch adds no second row for a file that is
        /// already recorded.
        /// </summary>
        public void ProgramGetFilinfo(string m_pathnamespid)
        {
            try
            {
                // The database file and table must exist before the fill step queries
                // InstallAllFileList.
                createNewDatabase();

                connectToDatabase(m_mypathfilepath);

                createTable();

                string localPatchDir = GetU8softroot()+@"\3rdPrograms\UFFileInformation";
                // The patch file list is expected as "<patch name>.xml" in the UFFileInformation
                // folder under the install root.
                string getfileinfo_file=localPatchDir +@"\"+m_pathnamespid+".xml";

                // Failures, including a missing XML file, are swallowed by the catch below, so the
                // caller gets no signal.
                FillTable(getfileinfo_file);


            }
            catch (Exception ex)
            {
            }



        }
        /// <summary>
        /// Follows the same setup as ProgramGetFilinfo but fills through FillTableFileIncrease. New
        /// files get rows with cIsNewAdd set, and rows already recorded for this patch get the flag
        /// set in place.
        /// </summary>
        public void GetAllIncreaseFileInfo(string m_pathnamespid)
        {
            try
            {
                createNewDatabase();

                connectToDatabase(m_mypathfilepath);

                createTable();
                string localPatchDir = GetU8softroot() + @"\3rdPrograms\UFFileInformation";
                string getfileinfo_file = localPatchDir + @"\" + m_pathnamespid + ".xml";

                // If the XML file is missing, XmlDocument.Load throws, the catch below swallows
                // it, and the table is left as it was.
                FillTableFileIncrease(getfileinfo_file);
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Follows the same setup but fills through FillTableFileInterfaceChange, which handles
        /// only entries that carry a class ID.
        /// </summary>
        public void GetAllInterFaceChangeFileInfo(string m_pathnamespid)
        {
            try
            {
                createNewDatabase();

                connectToDatabase(m_mypathfilepath);

                createTable();
                string localPatchDir = GetU8softroot() + @"\3rdPrograms\UFFileInformation";
                string getfileinfo_file = localPatchDir + @"\" + m_pathnamespid + ".xml";

                // As with the other wrapped entry points, any exception from the XML or the
                // database ends the fill part-way. Rows written for earlier nodes stay in the
                // table.
                FillTableFileInterfaceChange(getfileinfo_file);
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Unlike the other entry points this has no try/catch, so database errors reach the
        /// caller. A missing XML file is skipped without error.
        /// </summary>
        public void ProgramGetSmartClientFilinfo(string m_pathnamespid)
        {

            // These three setup steps must run in this order, because createTable checks for the
            // table inside the file that createNewDatabase makes.
            createNewDatabase();

            connectToDatabase(m_mypathfilepath);

            createTable();

            string localPatchDir = GetU8softroot() + @"\3rdPrograms\UFFileInformation";
            string getfileinfo_file = localPatchDir + @"\" + m_pathnamespid + ".xml";
            if (File.Exists(getfileinfo_file))
            {
                FillSmartclientTable(getfileinfo_file);
            }


        }
        /// <summary>
        /// The patch name must match cPatchName exactly as stored from the XML, because matching is
        /// by exact text except for the HY- prefix test.
        /// </summary>
        public void UninstallAllFileInfoByPathName(string m_pathnamespid)
        {
            try
            {
                // The delete routine has its own catch as well, so the caller cannot tell whether
                // any rows were removed.
                UninstallFileinfoBySpidNameForMySqlLite(m_pathnamespid);
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// The method is static so the field initializers can call it. It runs three times for each
        /// new instance and again in each entry point and in ReadNoDeleteFileList, and it reopens
        /// the registry key every time.
        /// </summary>
        public static string GetU8softroot()
        {
            //获取注册表中安装路径的位置
            RegistryKey FEDCURNode = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath");
            // This reads the default value of the install-path key, and a missing key or value
            // throws here. The three path fields below depend on it at construction.
            string FEDPath = FEDCURNode.GetValue("").ToString();
            // The key handle is closed once the value has been read. Callers append paths that
            // start with a backslash to the returned string.
            FEDCURNode.Close();
            return FEDPath;
        }

        /// <summary>
        /// SQLite creates an empty file here, and the tables are added by the create methods.
        /// </summary>
        public void createNewDatabase()
        {
            // An existing file is reused as it is, together with whatever tables it already holds.
            if (!File.Exists(m_mypathfilepath))
            {
                SQLiteConnection.CreateFile(m_mypathfilepath);
            }
        }

        /// <summary>
        /// The parameter shares the field's name and hides it, so the path passed in decides which
        /// database is opened. This is how IsTableFileExistLine reaches InstallFiles.db and
        /// InstalledState.db.
        /// </summary>
        public SQLiteConnection connectToDatabase(string m_mypathfilepath)
        {
            // Every call opens a new connection, so each caller works on its own connection.
            SQLiteConnection dbConnection = new SQLiteConnection("Data Source="+m_mypathfilepath+";Version=3;");
            dbConnection.Open();

            // Commands created on this connection wait up to 300 seconds before timing out.
            dbConnection.DefaultTimeout = 300;
            return dbConnection;
        }

        /// <summary>
        /// Parameters are positional. Values must follow the order of the "?" marks in the SQL, and
        /// their count must equal the number of marks.
        /// </summary>
        private SQLiteCommand CreateSqlCommand(string sql, SQLiteConnection dbConnection, params object[] values)
        {
            // The command is bound to the connection it is given, so any query runs on whichever
            // database that connection opened.
            SQLiteCommand command = new SQLiteCommand(sql, dbConnection);
            // Each value becomes one unnamed parameter, in array order. An empty array gives a
            // command with no parameters.
            foreach (object value in values)
            {
                SQLiteParameter parameter = new SQLiteParameter();
                // No DbType is set, so the provider infers the type from the value. The generated
                // ID goes in as a string and the flags and version ID go in as integers.
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// The table is created only once, and later runs keep existing rows. All fill methods
        /// write to this table.
        /// </summary>
        public void createTable()
        {
            // The check goes through sqlite_master in the record database only. If a table with
            // this name already exists but has other columns, later inserts that name the missing
            // columns fail.
            if (IsTableExist("InstallAllFileList") == true)
            {
            }
            else
            {
                // The 20 columns built here match, in order, the 20 columns and 20 placeholders of
                // every insert in the fill methods.
                StringBuilder myquerysql = new StringBuilder();
                myquerysql.AppendLine("CREATE TABLE InstallAllFileList(");
                // Under SQLite's affinity rules, "uniqueidentifier" gets numeric affinity. A GUID
                // string cannot be turned into a number, so it is stored as text.
                myquerysql.AppendLine("ID uniqueidentifier NOT NULL,");
                // The nvarchar types get text affinity because their names contain "CHAR", and the
                // length limits are not enforced by SQLite.
                myquerysql.AppendLine("cFileName nvarchar(200) NOT NULL,");
                myquerysql.AppendLine("cFileID nvarchar(128) NOT NULL,");
                myquerysql.AppendLine("cPath nvarchar(500) NOT NULL,");
                myquerysql.AppendLine("cType nvarchar(100) NULL,");
                myquerysql.AppendLine("cDeployType nvarchar(100) NULL,");
                myquerysql.AppendLine("cFilesuffix nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgID nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgInterfaceClassID nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgName nvarchar(200) NULL,");
                myquerysql.AppendLine("cInterfaceName nvarchar(200) NULL,");
                myquerysql.AppendLine("cVersion nvarchar(100) NOT NULL,");
                // cVersionID is NOT NULL and always receives 1000, 1017, 1018 or 1019 from the
                // fill methods.
                myquerysql.AppendLine("cVersionID int NOT NULL,");
                myquerysql.AppendLine("cFileVersion nvarchar(100) NULL,");
                myquerysql.AppendLine("cPatchName nvarchar(500) NULL,");
                myquerysql.AppendLine("cFilePath nvarchar(500) NULL, ");
                myquerysql.AppendLine("cPatchVersion nvarchar(200) NULL,");
                // The bit flag columns get numeric affinity and hold the integers 0 or 1. A row
                // inserted without them gets 0.
                myquerysql.AppendLine("cIsNewAdd bit default 0,");
                myquerysql.AppendLine("cIsInerfaceChange bit default 0,");
                myquerysql.AppendLine("cIsNotIntercept bit default 0) ");

                string myqueryinfor = myquerysql.ToString();

                // The CREATE statement runs on a fresh connection of its own.
                SQLiteCommand command = new SQLiteCommand(myqueryinfor, connectToDatabase(m_mypathfilepath));
                command.ExecuteNonQuery();
            }



        }


        /// <summary>
        /// This builds the same column layout under a separate table name, and the fill methods do
        /// not write to it.
        /// </summary>
        public void createTablePatchIncrease()
        {
            if (IsTableExist("InstallIncreaseFileList") == true)
            {
            }
            else
            {


                StringBuilder myquerysql = new StringBuilder();
                // The name is the only difference from the InstallAllFileList layout.
                myquerysql.AppendLine("CREATE TABLE InstallIncreaseFileList(");
                myquerysql.AppendLine("ID uniqueidentifier NOT NULL,");
                myquerysql.AppendLine("cFileName nvarchar(200) NOT NULL,");
                myquerysql.AppendLine("cFileID nvarchar(128) NOT NULL,");
                myquerysql.AppendLine("cPath nvarchar(500) NOT NULL,");
                myquerysql.AppendLine("cType nvarchar(100) NULL,");
                myquerysql.AppendLine("cDeployType nvarchar(100) NULL,");
                myquerysql.AppendLine("cFilesuffix nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgID nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgInterfaceClassID nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgName nvarchar(200) NULL,");
                myquerysql.AppendLine("cInterfaceName nvarchar(200) NULL,");
                myquerysql.AppendLine("cVersion nvarchar(100) NOT NULL,");
                myquerysql.AppendLine("cVersionID int NOT NULL,");
                myquerysql.AppendLine("cFileVersion nvarchar(100) NULL,");
                myquerysql.AppendLine("cPatchName nvarchar(500) NULL,");
                myquerysql.AppendLine("cFilePath nvarchar(500) NULL, ");
                myquerysql.AppendLine("cPatchVersion nvarchar(200) NULL,");
                myquerysql.AppendLine("cIsNewAdd bit default 0,");
                myquerysql.AppendLine("cIsInerfaceChange bit default 0,");
                myquerysql.AppendLine("cIsNotIntercept bit default 0) ");

                string myqueryinfor = myquerysql.ToString();
                SQLiteCommand command = new SQLiteCommand(myqueryinfor, connectToDatabase(m_mypathfilepath));
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Builds the same layout again under InstallPatchInterfaceChangeFileList, and the fill
        /// methods do not write to this table either.
        /// </summary>
        public void createTablePatchInterfaceChange()
        {
            if (IsTableExist("InstallPatchInterfaceChangeFileList") == true)
            {
            }
            else
            {


                StringBuilder myquerysql = new StringBuilder();
                myquerysql.AppendLine("CREATE TABLE InstallPatchInterfaceChangeFileList(");
                myquerysql.AppendLine("ID uniqueidentifier NOT NULL,");
                myquerysql.AppendLine("cFileName nvarchar(200) NOT NULL,");
                myquerysql.AppendLine("cFileID nvarchar(128) NOT NULL,");
                myquerysql.AppendLine("cPath nvarchar(500) NOT NULL,");
                myquerysql.AppendLine("cType nvarchar(100) NULL,");
                myquerysql.AppendLine("cDeployType nvarchar(100) NULL,");
                myquerysql.AppendLine("cFilesuffix nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgID nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgInterfaceClassID nvarchar(100) NULL,");
                myquerysql.AppendLine("cProgName nvarchar(200) NULL,");
                myquerysql.AppendLine("cInterfaceName nvarchar(200) NULL,");
                myquerysql.AppendLine("cVersion nvarchar(100) NOT NULL,");
                myquerysql.AppendLine("cVersionID int NOT NULL,");
                myquerysql.AppendLine("cFileVersion nvarchar(100) NULL,");
                myquerysql.AppendLine("cPatchName nvarchar(500) NULL,");
                myquerysql.AppendLine("cFilePath nvarchar(500) NULL, ");
                myquerysql.AppendLine("cPatchVersion nvarchar(200) NULL,");
                myquerysql.AppendLine("cIsNewAdd bit default 0,");
                myquerysql.AppendLine("cIsInerfaceChange bit default 0,");
                myquerysql.AppendLine("cIsNotIntercept bit default 0) ");

                string myqueryinfor = myquerysql.ToString();
                SQLiteCommand command = new SQLiteCommand(myqueryinfor, connectToDatabase(m_mypathfilepath));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads one patch XML file and records its entries with all flags 0. Entries are grouped
        /// by whether they carry a class ID, and each group has its own duplicate key.
        /// </summary>
        public void FillTable(string m_myfile)
        {
            XmlDocument xmldoc = new XmlDocument();

            // Load throws on a missing or malformed file before the loop starts, so nothing is
            // written.
            xmldoc.Load(m_myfile);
            // The XPath is taken from the document node, so the root element must be
            // SourceFileConfig. If no node matches, the loop does not run and nothing is recorded.
            XmlNodeList xmlnodelist = xmldoc.SelectNodes("SourceFileConfig/Fileinfos/fileinfo");
            foreach (XmlNode node in xmlnodelist)
            {
                // These attributes are required, and a missing one throws and stops the whole file
                // list. The optional class ID and names default to "".
                string cFileName = (node.Attributes["cFileName"].Value.ToString());
                string cFileID = (node.Attributes["cFileID"].Value.ToString());
                string cPath = (node.Attributes["cPath"].Value.ToString());
                string cType = (node.Attributes["cType"].Value.ToString());
                string cDeployType = (node.Attributes["cDeployType"].Value.ToString());
                string cFilesuffix = (node.Attributes["cFilesuffix"].Value.ToString());
                string cProgID = (node.Attributes["cProgID"].Value.ToString());
                // The attribute indexer returns null for a missing attribute, so .Value throws and
                // the catch leaves the default "".
                string cProgInterfaceClassID = "";
                try
                {
                    cProgInterfaceClassID = (node.Attributes["cProgInterfaceClassID"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgInterfaceClassID = "";
                }

                string cProgName = "";
                try
                {
                    cProgName = (node.Attributes["cProgName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgName = "";
                }
                string cInterfaceName = "";
                try
                {
                    cInterfaceName = (node.Attributes["cInterfaceName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cInterfaceName = "";
                }
                string cVersion = (node.Attributes["cVersion"].Value.ToString());

                // Any cVersion not matched below keeps ID 1000. The three checks compare
                // case-insensitively and are mutually exclusive.
                int cVersionID = 1000;
                // For example, "U8V13.0" lower-cases to "u8v13.0" and gives 1018, while "u8v13"
                // matches none of the three checks and stays at 1000.
                if (cVersion.ToLower() == "u8v12.5".ToLower())
                {
                    cVersionID = 1017;
                }
                if (cVersion.ToLower() == "u8v13.0".ToLower())
                {
                    cVersionID = 1018;
                }
                if (cVersion.ToLower() == "u8v13.1".ToLower())
                {
                    cVersionID = 1019;
                }
                // cFileVersion and cPatchName are also required, so a node without either one ends
                // the whole fill at that point.
                string cFileVersion = (node.Attributes["cFileVersion"].Value.ToString());
                string cPatchName = (node.Attributes["cPatchName"].Value.ToString());
                string cFilePath = "";
                string cPatchVersion = "";

                try
                {
                    // The patch version is built from the third and fourth dash-separated parts of
                    // the patch name. For example, "A-B-12-5-C" gives "12-5".
                    string[] szver = cPatchName.Split('-');
                    cPatchVersion = szver[2] + "-" + szver[3];
                }
                catch (Exception ex)
                {
                    // A name with fewer than four dash-separated parts makes the index throw. For
                    // example, "A-B-12" has only three parts, so cPatchVersion becomes the whole
                    // name "A-B-12".
                    cPatchVersion = cPatchName;
                }


                // Inserts and updates for this node run on this connection, while each existence
                // check opens its own.
                SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
                string addSql = "insert into InstallAllFileList (ID ,cFileName,cFileID ,cPath ,cType ,cDeployType ,cFilesuffix ,cProgID ,cProgInterfaceClassID ,cProgName,cInterfaceName ,cVersion ,cVersionID ,cFileVersion ,cPatchName,cFilePath,cPatchVersion,cIsNewAdd,cIsInerfaceChange,cIsNotIntercept) values (";
                // Twenty placeholders, one for each column named above and each entry of
                // addValues.
                addSql = addSql + "?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?";

                addSql += ")";
                // The values follow the column order. The last three are cIsNewAdd,
                // cIsInerfaceChange and cIsNotIntercept, all 0 here, and the ID is a new GUID
                // string for each node.
                object[] addValues = new object[] { Guid.NewGuid().ToString(), cFileName, cFileID, cPath, cType, cDeployType, cFilesuffix, cProgID, cProgInterfaceClassID, cProgName, cInterfaceName, cVersion, cVersionID, cFileVersion, cPatchName, cFilePath, cPatchVersion, 0, 0, 0 };

                // && binds tighter than ||. This branch is taken when there is no class ID and at
                // least one of the program or interface names is empty.
                if (cProgInterfaceClassID == "" && cProgName == "" || cProgInterfaceClassID == "" && cInterfaceName == "")
                {
                    // A plain file counts as already recorded when path, type, deploy type and
                    // patch name match, so rerunning the same patch adds no duplicates.
                    string isfile_sql = "select COUNT(*) as COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cPatchName=?";
                    // "Ctype" in the query matches the cType column because SQLite column names
                    // are case-insensitive.
                    bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cPatchName);

                    if (is_exist == false)
                    {
                        // The console echo shows the SQL with its "?" marks only, not the bound
                        // values.
                        Console.WriteLine(addSql);
                        SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    // A record with an empty class ID but both names set fails the first test and
                    // also both tests below, so it is not recorded.
                    if (cProgInterfaceClassID != "" && cProgName != "")
                    {
                        // Entries with a class ID and a program name are keyed also on that name
                        // and class ID, so the same path under two programs gives two rows.
                        string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=? and cPatchName=?";
                        bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID, cPatchName);

                        if (is_exist == false)
                        {
                            Console.WriteLine(addSql);
                            SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                            command.ExecuteNonQuery();
                        }
                    }

                    // When both program and interface names are set with a class ID, both branches
                    // can run. Each can insert a row carrying the same generated ID.
                    if (cProgInterfaceClassID != "" && cInterfaceName != "")
                    {
                        // The interface-name key works the same way, with cInterfaceName in place
                        // of cProgName.
                        string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=? and cPatchName=?";
                        bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID, cPatchName);

                        if (is_exist == false)
                        {
                            Console.WriteLine(addSql);
                            SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Takes the same XML input as FillTable but records only files the setup database does not
        /// already know. Those rows are marked as newly added.
        /// </summary>
        public void FillTableFileIncrease(string m_myfile)
        {
            XmlDocument xmldoc = new XmlDocument();

            xmldoc.Load(m_myfile);
            XmlNodeList xmlnodelist = xmldoc.SelectNodes("SourceFileConfig/Fileinfos/fileinfo");
            foreach (XmlNode node in xmlnodelist)
            {
                string cFileName = (node.Attributes["cFileName"].Value.ToString());
                string cFileID = (node.Attributes["cFileID"].Value.ToString());
                string cPath = (node.Attributes["cPath"].Value.ToString());
                string cType = (node.Attributes["cType"].Value.ToString());
                string cDeployType = (node.Attributes["cDeployType"].Value.ToString());
                string cFilesuffix = (node.Attributes["cFilesuffix"].Value.ToString());
                string cProgID = (node.Attributes["cProgID"].Value.ToString());
                string cProgInterfaceClassID = "";
                try
                {
                    cProgInterfaceClassID = (node.Attributes["cProgInterfaceClassID"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgInterfaceClassID = "";
                }

                string cProgName = "";
                try
                {
                    cProgName = (node.Attributes["cProgName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgName = "";
                }
                string cInterfaceName = "";
                try
                {
                    cInterfaceName = (node.Attributes["cInterfaceName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cInterfaceName = "";
                }
                string cVersion = (node.Attributes["cVersion"].Value.ToString());

                int cVersionID = 1000;
                if (cVersion.ToLower() == "u8v12.5".ToLower())
                {
                    cVersionID = 1017;
                }
                if (cVersion.ToLower() == "u8v13.0".ToLower())
                {
                    cVersionID = 1018;
                }
                if (cVersion.ToLower() == "u8v13.1".ToLower())
                {
                    cVersionID = 1019;
                }
                string cFileVersion = (node.Attributes["cFileVersion"].Value.ToString());
                string cPatchName = (node.Attributes["cPatchName"].Value.ToString());
                string cFilePath = "";
                string cPatchVersion = "";

                try
                {
                    string[] szver = cPatchName.Split('-');
                    cPatchVersion = szver[2] + "-" + szver[3];
                }
                catch (Exception ex)
                {
                    cPatchVersion = cPatchName;
                }


                SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
                string addSql = "insert into InstallAllFileList (ID ,cFileName,cFileID ,cPath ,cType ,cDeployType ,cFilesuffix ,cProgID ,cProgInterfaceClassID ,cProgName,cInterfaceName ,cVersion ,cVersionID ,cFileVersion ,cPatchName,cFilePath,cPatchVersion,cIsNewAdd,cIsInerfaceChange,cIsNotIntercept ) values (";
                addSql = addSql + "?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?";

                addSql += ")";
                // Compared with FillTable, only the flags differ: cIsNewAdd starts as 1 on new
                // rows.
                object[] addValues = new object[] { Guid.NewGuid().ToString(), cFileName, cFileID, cPath, cType, cDeployType, cFilesuffix, cProgID, cProgInterfaceClassID, cProgName, cInterfaceName, cVersion, cVersionID, cFileVersion, cPatchName, cFilePath, cPatchVersion, 1, 0, 0 };

                string mytablefilesql = "";

                if (cProgInterfaceClassID == "" && cProgName == "" || cProgInterfaceClassID == "" && cInterfaceName == "")
                {
                    // This lookup in the setup database ignores the patch name, so a path listed
                    // there for any release counts as already shipped.
                    mytablefilesql = "select COUNT(*) as COUNT from InstallFilePath where cPath=? and Ctype=? and cDeployType=?";
                    // A file is left out when the setup database already lists it in
                    // InstallFilePath, or when its path is on the built-in exclusion rules. Only
                    // files new to this patch are recorded.
                    bool is_notadd = IsTableFileExistLine(mytablefilesql, m_setuppathfile, cPath, cType, cDeployType) || IsInNotAddFileContains(cPath);
                    if (is_notadd == false)
                    {
                        // After the setup check, the record table is checked by patch, so the same
                        // file can be recorded again for each patch that brings it.
                        string isfile_sql = "select COUNT(*) as COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cPatchName=?";
                        bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cPatchName);

                        if (is_exist == false)
                        {
                            Console.WriteLine(addSql);
                            SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            // A row from an earlier pass over the same patch is kept and only gets
                            // its new-add flag set, instead of a second row being inserted.
                            string updsql = "update InstallAllFileList set cIsNewAdd=1 where cPath=? and Ctype=? and cDeployType=? and cPatchName=?";
                            Console.WriteLine(updsql);
                            SQLiteCommand command = CreateSqlCommand(updsql, dbConnection, cPath, cType, cDeployType, cPatchName);
                            command.ExecuteNonQuery();

                        }
                    }
                }
                else
                {
                    if (cProgInterfaceClassID != "" && cProgName != "")
                    {
                        // Registered components are compared against RegistryFiles in the setup
                        // database, not InstallFilePath.
                        mytablefilesql = "select count(*) AS COUNT from RegistryFiles where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=?";

                        // The || stops early, so IsInNotAddFileContains runs only when
                        // RegistryFiles has no matching row.
                        bool is_notadd = IsTableFileExistLine(mytablefilesql, m_setuppathfile, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID) || IsInNotAddFileContains(cPath);
                        if (is_notadd == false)
                        {
                            string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=? and cPatchName=?";
                            bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID, cPatchName);

                            if (is_exist == false)
                            {
                                Console.WriteLine(addSql);
                                SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                // The update is scoped to this patch's row, so rows of other
                                // patches with the same path keep their flags.
                                string updsql = "update InstallAllFileList set cIsNewAdd=1 where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=? and cPatchName=?";
                                Console.WriteLine(updsql);
                                SQLiteCommand command = CreateSqlCommand(updsql, dbConnection, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID, cPatchName);
                                command.ExecuteNonQuery();

                            }
                        }
                    }

                    if (cProgInterfaceClassID != "" && cInterfaceName != "")
                    {
                        // This is the same check keyed on the interface name, so an entry with
                        // both names set is checked and flagged under each key.
                        mytablefilesql = "select count(*) AS COUNT from RegistryFiles where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=?";

                        bool is_notadd = IsTableFileExistLine(mytablefilesql, m_setuppathfile, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID) || IsInNotAddFileContains(cPath);
                        if (is_notadd == false)
                        {

                            string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=? and cPatchName=?";
                            bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID, cPatchName);

                            if (is_exist == false)
                            {
                                Console.WriteLine(addSql);
                                SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                string updsql = "update InstallAllFileList set cIsNewAdd=1 where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=? and cPatchName=?";
                                Console.WriteLine(updsql);
                                SQLiteCommand command = CreateSqlCommand(updsql, dbConnection, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID, cPatchName);
                                command.ExecuteNonQuery();

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks interface changes for registered components that the setup database does not list
        /// under the same path, type, deploy type, name and class ID.
        /// </summary>
        public void FillTableFileInterfaceChange(string xmlfilepath)
        {
            XmlDocument xmldoc = new XmlDocument();

            xmldoc.Load(xmlfilepath);
            XmlNodeList xmlnodelist = xmldoc.SelectNodes("SourceFileConfig/Fileinfos/fileinfo");
            foreach (XmlNode node in xmlnodelist)
            {
                string cFileName = (node.Attributes["cFileName"].Value.ToString());
                string cFileID = (node.Attributes["cFileID"].Value.ToString());
                string cPath = (node.Attributes["cPath"].Value.ToString());
                string cType = (node.Attributes["cType"].Value.ToString());
                string cDeployType = (node.Attributes["cDeployType"].Value.ToString());
                string cFilesuffix = (node.Attributes["cFilesuffix"].Value.ToString());
                string cProgID = (node.Attributes["cProgID"].Value.ToString());
                string cProgInterfaceClassID = "";
                try
                {
                    cProgInterfaceClassID = (node.Attributes["cProgInterfaceClassID"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgInterfaceClassID = "";
                }

                string cProgName = "";
                try
                {
                    cProgName = (node.Attributes["cProgName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgName = "";
                }
                string cInterfaceName = "";
                try
                {
                    cInterfaceName = (node.Attributes["cInterfaceName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cInterfaceName = "";
                }
                string cVersion = (node.Attributes["cVersion"].Value.ToString());

                int cVersionID = 1000;
                if (cVersion.ToLower() == "u8v12.5".ToLower())
                {
                    cVersionID = 1017;
                }
                if (cVersion.ToLower() == "u8v13.0".ToLower())
                {
                    cVersionID = 1018;
                }
                if (cVersion.ToLower() == "u8v13.1".ToLower())
                {
                    cVersionID = 1019;
                }
                string cFileVersion = (node.Attributes["cFileVersion"].Value.ToString());
                string cPatchName = (node.Attributes["cPatchName"].Value.ToString());
                string cFilePath = "";
                string cPatchVersion = "";

                try
                {
                    string[] szver = cPatchName.Split('-');
                    cPatchVersion = szver[2] + "-" + szver[3];
                }
                catch (Exception ex)
                {
                    cPatchVersion = cPatchName;
                }


                SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
                string addSql = "insert into InstallAllFileList (ID ,cFileName,cFileID ,cPath ,cType ,cDeployType ,cFilesuffix ,cProgID ,cProgInterfaceClassID ,cProgName,cInterfaceName ,cVersion ,cVersionID ,cFileVersion ,cPatchName,cFilePath,cPatchVersion,cIsNewAdd,cIsInerfaceChange,cIsNotIntercept  ) values (";
                addSql = addSql + "?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?";

                addSql += ")";
                // Only cIsInerfaceChange starts as 1 on rows inserted here.
                object[] addValues = new object[] { Guid.NewGuid().ToString(), cFileName, cFileID, cPath, cType, cDeployType, cFilesuffix, cProgID, cProgInterfaceClassID, cProgName, cInterfaceName, cVersion, cVersionID, cFileVersion, cPatchName, cFilePath, cPatchVersion, 0, 1, 0 };

                string mytablefilesql = "";

                // Interface-change tracking applies only to entries with a class ID. Plain files
                // are ignored here.
                if (cProgInterfaceClassID == "" && cProgName == "" || cProgInterfaceClassID == "" && cInterfaceName == "")
                {
                }
                else
                {
                    if (cProgInterfaceClassID != "" && cProgName != "")
                    {
                        mytablefilesql = "select count(*) AS COUNT from RegistryFiles where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=?";

                        // A RegistryFiles match means the component is already listed by the setup
                        // database, so nothing is inserted or flagged for it.
                        bool is_notadd = IsTableFileExistLine(mytablefilesql, m_setuppathfile, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID) || IsInNotAddFileContains(cPath);
                        if (is_notadd == false)
                        {

                            string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=? and cPatchName=?";
                            bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID, cPatchName);

                            if (is_exist == false)
                            {
                                Console.WriteLine(addSql);
                                SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                // An existing row is only flagged here, so a file can carry both
                                // the new-add and the interface-change flags.
                                string updsql = "update InstallAllFileList set cIsInerfaceChange=1 where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=? and cPatchName=?";
                                Console.WriteLine(updsql);
                                SQLiteCommand command = CreateSqlCommand(updsql, dbConnection, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID, cPatchName);
                                command.ExecuteNonQuery();

                            }
                        }
                    }

                    if (cProgInterfaceClassID != "" && cInterfaceName != "")
                    {
                        mytablefilesql = "select count(*) AS COUNT from RegistryFiles where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=?";

                        bool is_notadd = IsTableFileExistLine(mytablefilesql, m_setuppathfile, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID) || IsInNotAddFileContains(cPath);
                        if (is_notadd == false)
                        {

                            string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=? and cPatchName=?";
                            bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID, cPatchName);

                            if (is_exist == false)
                            {
                                Console.WriteLine(addSql);
                                SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                string updsql = "update InstallAllFileList set cIsInerfaceChange=1 where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=? and cPatchName=?";
                                Console.WriteLine(updsql);
                                SQLiteCommand command = CreateSqlCommand(updsql, dbConnection, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID, cPatchName);
                                command.ExecuteNonQuery();

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes this patch's rows from the record table, and the catch below swallows any
        /// failure.
        /// </summary>
        public void UninstallFileinfoBySpidNameForMySqlLite(string SpidName)
        {
            try
            {
                // If the table was never created, uninstall does nothing.
                if (IsTableExist("InstallAllFileList"))
                {
                    // Patch names beginning "HY-" in any letter case go through the keep-list
                    // path. All other patches lose every row with that exact cPatchName.
                    if (SpidName.ToUpper().StartsWith("HY-") == true)
                    {
                        UninstallFileinfoBySpidNameHyProductForMySqlLite(SpidName);
                    }
                    else
                    {
                        SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
                        // The = comparison uses SQLite's default binary collation, so "Patch-1"
                        // does not match a stored "patch-1". Rows go regardless of their flags.
                        string deleteSql = "delete from InstallAllFileList where cPatchName=?";
                        Console.WriteLine(deleteSql);
                        SQLiteCommand command = CreateSqlCommand(deleteSql, dbConnection, SpidName);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
            }



        }
        /// <summary>
        /// The delete of files not on the keep-list must run before UpdateMinCpatchVersion, so that
        /// only kept files are left for this patch when the versions are rewritten.
        /// </summary>
        private void UninstallFileinfoBySpidNameHyProductForMySqlLite(string SpidName)
        {
            List<string> hyconfigfiles = ReadNoDeleteFileList();
            // With an empty or missing keep-list nothing is deleted for an HY- patch, because the
            // NOT IN delete below needs at least one name.
            if (hyconfigfiles.Count == 0)
            {
                return;
            }
            string cfilename = "";
            // The patch name is added first, followed by the kept names in list order, to line up
            // with the single cPatchName mark and then the NOT IN marks.
            List<object> deleteValues = new List<object>();
            deleteValues.Add(SpidName);
            foreach (string item in hyconfigfiles)
            {
                cfilename = cfilename + "?,";
                deleteValues.Add(item);
            }
            // This drops the trailing comma left by the loop. For example, three names give
            // "?,?,?".
            if (cfilename.EndsWith(","))
            {
                cfilename = cfilename.Substring(0, cfilename.LastIndexOf(","));
            }
            // This delete runs outside any transaction, so it stays in effect even if a later
            // per-file step rolls back.
            SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
            // The NOT IN list holds one "?" per kept file name, bound after the patch name. Rows
            // of this patch whose file name is in the keep-list survive this delete.
            string deleteSql = "delete from  installallfilelist where cPatchName=? AND cFileName NOT IN (" + cfilename + ")";
            Console.WriteLine(deleteSql);
            SQLiteCommand command = CreateSqlCommand(deleteSql, dbConnection, deleteValues.ToArray());
            command.ExecuteNonQuery();
            this.UpdateMinCpatchVersion(SpidName, hyconfigfiles);
        }

        /// <summary>
        /// For each kept file, finds this patch's row that sits at the lowest stored patch version
        /// for the file's path across all patches. It deletes this patch's other rows of the file
        /// and writes the chosen row's version back lowered by one.
        /// </summary>
        private void UpdateMinCpatchVersion(string SpidName, List<string> hyconfigfiles)
        {
            string sql = "";
            string mycpatchversion = "";
            string myid = "";
            int largeversion = 0;
            int smallversion = 0;
            foreach (string item in hyconfigfiles)
            {
                //获取最小版本文件
                myid = "";
                // MIN compares the text values, so "12-5" sorts below "9-1" because "1" comes
                // before "9". The chosen row is the smallest by text, not by number.
                sql = "select * from installallfilelist a  inner join (select MIN(cpatchversion) as cpatchversion,cpath from installallfilelist group by cpath) b on a.cpatchversion=b.cpatchversion and a.cpath=b.cpath where a.cPatchName=? and a.cFileName=? order by  cIsNewAdd desc,cIsInerfaceChange desc";
                SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
                if (dbConnection.State != ConnectionState.Open)
                {
                    dbConnection.Open();
                }
                // Each keep-list item runs in its own transaction on its own connection. A failure
                // rolls back only that item, and the loop goes on with the next one.
                SQLiteTransaction tran = dbConnection.BeginTransaction();
                try
                {
                    // The patch name and the kept file name bind to a.cPatchName and a.cFileName,
                    // in that order.
                    SQLiteCommand dbcommand_select = CreateSqlCommand(sql, dbConnection, SpidName, item);
                    dbcommand_select.Transaction = tran;
                    SQLiteDataReader reader_select = dbcommand_select.ExecuteReader();


                    // Every row overwrites the previous values, so the last row read wins. Under
                    // the descending flag order, that is the row with the lowest flag values.
                    while (reader_select.Read())
                    {
                        mycpatchversion = reader_select["cpatchversion"].ToString();
                        myid = (reader_select["ID"].ToString());

                    }
                    reader_select.Close();
                    // When another patch holds the file's lowest version, this patch has no row
                    // here, and its rows of the file are left as they are.
                    if (myid == "")
                    {
                        continue;
                    }

                    // The ID is passed as a LIKE pattern with no wildcards, so every row of this
                    // patch and file except the chosen row is deleted. Only one record per kept
                    // file survives.
                    sql = "delete from InstallAllFileList where cPatchName=? AND cFileName=? AND ID NOT LIKE ?";

                    Console.WriteLine(sql);
                    SQLiteCommand command = CreateSqlCommand(sql, dbConnection, SpidName, item, myid);
                    // This delete shares the item's transaction with the update below, so both are
                    // committed or rolled back together.
                    command.ExecuteNonQuery();
                    // A version without "-" is not parsed. largeversion and smallversion then keep
                    // the values from the previous keep-list item, or 0 on the first item, so the
                    // row is written as "-1--1".
                    if (mycpatchversion.Contains("-") == true)
                    {
                        string[] szver = mycpatchversion.Split('-');
                        // A fallback version made from a whole patch name, such as "HY-X",
                        // contains "-" but "HY" is not numeric. int.Parse then throws and the
                        // catch rolls back this item's delete.
                        largeversion = int.Parse(szver[0].ToString());
                        smallversion = int.Parse(szver[1].ToString());
                    }

                    sql = "update InstallAllFileList set cpatchversion=? where id=?";
                    // Both parts of the stored patch version are lowered by one before it is
                    // written back. For example, "12-5" becomes "11-4". The result is a string, so
                    // later MIN() comparisons on it are text comparisons.
                    SQLiteCommand command1 = CreateSqlCommand(sql, dbConnection, (largeversion - 1).ToString() + "-" + (smallversion - 1).ToString(), myid);
                    command1.ExecuteNonQuery();
                    // The commit makes the delete and the version rewrite permanent as one unit
                    // for this kept file.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back restores the rows deleted for this item. The loop then goes on
                    // to the next kept file.
                    tran.Rollback();
                    tran.Dispose();

                    dbConnection.Close();
                    dbConnection.Dispose();

                }
                finally
                {
                    // The finally block also runs after the continue above and after the catch, so
                    // every item's transaction and connection are released before the next item.
                    tran.Dispose();
                    dbConnection.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns the kept file names in document order. Duplicates are kept, because nothing
        /// checks for them.
        /// </summary>
        private List<string> ReadNoDeleteFileList()
        {
            List<string> hyconfigfilelist = new List<string>();

            // The keep-list file sits at a fixed location under the install root.
            string hyconfigfile = GetU8softroot() + @"\HY\Client\HY_COMMON\Hy_SmartClientCommon.xml";
            if (File.Exists(hyconfigfile))
            {
                XmlDocument xmldoc = new XmlDocument();
                // A malformed keep-list file makes Load throw. The exception leaves this method
                // and is swallowed by the uninstall catch, before anything has been deleted.
                xmldoc.Load(hyconfigfile);
                // Only root/keepafterrun/file entries are read, and a missing config file yields
                // an empty list.
                XmlNodeList xmlnodelist = xmldoc.SelectNodes("root/keepafterrun/file");
                foreach (XmlNode node in xmlnodelist)
                {
                    // Entries with an empty cfile are skipped, but a missing cfile attribute
                    // throws.
                    string cfilename = (node.Attributes["cfile"].Value.ToString());
                    if (cfilename.Length > 0)
                    {
                        hyconfigfilelist.Add(cfilename);
                    }
                }
            }
            return hyconfigfilelist;
        }
        /// <summary>
        /// Records files that InstalledState.db lists as installed with bState=1, and marks them
        /// with cIsNotIntercept. The file must exist, which the caller checks first.
        /// </summary>
        public void FillSmartclientTable(string m_filepath)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(m_filepath);
            XmlNodeList xmlnodelist = xmldoc.SelectNodes("SourceFileConfig/Fileinfos/fileinfo");
            foreach (XmlNode node in xmlnodelist)
            {
                string cFileName = (node.Attributes["cFileName"].Value.ToString());
                string cFileID = (node.Attributes["cFileID"].Value.ToString());
                string cPath = (node.Attributes["cPath"].Value.ToString());
                string cType = (node.Attributes["cType"].Value.ToString());
                string cDeployType = (node.Attributes["cDeployType"].Value.ToString());
                string cFilesuffix = (node.Attributes["cFilesuffix"].Value.ToString());
                string cProgID = (node.Attributes["cProgID"].Value.ToString());
                string cProgInterfaceClassID = "";
                try
                {
                    cProgInterfaceClassID = (node.Attributes["cProgInterfaceClassID"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgInterfaceClassID = "";
                }

                string cProgName = "";
                try
                {
                    cProgName = (node.Attributes["cProgName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cProgName = "";
                }
                string cInterfaceName = "";
                try
                {
                    cInterfaceName = (node.Attributes["cInterfaceName"].Value.ToString());
                }
                catch (Exception ex)
                {
                    cInterfaceName = "";
                }
                string cVersion = (node.Attributes["cVersion"].Value.ToString());

                int cVersionID = 1000;
                if (cVersion.ToLower() == "u8v12.5".ToLower())
                {
                    cVersionID = 1017;
                }
                if (cVersion.ToLower() == "u8v13.0".ToLower())
                {
                    cVersionID = 1018;
                }
                if (cVersion.ToLower() == "u8v13.1".ToLower())
                {
                    cVersionID = 1019;
                }
                string cFileVersion = (node.Attributes["cFileVersion"].Value.ToString());
                string cPatchName = (node.Attributes["cPatchName"].Value.ToString());
                string cFilePath = "";
                string cPatchVersion = "";

                try
                {
                    string[] szver = cPatchName.Split('-');
                    cPatchVersion = szver[2] + "-" + szver[3];
                }
                catch (Exception ex)
                {
                    cPatchVersion = cPatchName;
                }


                SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
                string addSql = "insert into InstallAllFileList (ID ,cFileName,cFileID ,cPath ,cType ,cDeployType ,cFilesuffix ,cProgID ,cProgInterfaceClassID ,cProgName,cInterfaceName ,cVersion ,cVersionID ,cFileVersion ,cPatchName,cFilePath,cPatchVersion,cIsNewAdd,cIsInerfaceChange,cIsNotIntercept) values (";
                addSql = addSql + "?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?";

                addSql += ")";
                // Only cIsNotIntercept starts as 1 on rows inserted here.
                object[] addValues = new object[] { Guid.NewGuid().ToString(), cFileName, cFileID, cPath, cType, cDeployType, cFilesuffix, cProgID, cProgInterfaceClassID, cProgName, cInterfaceName, cVersion, cVersionID, cFileVersion, cPatchName, cFilePath, cPatchVersion, 0, 0, 1 };

                // The installed-state lookup matches on path only.
                string mysql = "select COUNT(*) as COUNT from installedfiles where cPath=? and bState=1 ";
                if (cProgInterfaceClassID == "" && cProgName == "" || cProgInterfaceClassID == "" && cInterfaceName == "")
                {
                    string isfile_sql = "select COUNT(*) as COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=?";

                    // The row is inserted only when it is not yet recorded and InstalledState.db
                    // lists the path with bState=1. This first query does not filter on patch
                    // name, so a path recorded for any patch counts as already present.
                    bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType) || IsTableFileExistLine(mysql, m_myNotIntercept, cPath) == false;
                    // For example, a path already recorded under any patch makes is_exist true and
                    // goes to the update branch. A path missing from InstalledState.db also lands
                    // there, but then nothing happens, because the update also needs the
                    // installed-state match.
                    if (is_exist == false)
                    {
                        Console.WriteLine(addSql);
                        SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                        command.ExecuteNonQuery();
                    }
                    else
                    {

                        // An existing record is flagged as not intercepted only when the
                        // installed-state database confirms the path.
                        if (IsTableFileExistLine(mysql, m_myNotIntercept, cPath) == true)
                        {
                            // Unlike the insert check, this update is scoped to this patch, so if
                            // the path was recorded only under another patch, no row changes.
                            string myupdsql = "update InstallAllFileList set cIsNotIntercept=1 where cPath=? and Ctype=? and cDeployType=? and cPatchName=?";
                            Console.WriteLine(myupdsql);
                            SQLiteCommand command = CreateSqlCommand(myupdsql, dbConnection, cPath, cType, cDeployType, cPatchName);
                            command.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    if (cProgInterfaceClassID != "" && cProgName != "")
                    {
                        string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=? and cPatchName=?";

                        // For class-ID entries the record check does include the patch name,
                        // unlike the plain-file check above.
                        bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID, cPatchName) || IsTableFileExistLine(mysql, m_myNotIntercept, cPath) == false;
                        if (is_exist == false)
                        {
                            Console.WriteLine(addSql);
                            SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            // The installed-state lookup runs again here, and it opens one more
                            // connection to InstalledState.db.
                            if (IsTableFileExistLine(mysql, m_myNotIntercept, cPath) == true)
                            {
                                string myupdsql = "update InstallAllFileList set cIsNotIntercept=1 where cPath=? and Ctype=? and cDeployType=? and cProgName=? and cProgInterfaceClassID=? and cPatchName=?";
                                Console.WriteLine(myupdsql);
                                SQLiteCommand command = CreateSqlCommand(myupdsql, dbConnection, cPath, cType, cDeployType, cProgName, cProgInterfaceClassID, cPatchName);
                                command.ExecuteNonQuery();
                            }
                        }
                    }

                    if (cProgInterfaceClassID != "" && cInterfaceName != "")
                    {
                        string isfile_sql = "select count(*) AS COUNT from InstallAllFileList where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=? and cPatchName=?";


                        bool is_exist = IsTableFileExistLine(isfile_sql, m_mypathfilepath, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID, cPatchName) || IsTableFileExistLine(mysql, m_myNotIntercept, cPath) == false;
                        if (is_exist == false)
                        {
                            Console.WriteLine(addSql);
                            SQLiteCommand command = CreateSqlCommand(addSql, dbConnection, addValues);
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            if (IsTableFileExistLine(mysql, m_myNotIntercept, cPath) == true)
                            {
                                string myupdsql = "update InstallAllFileList set cIsNotIntercept=1 where cPath=? and Ctype=? and cDeployType=? and cInterfaceName=? and cProgInterfaceClassID=? and cPatchName=?";
                                Console.WriteLine(myupdsql);
                                SQLiteCommand command = CreateSqlCommand(myupdsql, dbConnection, cPath, cType, cDeployType, cInterfaceName, cProgInterfaceClassID, cPatchName);
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints the name and score of each row of a highscores table in the record database,
        /// highest score first. None of the create methods here build that table.
        /// </summary>
        public void printHighscores()
        {
            SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
            string mysql = "select * from highscores order by score desc";

            SQLiteCommand command = new SQLiteCommand(mysql, dbConnection);
            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                Console.WriteLine("Name: " + reader["name"] + "\tScore: " + reader["score"]);

        }

        /// <summary>
        /// Always looks in the record database, whatever database the caller is working with.
        /// </summary>
        public  bool IsTableExist(string tablename)
        {
            bool m_return = false;
            SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
            string mysql = "SELECT COUNT(*) AS COUNT FROM sqlite_master where type='table' and name=?";
            SQLiteCommand command = CreateSqlCommand(mysql, dbConnection, tablename);
            SQLiteDataReader reader = command.ExecuteReader();
            // COUNT(*) always returns exactly one row, so the loop body runs once.
            while (reader.Read())
            {

                // The table name is bound as a parameter and compared against sqlite_master, and
                // table name matching there is case-sensitive.
                if (int.Parse(reader["COUNT"].ToString()) > 0)
                {
                    m_return = true;
                }
            }
            reader.Close();
            command.Dispose();
            dbConnection.Close();
            return m_return;
        }

        /// <summary>
        /// The three-argument call with an empty array resolves to the params overload, which then
        /// binds no values.
        /// </summary>
        public bool IsTableFileExistLine(string m_sql, string m_mypathfilepath)
        {
            // This overload runs the query with no bound parameters.
            return IsTableFileExistLine(m_sql, m_mypathfilepath, new object[0]);
        }

        /// <summary>
        /// The given path picks the database, so the same helper answers questions about the record
        /// database, InstallFiles.db and InstalledState.db. The values must match the query's "?"
        /// marks in order and number.
        /// </summary>
        public bool IsTableFileExistLine(string m_sql, string m_mypathfilepath, params object[] values)
        {
            bool m_return = false;
            SQLiteConnection dbConnection = connectToDatabase(m_mypathfilepath);
            SQLiteCommand command = CreateSqlCommand(m_sql, dbConnection, values);
            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {

                // Every query passed in must return a column aliased COUNT. The result is true if
                // any row has a count above zero.
                if (int.Parse(reader["COUNT"].ToString()) > 0)
                {
                    m_return = true;
                }
            }
            reader.Close();
            command.Dispose();
            dbConnection.Close();
            return m_return;
        }
        /// <summary>
        /// Returns true when a path should not be recorded as a new file. The need-add list
        /// overrides the other exclusions, except for the bare license.rtf case.
        /// </summary>
        public bool IsInNotAddFileContains(string cPath)
        {
            bool m_return = false;

            // A bare "license.rtf" with no folder is always excluded, and the need-add list is not
            // consulted for it.
            if (cPath.Contains(@"\") == false && cPath.ToLower().ToString() == "license.rtf".ToLower().ToString())
            {
                m_return = true;
                return m_return;
            }
            // With no backslash LastIndexOf returns -1, so the whole path is treated as the file
            // name.
            int lastindex = cPath.LastIndexOf('\\');
            // For example, "bin\sub\Foo.resources" gives "Foo.resources". The .txt rule below
            // still tests the full path.
            string filename = cPath.Substring(lastindex + 1);
            // Paths ending in .U8XAml, .resources or UDesktop.exe, and .txt files under the
            // FileManager accessories folder, are excluded. All comparisons are case-insensitive.
            if (filename.ToLower().EndsWith(".U8XAml".ToLower().ToString()) || filename.ToLower().EndsWith(".resources".ToLower().ToString()) || filename.ToLower().EndsWith("UDesktop.exe".ToLower().ToString()) || (cPath.ToLower().Contains(@"\FileManager\UFFileManagerServices\Accessories".ToLower().ToString()) && cPath.ToLower().EndsWith(".txt")))
            {
                m_return = true;
            }
            // The need-add list overrides the exclusions above, so the listed resource files are
            // still recorded.
            if (IsNeedAddFileContains(filename))
            {
                // For example, "bin\Resources.zh-CN.resources" first matches the .resources rule
                // and then the need-add list, so the method returns false and the file is
                // recorded.
                m_return = false;
            }
            return m_return;
        }
        /// <summary>
        /// Returns true when the file name appears anywhere inside the fixed comma-joined list,
        /// compared case-insensitively.
        /// </summary>
        public bool IsNeedAddFileContains(string m_filename)
        {
            bool m_return = false;
            // The names are joined with commas and no spaces, and the list is searched as one
            // string rather than split into separate names.
            string m_needaddfile = @"Resources.en-US.resources,Resources.zh-CN.resources,Resources.zh-TW.resources,Peldavik.Uap.Oba.U8.Plugins.en-US.resources,Peldavik.Uap.Oba.U8.Pluginsja-JP.resources,Peldavik.Uap.Oba.U8.Plugins.zh-CN.resources,Peldavik.Uap.Oba.U8.Plugins.zh-TW.resources";
            // This is a substring test on the comma-joined list, not an exact name match. For
            // example, "en-US.resources" or "resources" also returns true.
            if (m_needaddfile.ToLower().Contains(m_filename.ToLower()))
            {
                m_return = true;
            }
            return m_return;
        }


    }
}
