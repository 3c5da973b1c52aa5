using System;
using Neo.ApplicationFramework.Storage.Legacy;
using Neo.ApplicationFramework.Storage.Query;

namespace Neo.ApplicationFramework.Storage.Common
{
    /// <summary>
    /// Runs storage queries on the storage's own worker, one after the other.
    /// </summary>
    public interface IEnqueuedStorageOperations
    {
        /// <summary>
        /// Queues the action after those queued before it; actionWhenDone runs after it.
        /// </summary>
        void EnqueueAsync(Action<IStorageQuery> actionToDo, Action actionWhenDone);

        /// <summary>
        /// Queues the action and waits until it has run.
        /// </summary>
        void EnqueueSync(Action<IStorageQuery> actionToDo);

        /// <summary>
        /// The number of actions still queued.
        /// </summary>
        int Count { get; }
    }

    /// <summary>
    /// A storage kept in a file of this machine.
    /// </summary>
    public interface ILocallyHostedStorage : IStorage, IStorageScheme, IStorageQuery, IDatabaseManagerLegacy, IEnqueuedStorageOperations
    {
        string FileName { get; }

        string FileExtension { get; }

        string RootDirectory { get; }
    }
}
