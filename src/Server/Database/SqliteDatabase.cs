namespace Elravo.Server.Server.Database
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.SQLite;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Threading;

	using Elravo.Server.Shared.Rows;
	using Elravo.Tools.Licensing;
	using Elravo.Utils;
	using Elravo.Utils.Data;
	using Elravo.Utils.Logger;
	using Elravo.Utils.Manifests;
	using Elravo.Utils.StaticUtils;
	using Lock = Elravo.Server.Shared.Rows.Lock;

	public class SqliteDatabase : DatabaseBase
	{
		private enum SetupResult
		{
			Ok,
			NeedsDrop,
			Failed
		}

		private const string DbName = "ElravoServer.db";
		private const int DefaultPageCount = 2000;

		private SQLiteConnection mConnection;


		private static readonly byte[] DbPassword = Encoding.UTF8.GetBytes("DB_PASSWORD_PLACEHOLDER");

		/// <summary>
		/// Order matters: Open treats index 0 as the encrypted key and index 1 (null) as no
		/// password when deciding how to re-key.
		/// </summary>
		private static readonly byte[][] PwToCheck = new[] { DbPassword, null };

		private readonly ILogger mCmdLogger;

		/// <summary>
		/// Prepared commands keyed by table name, built on first use.
		/// </summary>
		private readonly Dictionary<string, SQLiteCommand> mInsertStatements;

		private readonly Dictionary<string, SQLiteCommand> mUpdateStatements;

		private string mDbFullFileName;

		private int mMaxClientId;

		public ApplicationManifest Manifest { get; private set; }

		/// <summary>
		/// True while a connection object exists, whatever its State.
		/// </summary>
		public override bool IsOpen
		{
			get { return (this.mConnection != null); }
		}


		public SqliteDatabase()
		{
			this.Manifest = ApplicationManifest.Instance;
			this.mInsertStatements = new Dictionary<string, SQLiteCommand>();
			this.mUpdateStatements = new Dictionary<string, SQLiteCommand>();

			// SQL text goes to SqlCmd.log only with the sqllog switch; otherwise it is discarded.
			this.mCmdLogger = new DummyLogger();
			if (CommandLineParams.HasSwitch("sqllog"))
			{
				this.mCmdLogger = new FileLogger(this.Manifest.LogPath + "SqlCmd.log", true);
			}
		}


		/// <summary>
		/// Doubles single quotes and wraps the text in quotes; null gives a bare NULL. Example:
		/// O'Neil becomes 'O''Neil'.
		/// </summary>
		private string QuotedEscapeSql(string aText)
		{
			if (aText == null)
			{
				return "NULL";
			}
			else
			{
				return "'" + aText.Replace("'", "''") + "'";
			}
		}


		/// <summary>
		/// Any error, not only a missing table, counts as absent.
		/// </summary>
		private bool IsTablePresent(string aTableName)
		{
			using SQLiteCommand cmd = new SQLiteCommand(this.mConnection);
			cmd.CommandText = string.Format("SELECT * FROM {0} LIMIT 0,1", aTableName);

			try
			{
				SQLiteDataReader rdr = cmd.ExecuteReader();
				rdr.Close();
			}
			catch
			{
				return false;
			}

			return true;
		}


		public override void ExecuteBatch(string aCommandBatch)
		{
			this.ExecuteBatch(this.mConnection, aCommandBatch);
		}


		private void ExecuteBatch(SQLiteConnection aConnection, string aBatch, DbTransaction aTransaction = null)
		{
			if (string.IsNullOrEmpty(aBatch))
			{
				return;
			}

			// always use a transaction
			bool owned = this.GetOrCreateTransaction(ref aTransaction, aConnection);

			// owned is true only when this call began the transaction. A caller's transaction is
			// only used here, never committed or rolled back.
			try
			{
				using (SQLiteCommand cmd = new SQLiteCommand(aConnection))
				{
					// Lines are trimmed at the end and joined with spaces, and lines starting with
					// '#' are skipped. A statement runs once a line ends with ';', so a ';' inside
					// a line does not split it, and text after the last ';' line is never run.
					string[] stmts = StringUtils.SplitAndTrim(StringUtils.NormalizeNewLines(aBatch), "\r\n",
						TrimmingType.End, 
						CleanupType.Both);

					StringBuilder currentStatement = new StringBuilder();
					foreach (string stmt in stmts)
					{
						if (!stmt.StartsWith("#"))
						{
							if (currentStatement.Length > 0)
							{
								currentStatement.Append(" ");
							}

							currentStatement.Append(stmt);
							if (stmt.EndsWith(";"))
							{
								try
								{
									cmd.CommandText = currentStatement.ToString();
									this.ExecuteNonQuery(cmd, aTransaction);
									currentStatement = new StringBuilder();
								}
								catch (Exception e)
								{
									Logger.Error("Failed to execute command: '{0}'\r\nException:\r\n{1}", currentStatement.ToString(), e.ToString());
									throw;
								}
							}
						}
					}

					this.Commit(aTransaction, owned);
				}
			}
			catch
			{
				// Any failure rolls back an owned transaction and is rethrown. With a caller's
				// transaction, the caller must roll back.
				this.Rollback(aTransaction, owned);
				throw;
			}
		}


        /// <summary>
        /// Each update ends in ";\r\n" so ExecuteBatch runs it as a complete statement, and a null
        /// batch counts as empty. Example: version 6 appends UPDATE ServerInfo SET
        /// DbSchemaVersion=6 WHERE Guid=&lt;quoted ServerInfoGuid&gt;;
        /// </summary>
        private string AddServerInfoUpdate(string aCurrentBatch, int aNewVersion)
        {
            aCurrentBatch = aCurrentBatch ?? string.Empty;
            return
                aCurrentBatch +
                string.Format(
                    "UPDATE ServerInfo SET DbSchemaVersion={0} WHERE Guid={1};\r\n",
                    aNewVersion,
                    this.QuotedEscapeSql(ServerInfo.ServerInfoGuid.ToString()));
        }


		/// <summary>
		/// Returns Ok when the schema is current, was migrated, or was just created on an empty
		/// file. Returns Failed when ServerInfo cannot be read, is newer than this server, or
		/// migration fails.
		/// </summary>
		private SetupResult CheckForSetup()
		{
			bool hasServerInfoTable = this.IsTablePresent(TblServerInfo);

			if (hasServerInfoTable)
			{
				ServerInfo sinfo = null;

				try
				{
					sinfo = new ServerInfo();
					// Takes the first ServerInfo row without filtering by Guid. No row gives null,
					// which makes FillRowFromDict throw and lands in the catch.
					Dictionary<string, object> fields = this.FindRowByPrimaryKey("SELECT * FROM ServerInfo");
					DbHelper.FillRowFromDict(fields, sinfo);
				}
				catch
				{
					sinfo = null;
				}

				if (sinfo == null)
				{
					Logger.Warning("Database schema outdated, database was recreated");
					return SetupResult.Failed;
				}

				if (sinfo.DbSchemaVersion > ServerInfo.CurrentDbSchemaVersion)
				{
					Logger.Error("Configured database is to new for this server version. (found db version: {0}, expected to be less or equal to {1}", sinfo.DbSchemaVersion, ServerInfo.CurrentDbSchemaVersion);
					return SetupResult.Failed;
				}

				if (sinfo.DbSchemaVersion < ServerInfo.CurrentDbSchemaVersion)
				{
					int oldVersion = sinfo.DbSchemaVersion;
					this.LogEvent(ServerEventType.DbMigrationStarted, null, null, string.Format("Server DB migration starting. From V{0} to V{1}", oldVersion, ServerInfo.CurrentDbSchemaVersion), null);
					if (this.Upgrade(oldVersion))
					{
						this.LogEvent(ServerEventType.DbMigrationFinished, null, null, string.Format("Server DB successfully migrated to V{0}", ServerInfo.CurrentDbSchemaVersion), null);
						return SetupResult.Ok;
					}

					Logger.Error("Failed to migrate database to required version ({0})", ServerInfo.CurrentDbSchemaVersion);
					return SetupResult.Failed;
				}

				return SetupResult.Ok; // everything looks fine
			}

			// ok, some initial setup required...
			Logger.Trace("Setting up schema");

			// apply internal schema definition
			string cmdBatch = Resources.SchemaInit_sql;
			// The seed row carries CurrentDbSchemaVersion, so a freshly created file never runs
			// Upgrade.
			cmdBatch = cmdBatch + "\r\nINSERT INTO ServerInfo (Guid, DisplayName, DbSchemaVersion ) VALUES ( 'D3318C0D-E832-486e-8398-EF67051B3084', 'AWS Server Database V1.0', " + ServerInfo.CurrentDbSchemaVersion + " );";

			this.ExecuteBatch(this.mConnection, cmdBatch);

			return SetupResult.Ok;
		}


		private int ExecuteNonQuery(string aCommandText, DbTransaction aTransaction = null)
		{
			using (SQLiteCommand command = this.mConnection.CreateCommand())
			{
				command.CommandText = aCommandText;
				return this.ExecuteNonQuery(command, aTransaction);
			}
		}

		private int ExecuteNonQuery(SQLiteCommand aCommand, DbTransaction aTransaction = null)
		{
			aCommand.Transaction = aTransaction as SQLiteTransaction;

			this.DumpCmd(aCommand);

			// The connection object is the lock and is shared with all other locked calls. After
			// Close it is null, and lock throws ArgumentNullException.
			lock (this.GetLockObject())
			{
				return aCommand.ExecuteNonQuery();
			}
		}

		private int ExecuteScalar(string aCommandText, DbTransaction aTransaction = null)
		{
			using (SQLiteCommand command = this.mConnection.CreateCommand())
			{
				command.CommandText = aCommandText;
				return this.ExecuteScalar(command, aTransaction);
			}
		}

		private int ExecuteScalar(SQLiteCommand aCommand, DbTransaction aTransaction = null)
		{
			aCommand.Transaction = aTransaction as SQLiteTransaction;

			this.DumpCmd(aCommand);

			lock (this.GetLockObject())
			{
				// A null result (no row) gives 0, while DBNull throws InvalidCastException.
				return Convert.ToInt32(aCommand.ExecuteScalar());
			}
		}

		public override void Open(bool aUseEncryption)
		{
			// DbName is appended with no separator in between.
			this.DataBasePath = FileUtils.CleanPath(CommandLineParams.GetSwitchValue("dbpath", this.Manifest.UserProfileFolderPath));
			Directory.CreateDirectory(this.DataBasePath);
			this.mDbFullFileName = this.DataBasePath + SqliteDatabase.DbName;

			// The dbname switch only changes the file opened here. mDbFullFileName, used by
			// GetDataBaseSize, keeps the default path.
			string dbFullFileName = CommandLineParams.GetSwitchValue("dbname", this.mDbFullFileName);
			// A missing file is handled like dropdb, so the delete loop runs and CheckForSetup
			// creates a new schema.
			bool dropDb = (CommandLineParams.HasSwitch("dropdb") || !File.Exists(dbFullFileName));
			bool firstPass = true;

			// try to open..
			while (true)
			{
				if (dropDb)
				{
					// try to delete
					Logger.Trace("Deleting existing database");
					// Up to 500 tries 100 ms apart, about 50 seconds, for another process to let
					// go of the file. After the last failure the loop gives up without error and
					// opening continues.
					for (int i = 0; i < 500; i++)
					{
						try
						{
							File.Delete(dbFullFileName);
						}
						catch
						{
							Thread.Sleep(100);

							continue;
						}

						break;
					}
				}

				int pwIndex = 0;
				// Tries each PwToCheck entry in order. NotADb means the key does not fit, so the
				// connection is closed and the next entry is tried. Any other SQLiteException
				// stops the loop, and other exception types leave Open.
				for (; pwIndex < SqliteDatabase.PwToCheck.Length; ++pwIndex)
				{
					try
					{
						SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
						builder.DataSource = dbFullFileName;
						builder.Pooling = true;

						this.mConnection = new SQLiteConnection(builder.ToString());
						this.mConnection.SetPassword(SqliteDatabase.PwToCheck[pwIndex]);
						this.mConnection.Open();

						using SQLiteCommand cmd = new SQLiteCommand(this.mConnection);
						cmd.CommandText = "SELECT * FROM ServerInfo  LIMIT 0,1"; // issue a real statement to detect wrong password

						using (var rdr = cmd.ExecuteReader())
						{
						}
					}
					catch (SQLiteException e)
					{
						if (e.ResultCode == SQLiteErrorCode.NotADb)
						{
							this.Close();
							continue; // wrong password
						}

						// other error
						break;
					}

					break; // ...it worked
				}

				// Close sets mConnection to null, so this is reached when every candidate gave
				// NotADb or another error left the connection closed. Both cases report a wrong
				// password.
				if (this.mConnection == null || this.mConnection.State == ConnectionState.Closed)
				{
					this.Close();
					throw new DatabaseException("Failed to open database. Wrong password");
				}

				// pwIndex now tells which candidate opened the file, and the file is re-keyed to
				// match aUseEncryption.
				if (this.mConnection.State == ConnectionState.Open)
				{
					// hard coded: if we had to use the second password version we update the DB with the "new" standard (first) one
					if (pwIndex == 1)
					{
						if (aUseEncryption)
						{
							this.mConnection.ChangePassword(SqliteDatabase.DbPassword);
						}
					}

					// hard coded: if we had to use the first password version we update the DB to un-protected (might not support//use passwords at all)
					if (pwIndex == 0)
					{
						if (!aUseEncryption)
						{
							this.mConnection.ChangePassword((byte[])null);
						}
					}
				}

				// Failed closes and returns without throwing, so callers must check IsOpen. Any
				// other result drops the file and loops once more; a second such result throws.
				SetupResult initState = this.CheckForSetup();

				if (initState == SetupResult.Failed)
				{
					this.Close();
					Logger.Error("Failed to open/migrate DB");

					return;
				}
				else if (initState == SetupResult.Ok)
				{
					if (!CommandLineParams.HasSwitch("db.synchronously"))
					{
						// Unless db.synchronously is given, the journal lives in memory and writes
						// are not synced. This is faster, but a crash or power loss can lose
						// recent commits or damage the file.
						this.ExecuteNonQuery("PRAGMA journal_mode = MEMORY");
						this.ExecuteNonQuery("PRAGMA synchronous = OFF");
					}

					// The switch can only raise the cache: db.cache_size=500 still gives 2000,
					// while 8000 gives 8000.
					int cacheSize = Math.Max(SqliteDatabase.DefaultPageCount, CommandLineParams.GetSwitchValueInt("db.cache_size", SqliteDatabase.DefaultPageCount));
					this.ExecuteNonQuery("PRAGMA cache_size = " + cacheSize);

					return; // return after successful open
				}

				if (!firstPass)
				{
					// second try...failed
					throw new Exception("Unable to initialize/open database");
				}

				// wrong init state...retry
				dropDb = true;
				this.Close();
				firstPass = false;
			}
		}

		public override void Close()
		{
			if (this.mConnection != null)
			{
				this.mConnection.Close();
				this.mConnection.Dispose();
				// The forced collection runs pending finalizers, so handles held by objects not
				// yet finalized are released before the file is touched again.
				this.mConnection = null;

				// this should close the website from getting the files...
				GC.Collect(2, GCCollectionMode.Forced);
				GC.WaitForPendingFinalizers();
			}
		}

		public override void Flush()
		{
		}

		public override DbTransaction BeginTransaction()
		{
			return this.mConnection.BeginTransaction();
		}


		public override object GetLockObject()
		{
			return this.mConnection;
		}


		/// <summary>
		/// Any failure, such as a missing file, reports 0.
		/// </summary>
		public override long GetDataBaseSize()
		{
			try
			{
				return new FileInfo(this.mDbFullFileName).Length;
			}
			catch
			{
				return 0;
			}
		}


		/// <summary>
		/// Icons are set only for a non-empty IdProjectIcon whose Blob exists; otherwise
		/// ProjectIcon is left as it is.
		/// </summary>
		private void AttachImages(List<Project> aProjects)
		{
			Blob blob;
			foreach (var prj in aProjects)
			{
				if (prj.IdProjectIcon != Guid.Empty)
				{
					blob = this.FindRowByPrimaryKey<Blob>(prj.IdProjectIcon);
					if (blob != null)
					{
						prj.ProjectIcon = blob.BlobData;
					}
				}
			}
		}


		/// <summary>
		/// With a user, returns only active projects where that user has a PrimaryRights row, plus
		/// its RightLevel. Without a user, returns every project, inactive ones too. Guid.Empty
		/// means no project filter.
		/// </summary>
		public override List<Project> GetProjects(User aUser, bool aIncludeImages, Guid aOnlyThisProject)
		{
			string cmdText;
			if (aUser != null)
			{
				cmdText = string.Format("SELECT prj.*, pr.RightLevel FROM {0} prj, {1} pr WHERE prj.Active=1 AND pr.IdProject=prj.Guid AND pr.IdUser={2}",
											TblProjects,
											TblPrimaryRights,
											this.QuotedEscapeSql(aUser.Guid.ToString()));

				if (aOnlyThisProject != Guid.Empty)
				{
					cmdText += " AND prj.Guid = " + this.QuotedEscapeSql(aOnlyThisProject.ToString());
				}
			}
			else
			{
				cmdText = "SELECT * FROM Projects";
				if (aOnlyThisProject != Guid.Empty)
				{
					cmdText += " WHERE Guid = " + this.QuotedEscapeSql(aOnlyThisProject.ToString());
				}
			}


			List<Project> list = this.SelectRows<Project>(cmdText);
			if (aIncludeImages)
			{
				this.AttachImages(list);
			}

			return list;
		}

		/// <param name="aPrj">Filter criteria or null</param>
		public override List<Lock> GetLocks(Project aPrj)
		{
			string cmdText = "SELECT * FROM Locks";
			if (aPrj != null)
			{
				cmdText = cmdText + " WHERE IdProject=" + this.QuotedEscapeSql(aPrj.Guid.ToString());
			}

			return this.SelectRows<Lock>(cmdText);
		}


		public override void DeleteAllLocks(Guid aProjectGuid)
		{
			// Guid.Empty clears the locks of every project.
			if (aProjectGuid != Guid.Empty)
			{
				this.DeleteRowsByForeignKey(TblLocks, Lock.IdProjectProperty, aProjectGuid, null);
			}
			else
			{
				this.ExecuteNonQuery("DELETE FROM Locks");
			}
		}

		public override Lock FindLock(Lock aLock)
		{
			// A set Guid is looked up directly. Otherwise all four fields must match, and null
			// comes back unless exactly one lock does.
			if (aLock.Guid != Guid.Empty)
			{
				return this.FindRowByPrimaryKey<Lock>(aLock.Guid);
			}

			string cmd = string.Format("SELECT * FROM Locks WHERE IdLocker={0} AND IdProject={1} AND Partition={2} AND MachineName={3}",
											this.QuotedEscapeSql(aLock.IdLocker.ToString()),
											this.QuotedEscapeSql(aLock.IdProject.ToString()),
											this.QuotedEscapeSql(aLock.Partition.ToString()),
											this.QuotedEscapeSql(aLock.MachineName));

			List<Lock> list = this.SelectRows<Lock>(cmd);

			if (list != null)
			{
				if (list.Count == 1)
				{
					return list[0];
				}
			}

			return null;
		}


		protected override PropertyDefinition AddPropertyDefinition(Guid aId, string aPropName, PropertyType aType, PropertyAssociation aAssoc, string aDefault)
		{
			// An existing definition is returned unchanged, even if its type, association or
			// default differ.
			PropertyDefinition prop = this.FindRowByPrimaryKey<PropertyDefinition>(aId);

			if (prop != null)
			{
				return prop;
			}

			prop = new PropertyDefinition()
			{
				Guid = aId,
				ValueType = aType,
				AssociatedTo = aAssoc,
				DefaultValue = aDefault,
				PropertyName = aPropName
			};

			this.InsertRow(prop);

			return prop;
		}

		protected override List<PropertyValue> GetProperties(PropertyDefinition aDefinition, Guid aLink1, Guid aLink2, Guid aLink3)
		{
			// A Guid.Empty link adds no filter for that link.
			string cmd = string.Format("SELECT * FROM {0} WHERE IdDefinition='{1}'", TblPropertyValues, aDefinition.Guid.ToString());
			if (aLink1 != Guid.Empty)
			{
				cmd += string.Format(" AND IdLink1='{0}'", aLink1.ToString());
			}
			if (aLink2 != Guid.Empty)
			{
				cmd += string.Format(" AND IdLink2='{0}'", aLink2.ToString());
			}
			if (aLink3 != Guid.Empty)
			{
				cmd += string.Format(" AND IdLink3='{0}'", aLink3.ToString());
			}

			return this.SelectRows<PropertyValue>(cmd);
		}


		public override User FindUser(string aUserName, bool aActiveOnly)
		{
			string cmd = "SELECT * FROM Users WHERE LoginName=" + this.QuotedEscapeSql(aUserName);
			if (aActiveOnly)
			{
				cmd += " AND Active=1";
			}

			// The first match wins if several rows share a login name.
			return this.FindRowByPrimaryKey<User>(cmd);
		}



		public override List<User> GetUserList()
		{
			// A null command reads the table named after the type, here Users.
			List<User> users = this.SelectRows<User>(null);


			// Sorted by IdUser so each user's licenses arrive in one run, and one list per user is
			// built. Example: A, A, B gives A two ids and B one.
			List<UserLicense> userLicensesOrdered = this.SelectRows<UserLicense>(string.Format("SELECT * FROM {0} ORDER BY IdUser", TblUserLicenses));

			Guid prevUserGuid = Guid.Empty;
			List<Guid> licenses = null;
			Dictionary<Guid, List<Guid>> userLicenses = new Dictionary<Guid, List<Guid>>();

			foreach (UserLicense ul in userLicensesOrdered)
			{
				if (ul.IdUser != prevUserGuid)
				{
					licenses = new List<Guid>();
					userLicenses[ul.IdUser] = licenses;
					prevUserGuid = ul.IdUser;
				}

				licenses.Add(ul.IdLicense);
			}

			for (int i = 0; i < users.Count; i++)
			{
				users[i].SetPropertyVisibility(User.UserVisibilityMode.SendByServer);
				// Every user is first set to no licenses, so users without license rows still get
				// an empty list.
				users[i].SetLicenseGuids(new Guid[0]);
				if (userLicenses.TryGetValue(users[i].Guid, out licenses))
				{
					users[i].SetLicenseGuids(licenses);
				}
			}

			return users;
		}



		public override PrimaryRight FindPrimaryRight(User aUser, Project aPrj)
		{
			string cmd = string.Format("SELECT * FROM {0} WHERE IdUser={1} AND IdProject={2}", TblPrimaryRights, this.QuotedEscapeSql(aUser.Guid.ToString()), this.QuotedEscapeSql(aPrj.Guid.ToString()));

			return this.FindRowByPrimaryKey<PrimaryRight>(cmd);
		}


		public override List<Guid> FindUserLicenses(User aUser)
		{
			string cmd = string.Format("SELECT * FROM {0} WHERE IdUser={1}", TblUserLicenses, this.QuotedEscapeSql(aUser.Guid.ToString()));

			List<Guid> result = new List<Guid>();

			List<UserLicense> assignedLicense = this.SelectRows<UserLicense>(cmd);
			if (assignedLicense != null)
			{
				foreach (UserLicense license in assignedLicense)
				{
					result.Add(license.IdLicense);
				}
			}

			return result;
		}


		public override UserLicense FindUserLicense(User aUser, Guid aLicenseGuid)
		{
			string cmd = string.Format("SELECT * FROM {0} WHERE {1}={2} AND {3}={4}",
										TblUserLicenses,
										UserLicense.IdUserProperty.Name,
										this.QuotedEscapeSql(aUser.Guid.ToString()),
										UserLicense.IdLicenseProperty.Name,
										this.QuotedEscapeSql(aLicenseGuid.ToString()));

			return this.FindRowByPrimaryKey<UserLicense>(cmd);
		}


		public override TRowType FindRowByPrimaryKey<TRowType>(string aTableName, Guid aPrimaryKey)
		{
			string cmd = string.Format(
				"SELECT * FROM {0} WHERE Guid={1}",
				aTableName,
				this.QuotedEscapeSql(aPrimaryKey.ToString()));

			return this.FindRowByPrimaryKey<TRowType>(cmd);
		}

		public override TRowType FindRowByPrimaryKey<TRowType>(Guid aPrimaryKey)
		{
			string cmd = string.Format(
				"SELECT * FROM {0} WHERE Guid={1}",
				GetTableName(typeof(TRowType)),
				this.QuotedEscapeSql(aPrimaryKey.ToString()));

			return this.FindRowByPrimaryKey<TRowType>(cmd);
		}


		/// <summary>
		/// Only the first row is read; no row gives null.
		/// </summary>
		private TRowType FindRowByPrimaryKey<TRowType>(string aCmdText)
			where TRowType : class, IRow, new()
		{
			lock (this.GetLockObject())
			{
				TRowType retRow = null;
				using SQLiteCommand cmd = new SQLiteCommand(aCmdText, this.mConnection);

				this.DumpCmd(cmd);

				using (DbDataReader rdr = cmd.ExecuteReader())
				{
					if (rdr.Read())
					{
						retRow = new TRowType();
						DbHelper.ReadFromDbReader(rdr, retRow);
						return retRow;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// aActiveOnly needs an Active column in that table.
		/// </summary>
		public override int CountEntries(string aTblName, bool aActiveOnly)
		{
			string cmdText = "SELECT COUNT(*) FROM " + aTblName;
			if (aActiveOnly)
			{
				cmdText += " WHERE Active = 1";
			}

			return this.ExecuteScalar(cmdText);
		}


		/// <summary>
		/// Same as the generic overload, but returns raw column values; null when there is no row.
		/// </summary>
		private Dictionary<string, object> FindRowByPrimaryKey(string aCmdText)
		{
			lock (this.GetLockObject())
			{
				using SQLiteCommand cmd = new SQLiteCommand(aCmdText, this.mConnection);

				this.DumpCmd(cmd);

				using (DbDataReader rdr = cmd.ExecuteReader())
				{
					if (rdr.Read())
					{
						return DbHelper.ReadFromDbReader(rdr);
					}
				}
			}

			return null;
		}


		private List<Dictionary<string, object>> FindRows(string aCmdText)
		{
			lock (this.GetLockObject())
			{
				using SQLiteCommand cmd = new SQLiteCommand(aCmdText, this.mConnection);
				this.DumpCmd(cmd);

				using (DbDataReader rdr = cmd.ExecuteReader())
				{
					return DbHelper.ReadAllFromDbReader(rdr);
				}
			}
		}






		public override int UpdateRow(string aTableName, Guid aPrimaryKey, Dictionary<PropertyInfoEx, object> aValues, DbTransaction aTrans)
		{
			if ((aValues == null) || (aValues.Count == 0))
			{
				return 0;
			}

			using (SQLiteCommand cmd = this.mConnection.CreateCommand())
			{
				cmd.Parameters.Add(new SQLiteParameter("Guid", DbType.String));

				StringBuilder setPart = new StringBuilder();

				foreach (PropertyInfoEx pi in aValues.Keys)
				{
					if (!pi.IsCalculated)
					{
						PropertyInfo prop = pi.PropertyInfo;
						setPart.Append(prop.Name).Append("=@").Append(prop.Name).Append(",");
						SQLiteParameter p = new SQLiteParameter(prop.Name) { DbType = pi.DbType };
						cmd.Parameters.Add(p);
					}
				}

				// strip last ","
				if (setPart.Length == 0)
				{
					return 0;
				}

				string updates = setPart.ToString().Substring(0, setPart.Length - 1);

				cmd.CommandText = string.Format(
					"UPDATE {0} SET {1} WHERE Guid=@Guid",
					aTableName,
					updates);

				this.BindParamValues(cmd, aPrimaryKey, aValues);

				return this.ExecuteNonQuery(cmd, aTrans);
			}
		}




		protected override List<TRowType> SelectRows<TRowType>(string aCmdText)
		{
			lock (this.GetLockObject())
			{
				if (aCmdText == null)
				{
					// The table name is the type name plus 's', e.g. PrimaryRight gives
					// PrimaryRights.
					aCmdText = string.Format(
						"SELECT * FROM {0}s",
						typeof(TRowType).Name);
				}

				List<TRowType> retVal = new List<TRowType>();

				using SQLiteCommand cmd = new SQLiteCommand(aCmdText, this.mConnection);
				this.DumpCmd(cmd);

				using (DbDataReader rdr = cmd.ExecuteReader())
				{
					while (rdr.Read())
					{
						TRowType row = new TRowType();
						DbHelper.ReadFromDbReader(rdr, row);
						retVal.Add(row);
					}

					rdr.Close();
				}

				return retVal;
			}
		}


		protected override int DeleteRow(string aTableName, Guid aId, DbTransaction aTransaction)
		{
			// Guid.Empty deletes nothing and skips the query.
			if (aId == Guid.Empty)
			{
				return 0;
			}

			return this.ExecuteNonQuery(string.Format("DELETE FROM {0} WHERE Guid={1}", aTableName, this.QuotedEscapeSql(aId.ToString())), aTransaction);
		}

		protected override int DeleteRowsByPrimaryKey(string aTableName, List<Guid> aKeys, DbTransaction aTrans)
		{
			// Insert GUIDs
			string insertGUIDs;
			// A null or empty key list still runs the statement as IN (NULL), which matches no row
			// and returns 0. Two keys give IN ('<g1>','<g2>').
			if (aKeys == null || aKeys.Count == 0)
			{
				insertGUIDs = "NULL";
			}
			else
			{
				StringBuilder guidBuilder = new StringBuilder();
				foreach (Guid guid in aKeys)
				{
					guidBuilder.Append(this.QuotedEscapeSql(guid.ToString())).Append(",");
				}
				insertGUIDs = guidBuilder.ToString().Substring(0, guidBuilder.Length - 1);
			}

			// execute command
			return this.ExecuteNonQuery(
				string.Format("DELETE FROM {0} WHERE Guid IN ({1})", aTableName, insertGUIDs),
				aTrans);
		}

		protected override int DeleteRowsByForeignKey(string aTableName, PropertyInfoEx aColumn, Guid aKey, DbTransaction aTransaction)
		{
			return this.ExecuteNonQuery(string.Format("DELETE FROM {0} WHERE {1} = {2}", aTableName, aColumn.PropertyInfo.Name, this.QuotedEscapeSql(aKey.ToString())), aTransaction);
		}

		/// <summary>
		/// The set and check columns must have different names. Each gets its own parameter and
		/// dictionary entry, and the same column twice would keep only aCheckValue.
		/// </summary>
		protected override int ChangeRowValue(string aTableName, PropertyInfoEx aSetColumn, object aSetValue, PropertyInfoEx aCheckColumn, object aCheckValue, DbTransaction aTrans)
		{
			using (SQLiteCommand cmd = this.mConnection.CreateCommand())
			{
				cmd.CommandText = string.Format(
					"UPDATE {0} SET {1}=@{1} WHERE {2}=@{2}",
					aTableName,
					aSetColumn.PropertyInfo.Name,
					aCheckColumn.PropertyInfo.Name);

				SQLiteParameter param = new SQLiteParameter(aSetColumn.PropertyInfo.Name, aSetColumn.DbType);
				cmd.Parameters.Add(param);

				param = new SQLiteParameter(aCheckColumn.PropertyInfo.Name, aCheckColumn.DbType);
				cmd.Parameters.Add(param);

				Dictionary<PropertyInfoEx, object> values = new Dictionary<PropertyInfoEx, object>();
				values[aSetColumn] = aSetValue;
				values[aCheckColumn] = aCheckValue;

				// Guid.Empty leaves the Guid parameter alone; none was added here.
				this.BindParamValues(cmd, Guid.Empty, values);

				return this.ExecuteNonQuery(cmd, aTrans);
			}
		}

		protected override int UpdateRow(string aTableName, IRow aRow, DbTransaction aTrans)
		{
			// The command is shared per table, and its parameters are rebound on every call.
			SQLiteCommand cmd = this.GetUpdateCommand(aTableName, aRow);
			return this.ExecuteNonQuery(cmd, aTrans);
		}



		protected override int InsertRow(string aTableName, IRow aRow, DbTransaction aTrans)
		{
			SQLiteCommand cmd = this.GetInsertCommand(aTableName, aRow);
			return this.ExecuteNonQuery(cmd, aTrans);
		}


		private void DumpCmd(SQLiteCommand aCmd)
		{
			this.mCmdLogger.Info(aCmd.CommandText);
			if (aCmd.Parameters.Count > 0)
			{
				foreach (SQLiteParameter param in aCmd.Parameters)
				{
					// Parameters named exactly "Password" are masked in the SQL log.
					object value = param.ParameterName == "Password" ? (object)"***" : param.Value;
					this.mCmdLogger.Info("  {0}: {1}", param.ParameterName, value);
				}
			}
		}


		private SQLiteCommand GetInsertCommand(string aTableName, IRow aRow)
		{
			SQLiteCommand cmd = this.GetOrCreateInsertCommand(aTableName, aRow);

			this.BindParamValues(cmd, aRow);

			return cmd;
		}

		private SQLiteCommand GetUpdateCommand(string aTableName, IRow aRow)
		{
			SQLiteCommand cmd = this.GetOrCreateUpdateCommand(aTableName, aRow);

			this.BindParamValues(cmd, aRow);

			return cmd;
		}


		private void BindParamValues(SQLiteCommand aCommand, IRow aRow)
		{
			PropertyDict propInfo = aRow.GetPropertyInfo();

			aCommand.Parameters["Guid"].Value = aRow.Guid;
			foreach (PropertyInfoEx pi in propInfo.Values)
			{
				// Calculated and attached properties are left out of binding.
				if (!pi.IsCalculated && !pi.IsAttached)
				{
					PropertyInfo prop = pi.PropertyInfo;
					SQLiteParameter param = aCommand.Parameters[prop.Name];

					switch (pi.Type)
					{
						case PropertyType.DateTime:
							{
								// DateTime values are stored as ticks, the form DbHelper turns
								// back into a DateTime.
								param.Value = ((DateTime)prop.GetValue(aRow, null)).Ticks;
								break;
							}

						case PropertyType.PropertyDictionary:
							{
								PropertyDictionary dict = (PropertyDictionary)prop.GetValue(aRow, null);
								// Dictionaries are stored as their DumpToString text, and null
								// becomes NULL.
								param.Value = dict == null ? DBNull.Value : (object)dict.DumpToString();
								break;
							}

						default:
							{
								param.Value = prop.GetValue(aRow, null) ?? DBNull.Value;
								break;
							}
					}
				}
			}
		}

		private void BindParamValues(SQLiteCommand aCommand, Guid aPrimaryKey, Dictionary<PropertyInfoEx, object> aValues)
		{
			if (aPrimaryKey != Guid.Empty)
			{
				// Bound as "D" text, e.g. xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx. Guid.Empty leaves
				// the parameter as it is.
				aCommand.Parameters["Guid"].Value = aPrimaryKey.ToString("D");
			}

			foreach (PropertyInfoEx pi in aValues.Keys)
			{
				if (!pi.IsCalculated && !pi.IsAttached)
				{
					PropertyInfo prop = pi.PropertyInfo;
					SQLiteParameter param = aCommand.Parameters[prop.Name];

					switch (pi.Type)
					{
						case PropertyType.DateTime:
							{
								object ticks = aValues[pi];
								if (ticks == null)
								{
									param.Value = DBNull.Value;
								}
								else if (ticks is DateTime)
								{
									param.Value = ((DateTime)aValues[pi]).Ticks;
								}
								else
								{
									// Anything other than a DateTime is taken as a raw tick count.
									param.Value = Convert.ToUInt64(ticks);
								}

								break;
							}

						case PropertyType.PropertyDictionary:
							{
								PropertyDictionary dict = (PropertyDictionary)aValues[pi];
								param.Value = dict == null ? DBNull.Value : (object)dict.DumpToString();
								break;
							}

						case PropertyType.Enum:
							{
								object enumValue = aValues[pi];
								if (enumValue == null)
								{
									param.Value = DBNull.Value;
								}
								else
								{
									// Enums are stored by name in this path, e.g. AccountType.User
									// as "User".
									param.Value = enumValue.ToString();
								}

								break;
							}

						default:
							{
								param.Value = aValues[pi] ?? DBNull.Value;
								break;
							}
					}
				}
			}
		}



		/// <summary>
		/// Cached per table name for the life of this object. The column list comes from the first
		/// row seen, so every later row for that table must expose the same properties. Parameters
		/// carry no values until BindParamValues.
		/// </summary>
		private SQLiteCommand GetOrCreateInsertCommand(string aTableName, IRow aRow)
		{
			PropertyDict propInfo = aRow.GetPropertyInfo();

			SQLiteCommand cmd = null;
			if (!this.mInsertStatements.TryGetValue(aTableName, out cmd))
			{
				cmd = this.mConnection.CreateCommand();
				StringBuilder paramNames = new StringBuilder();
				StringBuilder paramValues = new StringBuilder();

				// Guid always leads the column list and is bound apart from the property map.
				paramNames.Append("Guid");
				paramValues.Append("@Guid");
				cmd.Parameters.Add(new SQLiteParameter("Guid", DbType.String));

				foreach (PropertyInfoEx pi in propInfo.Values)
				{
					if (!pi.IsCalculated)
					{
						PropertyInfo prop = pi.PropertyInfo;

						paramNames.Append(", ").Append(prop.Name);
						paramValues.Append(", @").Append(prop.Name);

						SQLiteParameter param = new SQLiteParameter(prop.Name);
						param.DbType = pi.DbType;

						cmd.Parameters.Add(param);
					}
				}

				cmd.CommandText = string.Format(
					"INSERT INTO {0} ({1}) VALUES ({2})",
					aTableName,
					paramNames.ToString(),
					paramValues.ToString());

				this.mInsertStatements[aTableName] = cmd;
			}

			return cmd;
		}

		/// <summary>
		/// Cached like insert commands, keyed by table name only; WHERE always matches on Guid.
		/// </summary>
		private SQLiteCommand GetOrCreateUpdateCommand(string aTableName, IRow aRow)
		{
			PropertyDict propInfo = aRow.GetPropertyInfo();

			SQLiteCommand cmd = null;
			if (!this.mUpdateStatements.TryGetValue(aTableName, out cmd))
			{
				cmd = this.mConnection.CreateCommand();

				StringBuilder setPart = new StringBuilder();

				cmd.Parameters.Add(new SQLiteParameter("Guid", DbType.String));

				foreach (PropertyInfoEx pi in propInfo.Values)
				{
					if (!pi.IsCalculated)
					{
						if (setPart.Length != 0)
						{
							setPart.Append(", ");
						}

						PropertyInfo prop = pi.PropertyInfo;
						setPart.AppendFormat("{0}=@{0}", prop.Name);

						SQLiteParameter param = new SQLiteParameter(prop.Name);
						param.DbType = pi.DbType;

						cmd.Parameters.Add(param);
					}
				}

				cmd.CommandText = string.Format(
					"UPDATE {0} SET {1} WHERE Guid=@Guid",
					aTableName,
					setPart);

				this.mUpdateStatements[aTableName] = cmd;
			}

			return cmd;
		}




		public override List<PrimaryRight> FindPrimaryRightsForProject(Guid aPrjId)
		{
			string cmd = string.Format("SELECT * FROM {0} WHERE IdProject={1}", TblPrimaryRights, this.QuotedEscapeSql(aPrjId.ToString()));

			return this.SelectRows<PrimaryRight>(cmd);
		}


		public override List<PrimaryRight> FindPrimaryRightsForUser(Guid aUsrId)
		{
			string cmd = string.Format("SELECT * FROM {0} WHERE {1}={2}", TblPrimaryRights, PrimaryRight.IdUserProperty.Name, this.QuotedEscapeSql(aUsrId.ToString()));

			return this.SelectRows<PrimaryRight>(cmd);
		}


		public override int CountLicenses(Guid aLicenseGuid)
		{
			// Counts the user assignments of this license.
			string cmd = string.Format("SELECT COUNT(*) FROM {0} WHERE IdLicense='{1}'", TblUserLicenses, aLicenseGuid.ToString());

			return this.ExecuteScalar(cmd);
		}


		/// <summary>
		/// Runs only with the con switch and an existing importusers file. The first line is the
		/// header; columns are found by exact name, and a missing Username column imports nothing.
		/// Each line is handled on its own: errors, including a line with too few fields, are
		/// printed and the next line follows.
		/// </summary>
		public override void SetupUsers()
		{
			string usersFile = CommandLineParams.GetSwitchValue("importusers");
			if (CommandLineParams.HasSwitch("con") && !string.IsNullOrEmpty(usersFile))
			{
				if (File.Exists(usersFile))
				{
					try
					{
						// Uses Windows-1252 unless useutf8 is given.
						Encoding usedEncoding = CommandLineParams.HasSwitch("useutf8") ? Encoding.UTF8 : Encoding.GetEncoding(1252);
						string userData = FileUtils.LoadTextFile(usersFile, usedEncoding);
						if (userData == null)
						{
							Console.WriteLine("Failed to load user list CSV");
							return;
						}

						string[] usersLines = StringUtils.SplitAndTrim(StringUtils.NormalizeNewLines(userData), "\r\n");

						// need at least headers
						if (usersLines.Length == 0)
						{
							return;
						}

						char fieldSeparator = StringUtils.DetectCsvSeparator(usersLines[0]);
						List<string> headers = StringUtils.ParseCsvString(usersLines[0], fieldSeparator);
						if (headers.Count > 0)
						{
							int idxUser = headers.IndexOf("Username");
							int idxEMail = headers.IndexOf("E-Mail");
							int idxPw = headers.IndexOf("Password");
							int idxLic = headers.IndexOf("License");

							if (idxUser >= 0)
							{
								for (int i = 1; i < usersLines.Length; ++i)
								{
									try
									{
										List<string> fields = StringUtils.ParseCsvString(usersLines[i], fieldSeparator);
										string uname = fields[idxUser];
										if (string.IsNullOrEmpty(uname))
										{
											continue;
										}

										User newUser = new User();
										newUser.AccountType = AccountType.User;
										newUser.Active = true;
										newUser.DisplayName = uname;
										newUser.LoginName = uname;
										newUser.Id = this.GetNextUserId();

										if (idxPw >= 0 && !string.IsNullOrEmpty(fields[idxPw]))
										{
											// Stores the upper-cased MD5 hash string of the
											// password. With no password, the user name is hashed
											// instead.
											newUser.Password = CryptoUtils.GetHashAsString(HashType.Md5, fields[idxPw]).ToUpper();
										}
										else
										{
											newUser.Password = CryptoUtils.GetHashAsString(HashType.Md5, uname).ToUpper();
										}

										if (idxEMail >= 0 && !string.IsNullOrEmpty(fields[idxEMail]))
										{
											newUser.EMail = fields[idxEMail];
										}

										// Without a License column, users get the multi-user
										// license. Otherwise the first letter decides: F is
										// floating, M is multi-user, V is viewer, and empty means
										// M. N or anything else assigns Guid.Empty.
										Guid lic = LicenseGlobals.DraftMultiUserGuid;
										if (idxLic >= 0)
										{
											string licString = fields[idxLic].ToUpper();
											if (string.IsNullOrEmpty(licString))
											{
												licString = "M";
											}

											switch (licString[0])
											{
												case 'F':
													lic = LicenseGlobals.DraftFloatingMultiUserGuid; break;
												case 'N':
													lic = Guid.Empty; break;
												case 'M':
													lic = LicenseGlobals.DraftMultiUserGuid; break;
												case 'V':
													lic = LicenseGlobals.DraftViewerGuid; break;
												default:
													lic = Guid.Empty; break;
											}
										}

										// Existing login names are skipped, whether active or not.
										if (this.FindUser(newUser.LoginName, false) != null)
										{
											Console.WriteLine(string.Format("User '{0}' already exists, skipped", newUser.DisplayName));
										}
										else
										{
											this.CreateUser(newUser, new[] { lic });
											Console.WriteLine(string.Format("User '{0}' created", newUser.DisplayName));
										}
									}
									catch (Exception ex)
									{
										Console.WriteLine(string.Format("Failed to handle line:\r\n{0}\r\n{1}", usersLines[i], ex.ToString()));
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						Console.WriteLine(string.Format("Failed to import users:\r\n{0}", e.ToString()));
					}
				}
			}
		}


		/// <summary>
		/// An empty Users table reports 1, the same as a highest Id of 1.
		/// </summary>
		protected override int GetMaxUserId()
		{
			using SQLiteCommand cmd = new SQLiteCommand(this.mConnection)
			{
				CommandText = string.Format("SELECT MAX(ID) FROM {0} LIMIT 0,1", TblUsers)
			};
			object scalar = cmd.ExecuteScalar();
			if (scalar is DBNull)
			{
				return 1;
			}

			return Convert.ToInt32(scalar);
		}

		/// <summary>
		/// Only raises HighestLocalId. With 100 stored and aMaxId 80, no row changes, so LastUsed
		/// is not touched either. Errors are swallowed.
		/// </summary>
		public override void UpdateMaxIdForClient(int aClientId, long aMaxId)
		{
			try
			{
				this.ExecuteNonQuery(string.Format("UPDATE KnownClients SET LastUsed={0}, HighestLocalId={1} WHERE Id={2} AND ( HighestLocalId IS NULL OR HighestLocalId < {1})", DateTime.UtcNow.Ticks, aMaxId, aClientId));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns -1 when the client has no row, no HighestLocalId, or the query fails.
		/// </summary>
		public override long GetMaxIdForClient(int aClientId)
		{
			try
			{
				using SQLiteCommand cmd = new SQLiteCommand(string.Format("SELECT HighestLocalId FROM KnownClients WHERE Id={0} AND NOT HighestLocalId IS NULL", aClientId), this.mConnection);
				this.DumpCmd(cmd);
				using (DbDataReader rdr = cmd.ExecuteReader())
				{
					if (rdr.Read())
					{
						return Convert.ToInt64(rdr.GetValue(0));
					}
				}
			}
			catch (Exception)
			{
			}

			return -1;
		}

		/// <summary>
		/// Keeps a process-local counter seeded once from MAX(ID); later ids come only from this
		/// counter. Example: MAX(ID)=7 gives 8, then 9 on the next call.
		/// </summary>
		private void GetNextClientId()
		{
			// 0 means not yet loaded. An empty table leaves it at 0, so the next call queries
			// again, and the first id handed out is 1.
			if (this.mMaxClientId == 0)
			{
				using SQLiteCommand cmd = new SQLiteCommand(this.mConnection)
				{
					CommandText = string.Format("SELECT MAX(ID) FROM KnownClients LIMIT 0,1")
				};
				object scalar = cmd.ExecuteScalar();
				if (scalar == null || scalar is DBNull)
				{
					this.mMaxClientId = 0;
				}
				else
				{
					this.mMaxClientId = Convert.ToInt32(scalar);
				}
			}
			this.mMaxClientId++;
		}

		/// <summary>
		/// Returns the Id of the newest active KnownClients row for this user and machine token,
		/// refreshing its LastUsed, or creates a new row. With no row, the new entry gets Serial 0;
		/// a retired row gives its Serial plus one. The whole lookup and insert runs under the
		/// connection lock.
		/// </summary>
		public override int GetClientIdForUser(int aUserId, string aToken)
		{
			lock (GetLockObject())
			{
				string update;
				using SQLiteCommand q = new SQLiteCommand(this.mConnection);
				q.CommandText = string.Format("SELECT Id, Serial, HighestLocalId FROM KnownClients WHERE Active=1 AND IdUser={0} AND MachineToken={1} ORDER BY Serial DESC", aUserId, this.QuotedEscapeSql(aToken));
				this.DumpCmd(q);
				using (DbDataReader rdr = q.ExecuteReader())
				{
					int id;
					int nextSerial = 0;
					if (rdr.Read())
					{
						id = rdr.GetInt32(0);
						nextSerial = rdr.GetInt32(1);

						// Once a client's highest local id reaches the limit below, its id is
						// retired. A new KnownClients row with the next Serial is created and that
						// new id is returned.
						long hId = 0;
						if (!rdr.IsDBNull(2))
						{
							hId = rdr.GetInt64(2);
						}

						// check for valid high id
						if (hId < 4160749568)
						{
							update = string.Format("UPDATE KnownClients SET LastUsed={0} WHERE ID={1}", DateTime.UtcNow.Ticks, id);
							this.ExecuteNonQuery(update);

							return id;
						}
						else
						{
							nextSerial++;
							// ...fall through to new client entry
						}
					}

					// Advances mMaxClientId, which becomes the new row's Id.
					this.GetNextClientId();
					// Placeholders follow the column list, not the argument order: {4} is
					// nextSerial for Serial and {3} is the ticks for LastUsed.
					update = string.Format("INSERT INTO KnownClients (Id, Active, IdUser, MachineToken, Serial, LastUsed) VALUES ({0}, 1, {1}, {2}, {4}, {3})", this.mMaxClientId, aUserId, this.QuotedEscapeSql(aToken), DateTime.UtcNow.Ticks, nextSerial);
					this.ExecuteNonQuery(update);

					return this.mMaxClientId;
				}
			}
		}



		/// <summary>
		/// Copies rights from the template project, except for the excluded user. All rows are read
		/// first, so the reader is closed before the inserts run inside aTrans.
		/// </summary>
		public override void CopyProjectUsers(Guid aTemplateProjectGuid, Guid aTargetProjectGuid, Guid aExcludeUserGuid, DbTransaction aTrans)
		{
			using SQLiteCommand cmd = new SQLiteCommand(string.Format("SELECT IdUser, RightLevel FROM PrimaryRights WHERE IdProject={0} AND IdUser <> {1}", this.QuotedEscapeSql(aTemplateProjectGuid.ToString()), this.QuotedEscapeSql(aExcludeUserGuid.ToString())), this.mConnection);
			this.DumpCmd(cmd);

			List<PrimaryRight> newPrimaryRights = new List<PrimaryRight>();
			using (DbDataReader rdr = cmd.ExecuteReader())
			{
				while (rdr.Read())
				{
					PrimaryRight pr = new PrimaryRight()
					{
						IdProject = aTargetProjectGuid,
						IdUser = new Guid(rdr["IdUser"].ToString()),
						RightLevel = (RightLevel)Convert.ToInt32(rdr["RightLevel"])
					};

					newPrimaryRights.Add(pr);
				}
			}

			foreach (PrimaryRight pr in newPrimaryRights)
			{
				this.InsertRow(TblPrimaryRights, pr, aTrans);
			}
		}


		public override bool RowExist(string aTblName, Guid aPrimaryKey, DbTransaction aTrans = null)
		{
			string cmd = string.Format("SELECT COUNT(*) FROM {0} WHERE Guid={1}", aTblName, this.QuotedEscapeSql(aPrimaryKey.ToString()));
			return this.ExecuteScalar(cmd, aTrans) > 0;
		}


		/// <summary>
		/// The existence check and the write run in one transaction under the connection lock, so
		/// other locked callers cannot come in between.
		/// </summary>
		public override void UpdateOrInsertRow<TRowType>(TRowType aRow, DbTransaction aTrans = null)
		{
			lock (this.GetLockObject())
			{
				bool owned = this.GetOrCreateTransaction(ref aTrans);
				try
				{

					string tblName = GetTableName(typeof(TRowType));
					if (this.RowExist(tblName, aRow.Guid))
					{
						this.UpdateRow(tblName, aRow, aTrans);
					}
					else
					{
						this.InsertRow(tblName, aRow, aTrans);
					}

					this.Commit(aTrans, owned);
				}
				catch
				{
					this.Rollback(aTrans, owned);
					throw;
				}
			}
		}


		/// <summary>
		/// Returns true only when it began the transaction here, and only that owner may Commit or
		/// Rollback. A null aTransaction becomes a new transaction and returns true; a caller's
		/// transaction stays and returns false.
		/// </summary>
		private bool GetOrCreateTransaction(ref DbTransaction aTransaction, SQLiteConnection aConnection = null)
		{
			if (aTransaction != null)
			{
				return false;// not owend
			}

			aTransaction = (aConnection ?? this.mConnection).BeginTransaction();
			return true;
		}

		private void Commit(DbTransaction aTransaction, bool aOwned)
		{
			if (aOwned)
			{
				aTransaction.Commit();
			}
		}

		private void Rollback(DbTransaction aTransaction, bool aOwned)
		{
			if (aOwned)
			{
				aTransaction.Rollback();
			}
		}

		private string GetTableName(Type aRowType)
		{
			// Please note: due to the table rename all tables are plural. i.e. UserLicense => UserLicenses
			return aRowType.Name + "s";
		}


		public override void DumpServerLog()
		{
			// Timestamps are stored as DateTime ticks. Subtracting the offset and dividing by
			// 10000000 ticks per second yields the seconds the 'unixepoch' modifier expects. ORDER
			// BY Timestamp uses this text alias, which sorts like the ticks down to the second.
			try
			{
				using SQLiteCommand cmd = new SQLiteCommand(this.mConnection)
				{
					CommandText = "SELECT EventType, datetime((( Timestamp-621355968000000000) / 10000000 ), 'unixepoch') as Timestamp, IdUser, IdProject, Message, CustomData FROM [ServerEvents] ORDER BY Timestamp DESC"
				};
				using (SQLiteDataReader r = cmd.ExecuteReader())
				{
					StringBuilder csv = new StringBuilder();
					csv.AppendLine("Timestamp;EventType;Message;CustomData;User;Project");
					while (r.Read())
					{
						int eventType = Convert.ToInt32(r["EventType"]);
						string timestamp = r["Timestamp"].ToString();
						string user = r["IdUser"].ToString();
						string prj = r["IdProject"].ToString();
						string message = r["Message"].ToString();
						object customData = r["CustomData"];
						string custom = customData is DBNull ? string.Empty : customData.ToString();

						csv.AppendLine(StringUtils.MakeCsvString(timestamp, ((ServerEventType)eventType).ToString(), message, custom, user, prj));
					}

					FileUtils.SaveTextFile(csv.ToString(), string.Format("{0}ServerLog.csv", ApplicationManifest.Instance.LogPath));
				}
			}
			catch (Exception e)
			{
				// Failures are logged, not thrown.
				ApplicationManifest.GetLogger().DumpException(e, "failed to dump server log to csv");
			}
		}




		/// <summary>
		/// Runs all steps in one transaction; each step returns the version it reached, and the
		/// next step tests that value. Example: 5 goes to 6, 12, 14, 15, then current. Ending at
		/// any other version, including starting below 4, rolls back and returns false. Exceptions
		/// do the same, and rollback errors are ignored.
		/// </summary>
		private bool Upgrade(int aCurrentVersion)
		{
			DbTransaction trans = null;
			try
			{
				trans = this.mConnection.BeginTransaction();

				if (aCurrentVersion == 4)
				{
					aCurrentVersion = this.Upgrade4To5(trans);
				}

				if (aCurrentVersion == 5)
				{
					aCurrentVersion = this.Upgrade5To6(trans);
				}

				// Versions 6 to 11 jump straight to 12.
				if (aCurrentVersion >= 6 && aCurrentVersion < 12)
				{
					aCurrentVersion = this.Upgrade6To12(trans);
				}

				if (aCurrentVersion >= 12 && aCurrentVersion < 14)
				{
					aCurrentVersion = this.Upgrade12To14(trans, aCurrentVersion);
				}

				// The range includes 15. Upgrade14To15 uses only IF NOT EXISTS, so running it on a
				// version 15 file changes nothing but the version row.
				if (aCurrentVersion >= 14 && aCurrentVersion < 16)
				{
					aCurrentVersion = this.Upgrade14To15(trans, aCurrentVersion);
				}

				if (aCurrentVersion >= 15)
				{
					aCurrentVersion = this.Upgrade15ToCurrent(trans, ServerInfo.CurrentDbSchemaVersion);
				}

				if (aCurrentVersion != ServerInfo.CurrentDbSchemaVersion)
				{
					trans.Rollback();
					return false;
				}
				else
				{
					trans.Commit();
				}
			}
			catch
			{
				if (trans != null)
				{
					try
					{
						trans.Rollback();
					}
					catch
					{
					}
				}

				return false;
			}

			return true;
		}

		private int Upgrade4To5(DbTransaction aTransaction)
		{
            string batch = this.AddServerInfoUpdate(null, 5);
			
			// Steps pass the shared transaction, so ExecuteBatch neither commits nor rolls back.
			this.ExecuteBatch(this.mConnection, batch, aTransaction);
			return 5;
		}

		private int Upgrade5To6(DbTransaction aTransaction)
		{
			StringBuilder b = new StringBuilder(1000);
			b.AppendLine("ALTER TABLE Users ADD COLUMN AccountType INTEGER DEFAULT 0;");
			b.AppendLine("ALTER TABLE Users ADD COLUMN ExternalReference TEXT;");
            b.AppendLine(this.AddServerInfoUpdate(null, 6));

			// The rows below are read after this ALTER on the same connection, so they already
			// have the new columns.
			this.ExecuteBatch(this.mConnection, b.ToString(), aTransaction);

			// migrate user fields (login name must be alphanum, displayname is freely chooseable)
			List<Dictionary<string, object>> data = this.FindRows("SELECT * FROM Users");
			User user;
			foreach (Dictionary<string, object> row in data)
			{
				user = new User();
				DbHelper.FillRowFromDict(row, user);
				user.DisplayName = user.LoginName;
				user.AccountType = AccountType.User;
				user.ExternalReference = null;

				// take care of ServerAdmin user
				// (do not update the GUID as foreign table entries are already in the DB and they would be inconsistent)
				if (user.IsServerAdmin())
				{
					user.LoginName = "ServerAdmin";
					user.DisplayName = "ServerAdmin";
				}

				this.UpdateRow(TblUsers, user, aTransaction);
			}


			return 6;
		}

		private int Upgrade6To12(DbTransaction aTransaction)
		{
			// we changed something in the stored procedures...no alter required
			// just to support the updated procedures, change DB version
            string batch = this.AddServerInfoUpdate(null, 12);

			this.ExecuteBatch(this.mConnection, batch, aTransaction);
			return 12;
		}

		private int Upgrade12To14(DbTransaction aTransaction, int aCurrentVersion)
		{
			StringBuilder b = new StringBuilder(1000);
			// The Id column is added only when starting from 12; a version 13 file is expected to
			// have it already.
			if (aCurrentVersion == 12)
			{
				b.AppendLine("ALTER TABLE Users ADD COLUMN Id INTEGER DEFAULT 0;");
			}

            b.AppendLine(this.AddServerInfoUpdate(null, 14));

			this.ExecuteBatch(this.mConnection, b.ToString(), aTransaction);

			// assign numeric user ids
			int userId = 0;
			List<Dictionary<string, object>> data = this.FindRows("SELECT * FROM Users");
			User user;
			foreach (Dictionary<string, object> row in data)
			{
				user = new User();
				DbHelper.FillRowFromDict(row, user);
				// ServerAdmin gets 0, and everyone else gets 1, 2, … in read order. Example: users
				// A, ServerAdmin, B give 1, 0, 2.
				if (user.Guid == User.ServerAdminGuid)
				{
					user.Id = 0;
				}
				else
				{
					userId++;
					user.Id = userId;
				}

				this.UpdateRow(TblUsers, user, aTransaction);
			}


			return 14;
		}

		private int Upgrade14To15(DbTransaction aTransaction, int aCurrentVersion)
		{
			StringBuilder sb = new StringBuilder(1000);

			sb.AppendLine("CREATE TABLE IF NOT EXISTS KnownClients (");
			sb.AppendLine("  Id INTEGER NOT NULL PRIMARY KEY,");
			sb.AppendLine("  Active INTEGER NOT NULL DEFAULT 1,");
			sb.AppendLine("  IdUser INTEGER NOT NULL, ");
			sb.AppendLine("  MachineToken TEXT NOT NULL COLLATE NOCASE,");
			sb.AppendLine("  Serial INTEGER DEFAULT 0,");
			sb.AppendLine("  LastUsed INTEGER,");
			sb.AppendLine("  HighestLocalId INTEGER");
			sb.AppendLine(");");

			sb.AppendLine("CREATE UNIQUE INDEX IF NOT EXISTS Unique_Client ON KnownClients ( IdUser, MachineToken, Serial );");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS PrimaryRights_User ON PrimaryRights ( IdUser );");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS PrimaryRights_Project ON PrimaryRights ( IdProject );");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS Locks_Project ON Locks( IdProject );");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS Users_Active ON Users (Active);");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS Users_LoginName ON Users (LoginName);");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS UserLicenses_User ON UserLicenses ( IdUser );");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS Projects_Active ON Projects (Active);");
			sb.AppendLine("CREATE INDEX IF NOT EXISTS PropertyValues_Definition ON PropertyValues (IdDefinition);");

            sb.AppendLine(this.AddServerInfoUpdate(null, 15));
			this.ExecuteBatch(this.mConnection, sb.ToString(), aTransaction);

			return 15;
		}

		// no DB changes since last version
		private int Upgrade15ToCurrent(DbTransaction aTransaction, int aTargetVersion)
		{
            // Only the ServerInfo version changes.
            string batch = this.AddServerInfoUpdate(null, aTargetVersion);

			this.ExecuteBatch(this.mConnection, batch, aTransaction);
			return aTargetVersion; // return, in case intermediate steps are between
		}
	}
}
