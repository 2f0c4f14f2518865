using System;
using System.Collections.Generic;
using System.Linq;
using Elravo.Comm.Rpc;
using Elravo.Utils;
using Elravo.Utils.StaticUtils;
using Elravo.Server.Server.Database;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server
{
  /// <summary>
  /// Tracks partition locks in two stages: reservations held in memory until the locking user
  /// confirms, and committed locks that are also stored in the database. mAllLocks indexes both
  /// stages by lock guid. Every read and write of the three dictionaries happens under mLockLock.
  /// </summary>
  public class LockManager
  {
    /// <summary>
    /// Dictionary containing all temporary locks (reservations). <br/>
    /// 1st dimension is <see cref="Project.Guid"/>, 2nd dimension is the <see cref="Lock.Partition"/>.
    /// </summary>
    private readonly Dictionary<Guid, LockList> mLockReservations;
    /// <summary>
    /// Dictionary containing all persistent locks. <br/>
    /// 1st dimension is <see cref="Project.Guid"/>, 2nd dimension is the <see cref="Lock.Partition"/>.
    /// </summary>
    private readonly Dictionary<Guid, LockList> mCurrentLocks;
    /// <summary>
    /// Dictionary containing all locks(both, temporary and persistent). <br/>
    /// </summary>
    private readonly Dictionary<Guid, Lock> mAllLocks;    

    /// <summary>
    /// Object to synchronize all access to the lock dictionaries
    /// </summary>
    private readonly object mLockLock = new object();
    
    public DatabaseBase Database { get; set; }
    public ILogger Logger { get; set; }

    public LockManager()
    {
      mCurrentLocks = new Dictionary<Guid, LockList>();
      mLockReservations = new Dictionary<Guid, LockList>();
      mAllLocks = new Dictionary<Guid, Lock>();
    }

    public void ReadCurrentLocks()
    {
      lock (mLockLock)
      {
        var lock_list = Database.GetLocks(null);

        foreach (var l in lock_list)
        {
          LockList list = null;
          if (!mCurrentLocks.TryGetValue(l.IdProject, out list))
          {
            list = new LockList();
            mCurrentLocks[l.IdProject] = list;
          }
          // A later row for the same partition replaces an earlier one, and loading again adds to
          // what is already held.
          list[l.Partition] = l;

          mAllLocks[l.Guid] = l;
        }
      }
    }

    /// <summary>
    /// Tries to lock a partition for a user.
    /// If a lock for that partition is already available, then that lock will be returned.
    /// If no lock is present, then aLock is inserted and null is returned.
    /// </summary>
    /// <param name="aProject"></param>
    /// <param name="aLock"></param>
    /// <returns></returns>
    public Lock TryLockPartition(Project aProject, Lock aLock)
    {
      return TryLockPartition(aProject.Guid, aLock);
    }

    /// <summary>
    /// Tries to lock a partition for a user.
    /// If a lock for that partition is already available, then that lock will be returned.
    /// If no lock is present, then aLock is inserted and null is returned.
    /// </summary>
    /// <param name="aIdProject"></param>
    /// <param name="aLock"></param>
    /// <returns></returns>
    public Lock TryLockPartition(Guid aIdProject, Lock aLock)
    {
      lock (mLockLock)
      {
        LockList l = null;

        // A committed lock wins over a reservation. The caller gets the existing lock back and
        // aLock is not stored.
        if (mCurrentLocks.TryGetValue(aIdProject, out l))
        {
          Lock lock_found = null;
          if (l.TryGetValue(aLock.Partition, out lock_found))
          {
            return lock_found;
          }
        }
        if (mLockReservations.TryGetValue(aIdProject, out l))
        {
          Lock lock_found = null;
          if (l.TryGetValue(aLock.Partition, out lock_found))
          {
            return lock_found;
          }
        }
        // TryGetValue sets l to null when the project has no reservation list, so the list found
        // in mCurrentLocks above is never reused as the reservation list here.
        if (l == null)
        {
          l = new LockList();
          mLockReservations[aIdProject] = l;
        }

        // Only a reservation is made here. It becomes persistent through CommitPartitionLock and
        // is dropped by RollbackPartitionLock or ReleaseLockReservations.
        l[aLock.Partition] = aLock;
        mAllLocks[aLock.Guid] = aLock;

        return null;
      }
    }

    public void ReleaseLockReservations(AwsServerSession aSession)
    {
      // Without a current project there is no reservation list to look in.
      if (aSession.CurrentProject == null)
        return;

      lock (mLockLock)
      {
        LockList l = null;
        // Only reservations of the session's current project that belong to this user are
        // released. Committed locks are kept.
        if (mLockReservations.TryGetValue(aSession.CurrentProject.Guid, out l))
        {
          var locks_taken = from aLock in l.Values where aLock.IdLocker.Equals(aSession.User.Guid) select aLock;
          // Copied to a list first because removing entries while enumerating l.Values would
          // throw.
          var taken_list = locks_taken.ToList();

          foreach (var rsv in taken_list)
          {
            l.Remove(rsv.Partition);
            mAllLocks.Remove(rsv.Guid);
          }
        }
      }
    }

    /// <summary>
    /// Commits a lock after it was confirmed by the lock holder user.
    /// </summary>
    /// <param name="aProject"></param>
    /// <param name="aLock"></param>
    public void CommitPartitionLock(Project aProject, Lock aLock)
    {
      CommitPartitionLock(aProject.Guid, aLock, aProject.ToString());
    }

    /// <summary>
    /// Commits a lock after it was confirmed by the lock holder user.
    /// </summary>
    /// <param name="aProject"></param>
    /// <param name="aLock"></param>
    public void CommitPartitionLock(Guid aProjectGuid, Lock aLock, string aProjectName = null)
    {
      lock (mLockLock)
      {
        LockList l = null;
        Lock reservation = null;
        if (mLockReservations.TryGetValue(aProjectGuid, out l))
        {
          l.TryGetValue(aLock.Partition, out reservation);
          //only lock that was reserved by the user has the same guid => old pointers to other users locks will be detected 
          if (reservation == null || reservation.Guid != aLock.Guid)
          {
            Logger.Warning("Tried to commit a lock that was not on the reservation list. Commiting any way.\r\nProject: '{0}' \r\nPartition: {1}", aProjectName ?? aProjectGuid.ToString(), aLock.Partition);
          }
        }
        else
        {
          Logger.Warning("Tried to commit a lock that was not on the reservation list (Even the projects lock list was not present). Commiting any way.\r\nProject: '{0}' \r\nPartition: {1}", aProjectName ?? aProjectGuid.ToString(), aLock.Partition);
        }

        //can only be null if the lock was newly created here in the LockManager
        if (reservation != null)
        {
          // The committed lock keeps the time of its reservation, not the time of the commit.
          aLock.DateAquired = reservation.DateAquired;
        }

        // The database insert comes before any change in memory. If it throws, the reservation and
        // the current lock lists stay as they were.
        try
        {
          if (Database.InsertRow(aLock) != 1)
          {
            Logger.Warning("Don't got a 'one row affected' when inserting a lock for partition '{0}' of project '{1}", aLock.Partition, aLock.IdProject);
          }
        }
        catch (Exception e)
        {
          throw new AbortProcessingException(RpcStatusCodes.DatabaseException, e.ToString());
        }

        LockList currentList;
        if (!mCurrentLocks.TryGetValue(aProjectGuid, out currentList))
        {
          currentList = new LockList();
          mCurrentLocks[aProjectGuid] = currentList;
        }

        currentList[aLock.Partition] = aLock;
        if (reservation != null)
        {
          // The committed lock may carry a different guid than its reservation, so the
          // reservation's entry is removed separately.
          mAllLocks.Remove(reservation.Guid);
        }
        mAllLocks[aLock.Guid] = aLock;

        //there can't be a dangling reservation, as we don't want to keep a lock by a user who disconnected (without unlocking first)
        if (l != null)
        {
          // Removal goes by partition, so the reservation goes away even if its guid differed from
          // aLock's.
          l.Remove(aLock.Partition);
        }
      }
    }

    /// <summary>
    /// Will discard a confirm that was not accepted by the respective user
    /// If there was a reservation for this project+partition/lock, that lock will be removed and a true will be returned.
    /// </summary>
    /// <param name="aProject"></param>
    /// <param name="aLock"></param>
    /// <returns></returns>
    public bool RollbackPartitionLock(Project aProject, Lock aLock)
    {
      if (aLock.IdProject != aProject.Guid)
      {
        throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Project Id and Lock project reference do not match");
      }

      lock (mLockLock)
      {
        mAllLocks.Remove(aLock.Guid);

        LockList l = null;
        if (mLockReservations.TryGetValue(aProject.Guid, out l))
        {
          // Returns true only if a reservation for the partition existed. mAllLocks is cleaned by
          // guid either way.
          return l.Remove(aLock.Partition);
        }
      }
      return false;
    }

    /// <summary>
    /// Removes an temporary or persistent lock.
    /// If the lock is temporary, it will be tried to delete the matching DB entry.
    /// </summary>
    /// <param name="aProject"></param>
    /// <param name="aLock"></param>
    public void UnlockPartition(Project aProject, Lock aLock)
    {
      UnlockPartition(aProject.Guid, aLock);
    }

    /// <summary>
    /// Removes an temporary or persistent lock.
    /// If the lock is temporary, it will be tried to delete the matching DB entry.
    /// </summary>
    /// <param name="aProjectGuid"></param>
    /// <param name="aLock"></param>
    public void UnlockPartition(Guid aProjectGuid, Lock aLock)
    {
      if (aLock.IdProject != aProjectGuid)
      {
        throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Project Id and Lock project reference do not match");
      }

      lock (mLockLock)
      {
        //try to find the db version if the given lock has no guid assigned
        try
        {
          //called from confirm partition lock scenario, local representation of the lock has no real guid assigned
          if (aLock.Guid == Guid.Empty)
          {
            var l = Database.FindLock(aLock);
            if (l != null)
            {
              aLock = l;
              Database.DeleteRow(aLock);
            }
          }
          else
          {
            // If deleting by the given lock touches no row, the stored row is looked up and
            // deleted instead. aLock is swapped for it only when that second delete also affects
            // no row.
            if (Database.DeleteRow(aLock) != 1)
            {
              //if we did not get a row affected, force a retrieval from DB. Maybe there's an old version in our list
              //and Database.DeleteRow did not find anything to delete.
              var l = Database.FindLock(aLock);
              if (l != null && Database.DeleteRow(l) != 1)
              {
                Logger.Warning("Don't got a 'one row affected' when deleting lock of partition '{0}' of project '{1}", aLock.Partition, aLock.IdProject);
                //db will have found the same lock as the local list, so take the local
                //the db version ion the other hand may or may not contain a valid date, as the client sent a lock with empty date
                aLock = l;
              }
            }
          }
        }
        catch (Exception e)
        {
          throw new AbortProcessingException(RpcStatusCodes.DatabaseException, e.ToString());
        }

        LockList currentList = null;
        // This creates an empty list when the project has none, so currentList is never null
        // below.
        if (!mCurrentLocks.TryGetValue(aProjectGuid, out currentList))
        {
          currentList = new LockList();
          mCurrentLocks[aProjectGuid] = currentList;
        }

        if (currentList != null)
        {
          // Only committed locks are removed here; a reservation for the same partition stays.
          currentList.Remove(aLock.Partition);
        }
        mAllLocks.Remove(aLock.Guid);
      }
    }

    /// <summary>
    /// Counts locked partitions for a project.
    /// </summary>
    /// <param name="aProject"></param>
    /// <returns></returns>
    public int CountLocks(Project aProject)
    {
      lock (mLockLock)
      {
        LockList l = null;
        // Counts committed locks only; reservations are not included.
        if (mCurrentLocks.TryGetValue(aProject.Guid, out l))
        {
          return l != null ? l.Count : 0;
        }
        return 0;
      }
    }

    /// <summary>
    /// Creates a new lock for the user and the current project of the session.
    /// </summary>
    /// <param name="aSession"></param>
    public Lock CreateLock(AwsServerSession aSession)
    {
      // Requires a session with a user and a current project. Guid and Partition stay at their
      // defaults unless an overload below sets them.
      return new Lock
      {
        DateAquired = DateTime.UtcNow,
        IdLocker = aSession.User.Guid,
        LockerName = aSession.User.DisplayName,
        IdProject = aSession.CurrentProject.Guid,
        MachineName = aSession.MachineName
      };
    }

    public Lock CreateLock(AwsServerSession aSession, Guid aPartitionGuid)
    {
      var res = CreateLock(aSession);
      res.Partition = aPartitionGuid;
      return res;
    }

    public Lock CreateLock(AwsServerSession aSession, Guid aPartitionGuid, Guid aId)
    {
      var res = CreateLock(aSession, aPartitionGuid);
      res.Guid = aId;
      return res;
    }

    /// <summary>
    /// Returns a lock by its own guid.
    /// </summary>
    /// <param name="aLockId"></param>
    /// <returns></returns>
    public Lock GetLock(Guid aLockId)
    {
      lock (mLockLock)
      {
        Lock res = null;
        mAllLocks.TryGetValue(aLockId, out res);
        return res;
      }
    }

    /// <summary>
    /// Finds the persistent lock of a partition in a project.
    /// </summary>
    /// <param name="aProjectGuid"></param>
    /// <param name="aPartition"></param>
    /// <returns></returns>
    public Lock FindLockForPartition(Guid aProjectGuid, Guid aPartition)
    {
      lock (mLockLock)
      {
        Lock res = null;

        LockList l = null;
        if (mCurrentLocks.TryGetValue(aProjectGuid, out l))
        {
          l.TryGetValue(aPartition, out res);
        }
        return res;
      }
    }

    /// <summary>
    /// Removes all locks for all users or a specific project.
    /// </summary>
    /// <param name="aProjectGuid">
    /// Empty for all users, or a specific project.
    /// </param>
    public void DeleteAllLocks(Guid aProjectGuid)
    {
      lock (mLockLock)
      {
        // The database rows go first. If that throws, the in-memory lists stay unchanged.
        Database.DeleteAllLocks(aProjectGuid);

        // Guid.Empty clears every committed lock and every mAllLocks entry, reservations included.
        // A specific project removes only its committed locks from mAllLocks.
        if (aProjectGuid == Guid.Empty)
        {
          mCurrentLocks.Clear();
          mAllLocks.Clear();
        }
        else
        {
          LockList l;
          if (mCurrentLocks.TryGetValue(aProjectGuid, out l))
          {
            mCurrentLocks.Remove(aProjectGuid);
            foreach (var x in l.Values)
            {
              mAllLocks.Remove(x.Guid);
            }
          }
        }
      }
    }

    /// <summary>
    /// For unlocking multiple locks via a string formated list.
    /// </summary>
    /// <param name="aProjectGuid"></param>
    /// <param name="aPartitionList"></param>
    public void RemoveLocks(Guid aProjectGuid, string aPartitionList)
    {
      if (String.IsNullOrEmpty(aPartitionList))
      {
        return;
      }
      var guidlist = new List<Guid>();
      var list = aPartitionList.SplitAndTrim(";");
      foreach (var x in list)
      {
        // Each ';'-separated entry must parse as a Guid. One bad entry throws before any lock is
        // removed.
        guidlist.Add(new Guid(x));
      }
      RemoveLocks(aProjectGuid, guidlist);
    }

    /// <summary>
    /// To unlocking multiple locks with a list of partition guids.
    /// </summary>
    /// <param name="aProjectGuid"></param>
    /// <param name="aPartitions"></param>
    public void RemoveLocks(Guid aProjectGuid, List<Guid> aPartitions)
    {
      if (aPartitions == null || aPartitions.Count == 0)
      {
        return;
      }

      lock (mLockLock)
      {
        var lockList = new List<Lock>();
        LockList l;
        if (mCurrentLocks.TryGetValue(aProjectGuid, out l))
        {
          Lock lockEntry;
          foreach (var x in aPartitions)
          {
            if (l.TryGetValue(x, out lockEntry))
            {
              lockList.Add(lockEntry);
            }
          }
          // The matches are collected first because UnlockPartition removes entries from l. The
          // nested lock on mLockLock in UnlockPartition re-enters, because Monitor locks are
          // reentrant per thread.
          foreach (var x in lockList)
          {
            UnlockPartition(aProjectGuid, x);
          }
        }
      }
    }

    /// <summary>
    /// Removes all locks for a given user.
    /// </summary>
    /// <param name="aUserGuid"></param>
    public void DeleteAllUserLocks(Guid aUserGuid)
    {
      lock (mLockLock)
      {
        foreach (var l in mCurrentLocks.Values)
        {
          // Copied to an array so entries can be removed from l during the loop. Only committed
          // locks are touched, and the database is not changed here.
          var array = l.Values.ToArray();
          foreach (var x in array)
          {
            if (x.IdLocker == aUserGuid)
            {
              l.Remove(x.Partition);
              mAllLocks.Remove(x.Guid);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns a list of all locks for a given project.
    /// </summary>
    /// <param name="aProjectGuid"></param>
    /// <returns></returns>
    public List<Lock> GetLocks(Guid aProjectGuid)
    {
      var res = new List<Lock>();

      lock (mLockLock)
      {
        LockList l;
        if (mCurrentLocks.TryGetValue(aProjectGuid, out l))
        {
          foreach (var x in l.Values)
          {
            // Callers get Clone() results, not the stored instances, so changing the returned
            // locks does not change the manager's state.
            res.Add(x.Clone() as Lock);
          }
        }
        return res;
      }
    }

    /// <summary>
    /// Sets a new user name for all locks, after the user changed it.
    /// </summary>
    /// <param name="aUser"></param>
    public void UpdateLockerInfo(User aUser)
    {
      lock (mLockLock)
      {
        // Covers reservations too, because mAllLocks holds both stages. The database is updated
        // after the in-memory names.
        foreach (var x in mAllLocks.Values)
        {
          if (x.IdLocker == aUser.Guid)
          {
            x.LockerName = aUser.DisplayName;
          }
        }

        Database.UpdateLocker(aUser);
      }
    }

    private class LockList : Dictionary<Guid, Lock>
    {
      public LockList()
      {
      }
    }
  }
}
