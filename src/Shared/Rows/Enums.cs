/*
 * Declares the enums that rows and messages use for column kinds, access rights, account kinds,
 * logged server events and blob kinds, plus two enums with a single member each.
 */
namespace Elravo.Server.Shared.Rows
{
    /// <summary>
    /// Column kinds. Names that share a value are read and written alike.
    /// </summary>
    public enum PropertyType
    {
        String = 1,
        Text = 1,
        Bool = 2,
        Boolean = 2,
        Int = 3,
        Int32 = 3,
        Long = 4,
        Int64 = 4,
        Date = 5,
        DateTime = 5,
        Guid = 6,
        Json = 7,
        Clob = 7,
        StringMap = 8,
        IconType = 8,
        PropertyValue = 9,
        PropertyDictionary = 9,
        Enum = 10,
        Float = 11
    }

    /// <summary>
    /// Access right of a user on a project, in ascending order.
    /// </summary>
    public enum RightLevel
    {
        /// <summary>
        /// Higher numbers mean more access, so checks like level &gt;= RightLevel.User work; Admin,
        /// RW, Administrator, ProjectAdmin and Owner are all 4, so they cannot be told apart.
        /// </summary>
        None = 0,
        NoAccess = 0,
        Invisible = 1,
        ReadOnly = 2,
        User = 3,
        Admin = 4,
        RW = 4,
        Administrator = 4,
        ProjectAdmin = 4,
        Owner = 4
    }

    public enum AccountType
    {
        User = 0,
        Elravo = 0,
        AD = 1,
        Ldap = 1,
        Awk = 2
    }

    /// <summary>
    /// Numbers are explicit and start at 1, so a stored value keeps its meaning if members are
    /// reordered.
    /// </summary>
    public enum ServerEventType
    {
        AdminPwReset = 1,
        SqlBatch = 2,
        DbMigrationStarted = 3,
        DbMigrationFinished = 4,
        UserLogIn = 5,
        UserLogOff = 6,
        Login = 7,
        UpdateInternalData = 8,
        DeactivateProject = 9,
        DeleteProject = 10,
        ReactivateProject = 11,
        ProjectCreated = 12,
        ProjectUpdated = 13,
        UserCreated = 14,
        UserPropertiesChanged = 15,
        DeleteUser = 16,
        DeactivateUser = 17,
        ReactivateUser = 18,
        UserKicked = 19,
        AddUserToProject = 20,
        UpdateUserInProject = 21,
        RemoveUserFromProject = 22,
        AdminProjectPartitionsTerminated = 23,
        PartitionTerminated = 24
    }

    public enum BlobType
    {
        Image = 0,
        PartitionInfo = 1
    }

    public enum IconType
    {
        None = 0
    }

    public enum PropertyAssociation
    {
        Server = 0
    }
}
