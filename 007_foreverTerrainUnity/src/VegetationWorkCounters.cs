/*
 * Holds three 64-bit counts (completed cell jobs, changed-cell notifications and refreshed growing
 * cells) as an immutable value. Copies never change, and because the constructor is internal, code
 * outside this assembly can only obtain the all-zero default.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity {
    /// <summary>Copyable counters for the changed-cell refresh contract.</summary>
    public readonly struct VegetationWorkCounters {
        #region Public Properties
        public long CompletedCellJobs { get; }
        public long ChangedCellNotifications { get; }
        public long RefreshedGrowingCells { get; }
        #endregion

        #region Private Constructors
        internal VegetationWorkCounters(long completedCellJobs, long changedCellNotifications, long refreshedGrowingCells) {
            this.CompletedCellJobs = completedCellJobs;
            this.ChangedCellNotifications = changedCellNotifications;
            this.RefreshedGrowingCells = refreshedGrowingCells;
        }
        #endregion
    }
}
