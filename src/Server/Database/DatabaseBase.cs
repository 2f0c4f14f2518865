/*
 * Provides an abstract persistence layer for the server. Derived classes supply the
 * storage-specific row primitives, transactions and a lock object, and this class builds the
 * operations for users, projects, rights, locks, licenses, blobs and property values on top of
 * them. Multi-step changes such as creating or deleting a project or user open one transaction
 * from BeginTransaction, pass it to several protected row calls, then commit, or roll back and
 * rethrow. Property definitions and license types are cached in dictionaries that
 * ReadPropertyDefinitions and ReadLicenseTypes fill, so those two must run before GetPropertyValue
 * or LicenseList are used. Startup helpers look for request files in the application base path to
 * reset a password or run a signed SQL batch.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Elravo.Comm.Rpc;
using Elravo.Comm.Sockets;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.StaticUtils;


namespace Elravo.Server.Server.Database
{
	/// <summary>
	/// The database abstraction class. 
    /// </summary>
	public abstract class DatabaseBase
	{
		#region consts and statics

		// table names
		public const string TblServerInfo = "ServerInfo";
		/// <summary>
		/// The IRow overloads of InsertRow, UpdateRow and DeleteRow build the table name as the row
		/// type's name plus "s", so these names must keep that form for the types passed there; for
		/// example, a ServerEvent row goes to "ServerEvents".
		/// </summary>
		public const string TblUsers = "Users";
		public const string TblProjects = "Projects";
		public const string TblPrimaryRights = "PrimaryRights";
		public const string TblLocks = "Locks";
		public const string TblBlobs = "Blobs";
		public const string TblServerEvent = "ServerEvents";
		public const string TblPropertyDefinitions = "PropertyDefinitions";
		public const string TblPropertyValues = "PropertyValues";
		public const string TblLicenseTypes = "LicenseTypes";
		public const string TblUserLicenses = "UserLicenses";

		// well known guids
		public static readonly Guid SysAdminGuid = new Guid("{19774E60-1D26-4c8e-9011-10C90DEB32BA}");
		/// <summary>
		/// Lower-case spellings that GetDefaultPropValue treats as true for Boolean defaults. Any
		/// other text, including a null or empty default, gives 0.
		/// </summary>
		private static readonly List<string> sTrueValues = new List<string>(new[] { "1", "true", "on" });
		
		#endregion

		#region members and properties

		/// <summary>
		/// Keyed by definition Guid and null until ReadPropertyDefinitions fills it, so
		/// GetPropertyValue must not be called before that.
		/// </summary>
		protected Dictionary<Guid, PropertyDefinition> mPropertyDefinitions;
		protected Dictionary<Guid, LicenseType> mGuidToLicenseTypeMap;
		/// <summary>
		/// Keyed by TechName and filled by ReadLicenseTypes. If two license types share a TechName,
		/// the one read last wins.
		/// </summary>
		protected Dictionary<string, LicenseType> mTechNameToLicenseTypeMap;
		
	    /// <summary>
	    /// Zero means not seeded yet. GetNextUserId loads the start value from GetMaxUserId on
	    /// first use and keeps counting in memory after that.
	    /// </summary>
	    private int mNextUserId = 0;

		public ILogger Logger { get; set; }

		public List<LicenseType> LicenseList
		{
			get
			{
				// Returns a new list on each call, so callers can change the list without touching
				// the cache. The LicenseType objects inside it are the cached instances.
				return new List<LicenseType>(mGuidToLicenseTypeMap.Values);
			}
		}

		// the current database path
		public string DataBasePath { get; protected set; }

		/// <summary>
		/// Returns true if the database is open.
		/// </summary>
		public abstract bool IsOpen { get; }

		#endregion

		#region public api

		/// <summary>
		/// this initializes the database connection.
		/// </summary>
		public abstract void Open(bool aUseEncryption);

		/// <summary>
		/// close the databse.
		/// </summary>
		public abstract void Close ();

		public abstract void Flush();

		/// <summary>
		/// opens a database transaction.
		/// </summary>
		public abstract DbTransaction BeginTransaction();
		/// <summary>
		/// CreateProject, UpdateProject, CreateUser and GetNextUserId lock on the returned object.
		/// They only exclude each other if every call returns the same instance.
		/// </summary>
		public abstract object GetLockObject();
	    public abstract long GetDataBaseSize();    

		/// <summary>
		/// Sets a IRow instance to the database. Only works with tables for user, project, prim rights and blobs. opens one transaction, that said, might be deprecated later.
		/// </summary>
		public int InsertRow(IRow aRow)
		{
			// A null row counts as zero affected rows instead of throwing.
			if (aRow == null)
			{
				return 0;
			}
			// The table name comes from the runtime type, for example "PropertyValue" + "s". The
			// null transaction means the row is written on its own.
			return InsertRow(aRow.GetType().Name + "s", aRow, null);
		}

		public int UpdateRow(IRow aRow)
		{
			if (aRow == null)
			{
				return 0;
			}
			return UpdateRow(aRow.GetType().Name + "s", aRow, null);
		}

		public int DeleteRow(IRow aRow)
		{
			return DeleteRow(aRow, null);
		}

        public int DeleteRow(IRow aRow, DbTransaction aTrans)
		{
			if (aRow == null)
			{
				return 0;
			}
            // Only the row's Guid is used for the delete; the rest of the row's values are
            // ignored.
            return DeleteRow(aRow.GetType().Name + "s", aRow.Guid, aTrans);
		}
		
		/// <summary>
		/// Runs without a shared transaction; see the abstract overload for the transactional form.
		/// </summary>
		public int UpdateRow(string aTableName, Guid aPrimaryKey, Dictionary<PropertyInfoEx, object> aValues)
		{
			return UpdateRow(aTableName, aPrimaryKey, aValues, null);
		}

        /// <summary>
        /// Must be overriden by all derived class. Used from within the generic versions of SelectRow and SelectRows    
        /// </summary>
        protected abstract List<TRowType> SelectRows<TRowType>(string aCmdText) where TRowType : class, IRow, new();

		// utility routines
		public abstract TRowType FindRowByPrimaryKey<TRowType>(string aTblName, Guid aPrimaryKey) where TRowType : class, IRow, new();
		public abstract TRowType FindRowByPrimaryKey<TRowType>(Guid aPrimaryKey) where TRowType : class, IRow, new();

		public abstract int CountEntries(string aTblName, bool aActiveOnly);

		public abstract void CopyProjectUsers(Guid aTemplateProjectGuid, Guid aTargetProjectGuid, Guid aExcludeUserGuid, DbTransaction aTrans);
		public abstract bool RowExist(string aTblName, Guid aPrimaryKey, DbTransaction aTrans = null);

		public abstract void UpdateOrInsertRow<TRowType>(TRowType aRow, DbTransaction aTrans = null) where TRowType : class, IRow, new();

		public abstract User FindUser(string aUserName, bool aActiveOnly);

		/// <summary>
		/// Finds an active user by the given name
		/// </summary>
		public User FindUser(string aUserName)
		{
			return FindUser(aUserName, true);
		}

		/// <summary>
		/// Finds a user by the given guid
		/// </summary>
		public User FindUser(Guid aUserGuid)
		{
			return FindRowByPrimaryKey<User>(aUserGuid);
		}

	    public User FindUser(Guid aUserGuid, bool aIncludeLicenses)
		{
			// License Guids are loaded only when the user exists and the caller asks for them;
			// otherwise the returned row keeps whatever FindRowByPrimaryKey gave it.
			User usr = FindRowByPrimaryKey<User>(aUserGuid);
			if (usr != null && aIncludeLicenses)
			{
				usr.SetLicenseGuids(FindUserLicenses(usr));
			}
			return usr;
		}

		public abstract PrimaryRight FindPrimaryRight(User aUser, Project aPrj);
		public List<Project> GetProjects(bool aIncludeImages)
		{
			return GetProjects(null, aIncludeImages, Guid.Empty);
		}
		public List<Project> GetProjects(bool aIncludeImages, Guid aOnlyThisProject)
		{
			return GetProjects(null, aIncludeImages, aOnlyThisProject);
		}
		public List<Project> GetProjects(User aUser, bool aIncludeImages)
		{
			return GetProjects(aUser, aIncludeImages, Guid.Empty);
		}
		/// <summary>
		/// Indexes rows by Guid. A null input gives an empty map, and a later row with a duplicate
		/// Guid replaces the earlier one.
		/// </summary>
		public Dictionary<Guid, TRowType> ListToMap<TRowType>(IEnumerable<TRowType> aRowList) where TRowType : class, IRow, new()
		{
			var map = new Dictionary<Guid, TRowType>();
			if (aRowList == null)
			{
				return map;
			}
			foreach (TRowType row in aRowList)
			{
				map[row.Guid] = row;
			}
			return map;
		}
		public abstract List<Project> GetProjects(User aUser, bool aIncludeImages, Guid aOnlyThisProject);
		public abstract List<Lock> GetLocks(Project aPrj);
		public abstract void SetupUsers();
		public abstract List<User> GetUserList();
		public abstract List<Guid> FindUserLicenses(User aUser);
		public abstract UserLicense FindUserLicense(User aUser, Guid aLicenseGuid);
		public abstract List<PrimaryRight> FindPrimaryRightsForProject(Guid aPrjId);
		public abstract List<PrimaryRight> FindPrimaryRightsForUser(Guid aUsrId);
		public abstract int CountLicenses(Guid aLicenseId);

		// update rights
		public void UpdatePrimaryRight(PrimaryRight aPrimaryRight)
		{
			UpdatePrimaryRight(aPrimaryRight, null);
		}
		/// <summary>
		/// Writes only the RightLevel column, on the row whose Guid matches; the other fields of
		/// aPrimaryRight are not stored.
		/// </summary>
		public void UpdatePrimaryRight(PrimaryRight aPrimaryRight, DbTransaction aTransaction)
		{
			ChangeRowValue(TblPrimaryRights,
				PrimaryRight.RightLevelProperty, aPrimaryRight.RightLevel,
				PrimaryRight.GuidProperty, aPrimaryRight.Guid, aTransaction);
		}
		public abstract void DeleteAllLocks(Guid aProjectGuid);
		public abstract Lock FindLock(Lock aLock);

		// BLOB helper methods
		public Blob InsertBlob(byte[] aBlobData, BlobType aBlobType)
		{
			return InsertBlob(aBlobData, aBlobType, null);
		}
		/// <summary>
		/// Fills Size and a SHA1 fingerprint from the data before inserting. Null data throws at
		/// Length. CreateProject and UpdateProject read blob.Guid afterwards to link the icon, so
		/// the Guid the row carries after InsertRow is what gets stored.
		/// </summary>
		public Blob InsertBlob(byte[] aBlobData, BlobType aBlobType, DbTransaction aTransaction)
		{
			var blob = new Blob
			            {
			                Size = aBlobData.Length,
			                BlobData = aBlobData,
			                FingerPrint = CryptoUtils.GetHashAsString(HashType.SHA1, aBlobData),
			                BlobType = aBlobType
			            };
			InsertRow(TblBlobs, blob, aTransaction);
			return blob;
		}
		public Blob UpdateBlob(byte[] aBlobData, BlobType aBlobType, Guid aId, DbTransaction aTransaction)
		{
			// Rewrites the existing blob row identified by aId with new data, size and
			// fingerprint, so the blob's Guid, and any project column pointing to it, stays valid.
			var blob = new Blob
                        {
                            Guid = aId,
                            Size = aBlobData.Length,
                            BlobData = aBlobData,
                            FingerPrint = CryptoUtils.GetHashAsString(HashType.SHA1, aBlobData),
                            BlobType = aBlobType
                        };
			UpdateRow(TblBlobs, blob, aTransaction);
			return blob;
		}

		// properties
		protected abstract PropertyDefinition AddPropertyDefinition(Guid aId, string aPropName, PropertyType aType,
		                                                            PropertyAssociation aAssoc, string aDefault);

		protected abstract List<PropertyValue> GetProperties(PropertyDefinition aDefinition, Guid aLink1, Guid aLink2,
		                                                     Guid aLink3);

		public abstract void UpdateMaxIdForClient(int aClientId, long aMaxId);
		public abstract int GetClientIdForUser(int aUserId, string aToken);
		public abstract long GetMaxIdForClient(int aClientId);

		// projects
		public virtual void CreateProject(Project aPrj, User aUser, Guid aTemplateProject)
		{
			// Both arguments are required because the creator becomes the project's first Admin.
			if (aPrj == null || aUser == null)
			{
				throw new ArgumentException("Project and user must be set when calling create project");
			}
			// These fields are overwritten whatever the caller set. The publishing time starts
			// equal to the creation time.
			aPrj.Active = true;
			aPrj.CreationTimeStamp = DateTime.UtcNow;
			aPrj.LastPublishingTimeStamp = aPrj.CreationTimeStamp;
			aPrj.IsOnlineProject = true;

			lock (GetLockObject())
			{
				// The icon blob, project row, admin right and copied users are written in one
				// transaction. A failure in any step rolls them all back and the exception is
				// rethrown.
				DbTransaction trans = BeginTransaction();
				try
				{
					// store icon
					if (aPrj.ProjectIcon != null && aPrj.IconType != IconType.None)
					{
						// The blob is inserted before the project so its Guid can be stored in the
						// project row.
						Blob blob = InsertBlob(aPrj.ProjectIcon, BlobType.Image, trans);
						aPrj.IdProjectIcon = blob.Guid;
					}

					// store project
					InsertRow(TblProjects, aPrj, trans);

					// connect users
                    var anEntry = new PrimaryRight
									        	{
									        		IdProject = aPrj.Guid,
									        		IdUser = aUser.Guid,
									        		RightLevel = RightLevel.Admin
									        	};
					InsertRow(TblPrimaryRights, anEntry, trans);

					// create user template
					if (aTemplateProject != Guid.Empty)
					{
						// The creator's Guid is passed as the user to exclude, since that user
						// already received the Admin right above.
						CopyProjectUsers(aTemplateProject, aPrj.Guid, aUser.Guid, trans);
					}

					// done
					trans.Commit();
				}
				catch
				{
					trans.Rollback();
					throw;
				}
			} // lock
		}

        /// <summary>
        /// The mode decides which columns are written. CreateOrUpdate writes names and icon.
        /// Publish writes those plus partition hash, save-file version and SCM settings. LockOnly
        /// writes only the SCM settings. For example, a LockOnly call leaves the display name
        /// untouched even if it differs.
        /// </summary>
        public virtual void UpdateProject(Project aUpdatedProjectData, Project aCurrentProjectData, ProjectUpdateMode aMode)
		{
			if (aUpdatedProjectData == null)
			{
				throw new ArgumentException("Project must be set when calling update project");
			}
			if (aCurrentProjectData == null)
			{
                // When the caller has no current row, it is loaded here. A project missing from
                // the table aborts with DataInconsistent.
                aCurrentProjectData = FindRowByPrimaryKey<Project>(aUpdatedProjectData.Guid);
			    if (aCurrentProjectData == null)       
				{
					throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
				}
			}

			lock (GetLockObject())
			{
				DbTransaction trans = BeginTransaction();
				try
				{
					var values = new Dictionary<PropertyInfoEx, object>();

					// all but lock and timestamps
                    if (aMode == ProjectUpdateMode.CreateOrUpdate || aMode == ProjectUpdateMode.Publish)
					{
						values[Project.DisplayNameProperty] = aUpdatedProjectData.DisplayName;
						values[Project.DetailNameProperty] = aUpdatedProjectData.DetailName;
						values[Project.MainProjectGuidProperty] = aUpdatedProjectData.MainProjectGuid;

						if (aUpdatedProjectData.ProjectIcon != null && aUpdatedProjectData.IconType != IconType.None
						    && aUpdatedProjectData.ProjectIcon.Length > 0)
						{
							// An existing icon blob is rewritten in place, so IdProjectIcon keeps
							// its value. Only a newly inserted blob needs its Guid written to the
							// project row.
							if (aCurrentProjectData.IdProjectIcon != Guid.Empty)
							{
							    UpdateBlob(aUpdatedProjectData.ProjectIcon, BlobType.Image, aCurrentProjectData.IdProjectIcon, trans);
							}
							else
							{
							    Blob blob = InsertBlob(aUpdatedProjectData.ProjectIcon, BlobType.Image, trans);
							    values[Project.IdProjectIconProperty] = blob.Guid;
							}
						    values[Project.IconTypeProperty] = aUpdatedProjectData.IconType;
						}
						else
						{
							// No usable icon in the update (null, empty or IconType.None) removes
							// any stored icon blob and clears both icon columns.
							if (aCurrentProjectData.IdProjectIcon != Guid.Empty)
							{
								DeleteRow(TblBlobs, aCurrentProjectData.IdProjectIcon, trans);
							}
							values[Project.IconTypeProperty] = IconType.None;
							values[Project.IdProjectIconProperty] = Guid.Empty;
						}
					}

					// publishing only
                    if (aMode == ProjectUpdateMode.Publish)
					{
						values[Project.PartitionHashProperty] = aUpdatedProjectData.PartitionHash;
						values[Project.SaveFileVersionProperty] = aUpdatedProjectData.SaveFileVersion;
					}

					// any client action call leaving exclusive mode
                    if (aMode == ProjectUpdateMode.Publish || aMode == ProjectUpdateMode.LockOnly)
					{
						values[Project.ScmConfigurationProperty] = aUpdatedProjectData.ScmConfiguration;
						values[Project.ScmProviderGuidProperty] = aUpdatedProjectData.ScmProviderGuid;
					}
					// Only the columns collected in values are changed; everything else in
					// aUpdatedProjectData is ignored.
					UpdateRow(TblProjects, aUpdatedProjectData.Guid, values, trans);

					// done
					trans.Commit();
				}
				catch
				{
					trans.Rollback();
					throw;
				}
			} // lock
		}

		/// <summary>
		/// check user credentials
		/// </summary>
		/// <param name="aUser">the user record</param>
		/// <param name="aSalt">salt for password</param>
		public User ValidateUser(User aUser, string aPasswordHash, string aSalt)
		{
			// A null user yields null.
			if (aUser != null)
			{
				if (string.IsNullOrEmpty(aUser.Password))
				{
					// handle null password, crypto does not accept empty input
					return aUser.Clone() as User;
				}
				// Hashes the stored password with the login name and the given salt, then compares
				// it with the supplied hash ignoring case. On success a clone is returned, so
				// callers cannot alter the record that was passed in.
				string hashedPassword = AwsUtils.GetPasswordHash(aUser.LoginName, aUser.Password, aSalt, true);
				if (string.Equals(hashedPassword, aPasswordHash, StringComparison.InvariantCultureIgnoreCase))
				{
					// good case, return user.
					return aUser.Clone() as User;
				}
			}
			// bad case, no user..
			return null;
		}

        public void LogEvent(ServerEventType aEventType, User aUser, Project aProject, string aMessage, string aCustomData = null)
        {
			try
			{
	            // A null user or project is stored as Guid.Empty. The row goes to "ServerEvents"
	            // through the type-name overload of InsertRow.
	            ServerEvent serverEvent = new ServerEvent
	                                          {
	                                              EventType = aEventType,
	                                              IdUser = aUser != null ? aUser.Guid : Guid.Empty,
	                                              IdProject = aProject != null ? aProject.Guid : Guid.Empty,
	                                              Message = aMessage,
	                                              CustomData = aCustomData,
	                                              Timestamp = DateTime.UtcNow
	                                          };
                // Any failure while writing the event is swallowed, so logging never makes the
                // calling operation fail.
                InsertRow(serverEvent);	  
			}
			catch
			{
			}
        }

		/// <summary>
		/// evaluates the project access rights of a user
		/// </summary>
		/// <param name="aUser">who are we looking at?</param>
		/// <param name="aPrj">on what project?</param>
		/// <param name="aMinimumRightRequired">what's the minimum access right?</param>
		public bool HasProjectAccess(User aUser, Project aPrj, RightLevel aMinimumRightRequired)
		{
			// No right row for the pair means no access at all.
			PrimaryRight right = FindPrimaryRight(aUser, aPrj);
			if (right == null)
			{
				return false;
			}
			// Compares the enum's integer values, so this relies on RightLevel being numbered from
			// least to most access.
			return (int)right.RightLevel >= (int)aMinimumRightRequired;
		}
		
		/// <summary>
		/// evaludates if the project access rights allow visiblity
		/// </summary>
		public bool HasProjectAccess(User aUser, Project aPrj)
		{
			// Any right at or above Invisible passes, so this effectively asks whether a right row
			// exists at a visible level.
			return HasProjectAccess(aUser, aPrj, RightLevel.Invisible);
		}
		
		/// <summary>
		/// deletes a project.
		/// </summary>
		public void DeleteProject(Guid aProjectGuid)
		{
			Project prj = FindRowByPrimaryKey<Project>(aProjectGuid);
			// Deleting an unknown project is a silent no-op.
			if (prj == null)
				return;
			// Dependent rows are removed before the project. Rights and locks go first, then event
			// log rows are kept but have their project reference reset to Guid.Empty, then the
			// blobs, and finally the project row. All of it happens in one transaction.
			DbTransaction trans = BeginTransaction();
			try
			{
				// delete prim rights
				DeleteRowsByForeignKey(TblPrimaryRights, PrimaryRight.IdProjectProperty, aProjectGuid, trans);

				// delete locks
				DeleteRowsByForeignKey(TblLocks, Lock.IdProjectProperty, aProjectGuid, trans);

				// remove project reference in log entries
				this.ChangeRowValue(TblServerEvent, ServerEvent.IdProjectProperty, Guid.Empty, (PropertyInfoEx)ServerEvent.IdProjectProperty.Clone(), aProjectGuid, trans);

				// delete blob entries
				this.DeleteRow(TblBlobs, prj.IdProjectIcon, trans);
				this.DeleteRow(TblBlobs, prj.Guid, trans);

				// finally, delete project
				DeleteRow(TblProjects, aProjectGuid, trans);

				// done.
				trans.Commit();
			}
			catch (Exception)
			{
				trans.Rollback();
				throw;
			}
		}

		/// <summary>
		/// toggles the project state between active and inactive
		/// </summary>
		public void SetProjectActive(Guid aProjectGuid, bool aActive)
		{
			// Single-column update without a transaction; the row stays in place and is only
			// flagged.
			ChangeRowValue(TblProjects, Project.ActiveProperty, aActive, Project.GuidProperty, aProjectGuid, null);
		}

		/// <summary>
		/// toggles the user state between active and inactive
		/// </summary>
		public void SetUserActive(Guid aUserGuid, bool aActive)
		{
			ChangeRowValue(TblUsers, User.ActiveProperty, aActive, User.GuidProperty, aUserGuid, null);
		}

		/// <summary>
		/// deletes a user. The user's primary rights and license assignments are deleted.
		/// </summary>
		public void DeleteUser(Guid aUserGuid)
		{
			// Deleting an unknown user is a silent no-op. Otherwise rights and license assignments
			// are deleted, event rows keep existing with IdUser reset to Guid.Empty, and the user
			// row goes last, all in one transaction.
			User usr = FindRowByPrimaryKey<User>(aUserGuid);
			if (usr == null)
				return;
			DbTransaction trans = BeginTransaction();
			try
			{
				// delete prim rights
				DeleteRowsByForeignKey(TblPrimaryRights, PrimaryRight.IdUserProperty, aUserGuid, trans);
				DeleteRowsByForeignKey(TblUserLicenses, UserLicense.IdUserProperty, aUserGuid, trans);

				// remove user reference in log entries
				this.ChangeRowValue(TblServerEvent, ServerEvent.IdUserProperty, Guid.Empty, (PropertyInfoEx)ServerEvent.IdUserProperty.Clone(), aUserGuid, trans);

				// finally, delete user
                DeleteRow(TblUsers, aUserGuid, trans);

				// done.
				trans.Commit();
			}
			catch (Exception)
			{
				trans.Rollback();
				throw;
			}
		}

		public List<PrimaryRight> FindPrimaryRightsForUser(User aUsr)
		{
			// A null user throws here rather than returning an empty list.
			return FindPrimaryRightsForUser(aUsr.Guid);
		}

		public List<PrimaryRight> FindPrimaryRightsForProject(Project aPrj)
		{
			return FindPrimaryRightsForProject(aPrj.Guid);
		}

		public void EnterExclusiveMode(Project aProject)
		{
			// Sets the lock flag and copies locker, lock time and locker name from aProject. The
			// caller must have filled those fields. No other project column changes.
			var values = new Dictionary<PropertyInfoEx, object>
			                 {
			                     {Project.ExclusivelyLockedProperty, true},
			                     {Project.ExclusiveLockedAtProperty, aProject.ExclusiveLockedAt},
			                     {Project.IdLockerProperty, aProject.IdLocker},
			                     {Project.LockerNameProperty, aProject.LockerName}
			                 };
		    UpdateRow(TblProjects, aProject.Guid, values);
		}

		public void LeaveExclusiveMode(Guid aProjectGuid, string aPartitionHash, int aSaveFileVersion)
		{
			// Clears every lock field written by EnterExclusiveMode and stamps the current UTC
			// time as the last publishing time. A null partition hash is stored as an empty
			// string.
			var values = new Dictionary<PropertyInfoEx, object>
			                 {
			                     {Project.ExclusiveLockedAtProperty, null},
			                     {Project.ExclusivelyLockedProperty, false},
			                     {Project.IdLockerProperty, Guid.Empty},
			                     {Project.LockerNameProperty, null},
			                     {Project.PartitionHashProperty, aPartitionHash ?? string.Empty},
			                     {Project.LastPublishingTimeStampProperty, DateTime.UtcNow},
			                     {Project.SaveFileVersionProperty, aSaveFileVersion}
			                 };
		    UpdateRow(TblProjects, aProjectGuid, values);
		}

		public void ReadPropertyDefinitions()
		{
			// The ServerGuid definition is added before definitions are loaded, so the map built
			// below contains it and the GetPropertyValue call that follows can find it.
			AddPropertyDefinition(ServerConsts.ServerGuidPropGuid, "ServerGuid", PropertyType.Guid,
			                      PropertyAssociation.Server, null);

			mPropertyDefinitions = ListToMap(SelectRows<PropertyDefinition>(null));
			// With aReturnDefault false, a missing stored value comes back as null instead of a
			// default, which triggers the one-time creation of the server's value row below.
			PropertyValue propValue = GetPropertyValue(ServerConsts.ServerGuidPropGuid, false);
			if (propValue == null)
			{
				propValue = new PropertyValue();
				propValue.SetGuid(Guid.NewGuid());
				propValue.IdDefinition = ServerConsts.ServerGuidPropGuid;
				InsertRow(propValue);
			}
		}

		public void ReadLicenseTypes()
		{
			// Builds both lookup maps from the stored license types.
			List<LicenseType> licTypeList = SelectRows<LicenseType>(null);

			mGuidToLicenseTypeMap = ListToMap(licTypeList);
			mTechNameToLicenseTypeMap = new Dictionary<string, LicenseType>();
			foreach (LicenseType licType in licTypeList)
			{
				mTechNameToLicenseTypeMap[licType.TechName] = licType;
			}

			// The "ADFMU" type is added once if the table lacks it. It is also put into both maps
			// so callers see it without reading the table again.
			if (mTechNameToLicenseTypeMap.ContainsKey("ADFMU"))
			{
				return;
			}

			// we do not have a ADFMU this is the upgrade case where this license type was created
			LicenseType license = new LicenseType
			                          {
			                              Guid = LicenseGlobals.DraftFloatingMultiUserGuid,
			                              DisplayName = "elravo:draft floating multi user license",
			                              TechName = "ADFMU"
			                          };
			InsertRow(license);

			mTechNameToLicenseTypeMap["ADFMU"] = license;
			mGuidToLicenseTypeMap[license.Guid] = license;
		}

		public PropertyValue GetPropertyValue(Guid aDefinitionGuid, bool aReturnDefault)
		{
			return GetPropertyValue(aDefinitionGuid, aReturnDefault, Guid.Empty, Guid.Empty, Guid.Empty);
		}

		public PropertyValue GetPropertyValue(Guid aDefinitionGuid, bool aReturnDefault, Guid aLink1)
		{
			return GetPropertyValue(aDefinitionGuid, aReturnDefault, aLink1, Guid.Empty, Guid.Empty);
		}

		public PropertyValue GetPropertyValue(Guid aDefinitionGuid, bool aReturnDefault, Guid aLink1, Guid aLink2)
		{
			return GetPropertyValue(aDefinitionGuid, aReturnDefault, aLink1, aLink2, Guid.Empty);
		}

		/// <summary>
		/// An unknown definition Guid returns null even when aReturnDefault is true. With no stored
		/// value, the result is null or a built default, depending on aReturnDefault. With several
		/// stored values, the first one is used. Unused link Guids are passed as Guid.Empty.
		/// </summary>
		public PropertyValue GetPropertyValue(Guid aDefinitionGuid, bool aReturnDefault, Guid aLink1, Guid aLink2, Guid aLink3)
		{
			PropertyDefinition def;
			PropertyValue result = null;
			if (mPropertyDefinitions.TryGetValue(aDefinitionGuid, out def))
			{
				List<PropertyValue> props = GetProperties(def, aLink1, aLink2, aLink3);
				if (props.Count == 0)
				{
					if (!aReturnDefault)
					{
						return null;
					}
					result = GetDefaultPropValue(def);
				}
				else
				{
					result = props[0];
				}
				// Name and type always come from the definition, even for a stored value.
				result.Name = def.PropertyName;
				result.DataType = def.ValueType;
			}
			return result;
		}

		public PropertyValue GetDefaultPropValue(PropertyDefinition aDef)
		{
			// Guid.Empty marks this value as built from the definition rather than read from the
			// table.
			PropertyValue propVal = new PropertyValue();
			propVal.Guid = Guid.Empty;
			propVal.IdDefinition = aDef.Guid;
			// Parses DefaultValue according to the definition's type. A null default falls back to
			// 0, 0.0, false, -1 for IconType or Guid.Empty. Non-numeric text for a numeric type
			// throws FormatException. Example: a Boolean default of "On" lowers to "on" and gives
			// 1, while "yes" gives 0. A type not listed here leaves only the Guid and IdDefinition
			// set.
			switch (aDef.ValueType)
			{
				case PropertyType.Text:
					propVal.ValueText = aDef.DefaultValue;
					break;
				case PropertyType.Int32:
					propVal.ValueInteger = int.Parse(aDef.DefaultValue ?? "0");
					break;
				case PropertyType.Int64:
					propVal.ValueInteger = long.Parse(aDef.DefaultValue ?? "0");
					break;
				case PropertyType.Clob:
				    propVal.ValueBlob = aDef.DefaultBlob;
					break;
				case PropertyType.Boolean:
					propVal.ValueInteger = sTrueValues.Contains((aDef.DefaultValue ?? string.Empty).ToLower()) ? 1 : 0;
					break;
                case PropertyType.DateTime:
					propVal.ValueInteger = long.Parse(aDef.DefaultValue ?? "0");
					break;
				case PropertyType.IconType:
					propVal.ValueInteger = int.Parse(aDef.DefaultValue ?? "-1");
					break;
				case PropertyType.Guid:
					// Parsing and re-formatting stores every accepted Guid spelling in one
					// canonical text form.
					propVal.ValueText = new Guid(aDef.DefaultValue ?? Guid.Empty.ToString()).ToString();
					break;
				case PropertyType.Float:
					propVal.ValueFloat = double.Parse(aDef.DefaultValue ?? "0.0");
					break;
			}
			return propVal;
		}

		public void CreateUser(User aUser, params Guid[] aLicenses)
		{
			DbTransaction trans;

			// The user row and its license rows are written in one transaction under the lock, so
			// a failed license insert also removes the user.
			lock (GetLockObject())
			{
				trans = BeginTransaction();
				try
				{
					InsertRow(TblUsers, aUser, trans);
					foreach (Guid guid in aLicenses)
					{
						// Empty Guids in aLicenses are skipped. Each other entry, including
						// repeats, inserts its own UserLicense row.
						if (guid == Guid.Empty)
							continue;
						UserLicense license = new UserLicense() { IdUser = aUser.Guid, IdLicense = guid };
						InsertRow(TblUserLicenses, license, trans);
					}
					trans.Commit();
				}
				catch (Exception)
				{
					trans.Rollback();
					throw;
				}
			} // lock
		}

        public bool ConnectUserWithLicense(User aUser, Guid aLicenseGuid, DbTransaction aTrans)
        {
            // Idempotent: an empty license Guid or an existing assignment returns true without
            // writing. A new assignment counts as success only when exactly one row was inserted.
            if (aLicenseGuid == Guid.Empty)
            {
                return true;
            }

            UserLicense userLicense = FindUserLicense(aUser, aLicenseGuid);
            if (userLicense != null)
            {
                // a user license already exists, no need to connect
                return true;
            }
			userLicense = new UserLicense { IdUser = aUser.Guid, IdLicense = aLicenseGuid };
            return InsertRow(TblUserLicenses, userLicense, aTrans) == 1;
        }

        public bool DisconnectUserFromLicense(User aUser, Guid aLicenseGuid, DbTransaction aTrans)
        {
            // Mirrors ConnectUserWithLicense. Nothing to remove returns true, and a delete
            // succeeds only when exactly one row is affected.
            if (aLicenseGuid == Guid.Empty)
            {
                return true;
            }

            UserLicense userLicense = FindUserLicense(aUser, aLicenseGuid);
            if (userLicense == null)
            {
                // a user license doesn't exist, no need to disconnect
                return true;
            }
            return DeleteRow(TblUserLicenses, userLicense.Guid, aTrans) == 1;
        }

		public void CheckPasswordReset()
		{
			// emergency password reset
			ApplicationManifest appManifest = ApplicationManifest.Instance;
			// The file name is appended to BasePath directly, so BasePath needs its trailing
			// separator.
			string resetRequestFile = appManifest.BasePath + "ResetAWSPw.req";
			if (File.Exists(resetRequestFile))
			{
				// reset the password to the default
				LogEvent(ServerEventType.AdminPwReset, null, null, "Password of 'ServerAdmin' was reset to default", null);
				// Writes a fixed value into the Password column of the user with
				// User.ServerAdminGuid. The request file is then deleted so the reset happens once
				// per request.
				ChangeRowValue(TblUsers, User.PasswordProperty, "d5f6719e88f07e7186ca9efa25c10b180dcf2659", User.GuidProperty, User.ServerAdminGuid, null);
				File.Delete(resetRequestFile);
			}
		}

		public void CheckStartupBatch()
		{
			// check for startup.sql batch
			ApplicationManifest appManifest = ApplicationManifest.Instance;
			string batchFile = appManifest.BasePath + "Startup.sql";
			if (!File.Exists(batchFile))
			{
				return;
			}
			try
			{
				// Expected layout: the first line is "Signature: " plus the hash, the second line
				// is dropped unread, and all remaining lines make up the SQL. With three lines,
				// for example, the SQL is the third line alone.
				var lines =
					new List<string>(StringUtils.NormalizeNewLines(FileUtils.LoadTextFile(batchFile)).SplitAndTrim("\r\n"));
				if (lines.Count > 2)
				{
					var firstRow = lines[0];
					lines.RemoveAt(0);
					lines.RemoveAt(0);
					var sql = string.Join("\r\n", lines);
					// The hash covers the SQL, the ticks of the current UTC date and a fixed
					// suffix. A signature therefore only matches on the UTC day it was made.
					var hashString = sql + DateTime.UtcNow.Date.Ticks + "STARTUP_BATCH_SIGNING_SECRET";

					var hash = CryptoUtils.GetHashAsString(HashType.MD5, hashString);

					// A missing or wrong signature leaves the file in place and runs nothing.
					if ((firstRow).Equals("Signature: " + hash, StringComparison.InvariantCultureIgnoreCase))
					{
						// if you're here, you have a startup batch file, that is correctly signed. 
						// be advised that this mechanism is only ment for developer convenience
						// and can potentially do nasty stuff...
						appManifest.Logger.Attention("Executing custom SQL batch");
						this.ExecuteBatch(sql);
						LogEvent(ServerEventType.SqlBatch, null, null, "Executed a custom SQL batch", sql);
						// The file is deleted only after the batch ran, so a failing batch is
						// retried at the next start.
						File.Delete(batchFile);
						ApplicationManifest.GetLogger().Info("successfully executed startup.sql");
					}
				}
			}
			catch (Exception e)
			{
				// Errors are logged and not rethrown, so a bad batch does not stop startup.
				ApplicationManifest.GetLogger().DumpException(e, "failed to execute custom startup batch");
			}
		}

		/// <summary>
		/// Executes a sql batch. deprecated. Do not use through the client/server api.
		/// </summary>
		public abstract void ExecuteBatch(string aCommandBatch);
		public abstract void DumpServerLog();

		/// <summary>
		/// updated the well-known lock table field that is redunant but needed
		/// </summary>
		/// <param name="aUser">the user record - needed to access the new name</param>
		public void UpdateLocker(User aUser)
		{
			// Updates the redundant LockerName on every lock row held by this user, keeping it in
			// step with the user's display name.
			ChangeRowValue(TblLocks, Lock.LockerNameProperty, aUser.DisplayName,
			               Lock.IdLockerProperty, aUser.Guid, null);
		}

		public void UpdateProjectLastChange(Guid aProjectGuid)
		{
			// Stamps the current UTC time, passed as ticks, on the project's last publishing
			// column.
			ChangeRowValue(TblProjects, Project.LastPublishingTimeStampProperty, DateTime.UtcNow.Ticks,
						   Project.GuidProperty, aProjectGuid, null);
		}

		public int GetNextUserId()
		{
			int result;

			// Under the lock, each call gets a distinct value. Example: if GetMaxUserId returns
			// 41, the first call returns 42 and the next returns 43. The counter lives only in
			// this instance's memory.
			lock (GetLockObject())
			{
				if (mNextUserId == 0)
				{
					mNextUserId = GetMaxUserId() + 1;
				}
			    result = mNextUserId;
			    mNextUserId++;
			}
			return result;
		}
		protected abstract int GetMaxUserId();

		#endregion

		#region protected api
       
		/// <summary>
		/// Storage primitives for the public helpers. ConnectUserWithLicense and
		/// DisconnectUserFromLicense treat their int result as the number of affected rows. A null
		/// transaction is passed when the call is not part of a larger unit.
		/// </summary>
		protected abstract int InsertRow(string aTableName, IRow aRow, DbTransaction aTrans);
		protected abstract int UpdateRow(string aTableName, IRow aRow, DbTransaction aTrans);
		protected abstract int DeleteRow(string aTableName, Guid aPrimaryKey, DbTransaction aTrans);
		protected abstract int DeleteRowsByPrimaryKey(string aTblName, List<Guid> aKeys, DbTransaction aTrans);
		protected abstract int DeleteRowsByForeignKey(string aTblName, PropertyInfoEx aColumn, Guid aKey, DbTransaction aTrans);
		/// <summary>
		/// Callers use this to set one column on the rows whose check column equals aCheckValue.
		/// UpdateLocker relies on it to reach every lock of one user, and DeleteProject and
		/// DeleteUser use it to reset references in event rows.
		/// </summary>
		protected abstract int ChangeRowValue(string aTblName, PropertyInfoEx aSetColumn, object aSetValue, PropertyInfoEx aCheckColumn, object aCheckValue, DbTransaction aTrans);
		public abstract int UpdateRow(string aTblName, Guid aPrimaryKey, Dictionary<PropertyInfoEx, object> aValues, DbTransaction aTrans);
		#endregion
	}
}
