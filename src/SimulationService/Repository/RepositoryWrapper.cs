/*
 * Single entry point over one shared RepositoryContext. It hands out repositories, saves what they
 * staged, inserts large row sets in batches outside normal tracking, sets the command timeout and
 * reports the database size. Each Repository call builds a new repository object, but all of them
 * use this context, so one SaveChanges here writes whatever any of them staged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelneLia.SimulationService.Entities;
using Microsoft.EntityFrameworkCore;

namespace BelneLia.SimulationService.Repository
{
    public interface IRepositoryWrapper
    {
        IRepositoryBase<T> Repository<T>() where T : class;
        IRepositoryBase<SimulationCase> SimulationCaseRepository();
        void BulkInsert<T>(IEnumerable<T> rows) where T : class;
        void BulkInsert<T>(IEnumerable<T> rows, int batchSize) where T : class;
        void BulkSave();
        void SaveChanges();
        void SetTimeOut(int seconds);
        string GetDataBaseSize();
    }

    /// <summary>
    /// The unit of work over one RepositoryContext.
    /// </summary>
    public class RepositoryWrapper : IRepositoryWrapper
    {
        private readonly RepositoryContext _context;

        public RepositoryWrapper(RepositoryContext repositoryContext)
        {
            _context = repositoryContext;
        }

        public IRepositoryBase<T> Repository<T>() where T : class => new RepositoryBase<T>(_context);

        public IRepositoryBase<SimulationCase> SimulationCaseRepository() => new SimulationCaseRepository(_context);

        /// <summary>
        /// A batch size of 0 means one batch that holds every row.
        /// </summary>
        public void BulkInsert<T>(IEnumerable<T> rows) where T : class => BulkInsert(rows, 0);

        /// <summary>
        /// Inserts exactly the given rows, batchSize at a time (all at once when not positive), and
        /// leaves them untracked, saved or not; entities reachable from them are not inserted.
        /// </summary>
        public void BulkInsert<T>(IEnumerable<T> rows, int batchSize) where T : class
        {
            var list = rows.ToList();
            // Example: 2500 rows with batchSize 1000 give batches of 1000, 1000 and 500, and
            // batchSize 0 gives one batch of 2500. Math.Max with 1 keeps the step positive on an
            // empty list, where the loop then runs zero times.
            int size = batchSize > 0 ? batchSize : Math.Max(list.Count, 1);
            bool autoDetectChanges = _context.ChangeTracker.AutoDetectChangesEnabled;
            // With automatic change detection off, SaveChanges does not scan the tracker. Rows are
            // marked Added one by one, so entities they reference are not inserted. Anything
            // already pending on the context is still written by the first batch.
            _context.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                for (int i = 0; i < list.Count; i += size)
                {
                    var batch = list.Skip(i).Take(size).ToList();
                    batch.ForEach(row => _context.Entry(row).State = EntityState.Added);
                    try
                    {
                        _context.SaveChanges();
                    }
                    finally
                    {
                        // Detaching in finally keeps the tracker from growing batch after batch,
                        // and it stops a failed batch's rows from being retried by a later save.
                        // The exception still propagates, and earlier batches stay saved.
                        batch.ForEach(row => _context.Entry(row).State = EntityState.Detached);
                    }
                }
            }
            finally
            {
                // Restores the caller's setting even when a batch throws.
                _context.ChangeTracker.AutoDetectChangesEnabled = autoDetectChanges;
            }
        }

        public void BulkSave() => _context.SaveChanges();

        public void SaveChanges() => _context.SaveChanges();

        public void SetTimeOut(int seconds) => _context.Database.SetCommandTimeout(seconds);

        /// <summary>
        /// The database's size in MB, as text in the current culture.
        /// </summary>
        public string GetDataBaseSize()
        {
            var connection = _context.Database.GetDbConnection();
            // The connection is opened explicitly so it stays open for the command, and the
            // finally closes it even when the query fails.
            _context.Database.OpenConnection();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    // On SQL Server, the data files' size (in 8 KB pages); the log is not counted.
                    command.CommandText = _context.Database.IsSqlServer()
                        ? "SELECT SUM(CAST(size AS BIGINT)) * 8192 FROM sys.database_files WHERE type = 0"
                        : "SELECT pg_database_size(current_database())";
                    // Example: 1280 pages of 8192 bytes give 10485760 bytes, shown as 10. The
                    // other branch uses a PostgreSQL function.
                    var bytes = Convert.ToDouble(command.ExecuteScalar());
                    // Because the current culture is used, the decimal separator varies, for
                    // example 10.5 or 10,5.
                    return (bytes / (1024.0 * 1024.0)).ToString(CultureInfo.CurrentCulture);
                }
            }
            finally
            {
                _context.Database.CloseConnection();
            }
        }
    }
}
