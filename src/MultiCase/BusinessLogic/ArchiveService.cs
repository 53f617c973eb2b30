/*
 * Runs three SQL Server stored procedures against the database named by the
 * sqlconnection:connectionString setting. One reports a value through an output parameter. One
 * passes the backup folder and database name to CloneDBUsingBackupRestore. One calls that
 * procedure with a new unique target name and then calls ArchiveRequests with the matching
 * identifier. The constructor reads the connection string once and takes the database name from it
 * for the clone calls. Each method opens and disposes its own RepositoryContext, so calls share no
 * connection and can be made in any order.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using BelneLia.SimulationService.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class ArchiveService
    {
        private readonly string _connectionString;
        private readonly string _dbName;
        private IConfiguration _config;
        private SqlConnectionStringBuilder _builder;

        public ArchiveService(IConfiguration config)
        {
            // The builder below parses this string at construction, so a malformed value throws
            // ArgumentException before any method runs.
            _connectionString = config["sqlconnection:connectionString"];
            _builder = new SqlConnectionStringBuilder(_connectionString);
            // InitialCatalog comes from the Initial Catalog or Database keyword of the string, and
            // it is the name the procedures receive as @DatabaseName.
            _dbName = _builder.InitialCatalog;
            _config = config;
        }

        public int getDBSize()
        {
            int result = 0;
            using (var context = new RepositoryContext(_connectionString))
            {
                // Create the parameters.
                SqlParameter paramOut = new SqlParameter();
                paramOut.ParameterName = "ParamOut";
                paramOut.DbType = DbType.Int32;
                // Output direction makes the value the procedure assigns to @ParamOut readable
                // from paramOut.Value once the command has run.
                paramOut.Direction = ParameterDirection.Output;

                // Execute the stored procedure.
                context.Database.ExecuteSqlCommand("exec GetDbSize  @ParamOut OUT", paramOut);
                // If the procedure leaves the parameter as SQL NULL, Value holds DBNull and this
                // cast throws InvalidCastException.
                result = (int)paramOut.Value;
            }
            return result;
        }

        public void CloneDatabaseUsingBackUp()
        {
            var DBBackupDirectory = _config["DatabaseBackupDirectory"];
            // A value ending in a slash is kept and any other gets a backslash appended, so
            // D:\Backups becomes D:\Backups\. The setting must exist, since EndsWith on null
            // throws NullReferenceException.
            DBBackupDirectory = (DBBackupDirectory.EndsWith("/")) ? DBBackupDirectory : DBBackupDirectory + "\\";
            // The folder is created on the machine running this service, while the procedure
            // receives only the path string.
            if (!Directory.Exists(DBBackupDirectory))
            {
                Directory.CreateDirectory(DBBackupDirectory);
            }

            using (var context = new RepositoryContext(_connectionString))
            {
                // Raises the limit for commands on this context only, and a new context starts
                // again from the provider default.
                context.Database.SetCommandTimeout(600); //seconds

                SqlParameter TargetDatabaseFolder = new SqlParameter();
                TargetDatabaseFolder.ParameterName = "TargetDatabaseFolder";
                TargetDatabaseFolder.DbType = DbType.String;
                TargetDatabaseFolder.Direction = ParameterDirection.Input;
                TargetDatabaseFolder.Value = DBBackupDirectory;

                SqlParameter DatabaseName = new SqlParameter();
                DatabaseName.ParameterName = "DatabaseName";
                DatabaseName.DbType = DbType.String;
                DatabaseName.Direction = ParameterDirection.Input;
                DatabaseName.Value = _dbName;

                // Execute the stored procedure.
                context.Database.ExecuteSqlCommand("EXEC CloneDBUsingBackupRestore " +
                    " @TargetDatabaseFolder, @DatabaseName ", TargetDatabaseFolder, DatabaseName);
            }
        }

        public void ArchiveRequestsCloneDatabase()
        {
            var DBBackupDirectory = _config["DatabaseBackupDirectory"];
            DBBackupDirectory = (DBBackupDirectory.EndsWith("/")) ? DBBackupDirectory : DBBackupDirectory + "\\";
            if (!Directory.Exists(DBBackupDirectory))
            {
                Directory.CreateDirectory(DBBackupDirectory);
            }

            // One Guid links both procedure calls. Its N format (32 hex digits, no hyphens) builds
            // the target name, so a database Cases becomes Cases followed by those 32 digits. The
            // raw value becomes the ArchiveRequests identifier.
            var Id = Guid.NewGuid();
            using (var context = new RepositoryContext(_connectionString))
            {
                context.Database.SetCommandTimeout(600); //seconds

                SqlParameter TargetDatabaseFolder = new SqlParameter();
                TargetDatabaseFolder.ParameterName = "TargetDatabaseFolder";
                TargetDatabaseFolder.DbType = DbType.String;
                TargetDatabaseFolder.Direction = ParameterDirection.Input;
                TargetDatabaseFolder.Value = DBBackupDirectory;

                SqlParameter DatabaseName = new SqlParameter();
                DatabaseName.ParameterName = "DatabaseName";
                DatabaseName.DbType = DbType.String;
                DatabaseName.Direction = ParameterDirection.Input;
                DatabaseName.Value = _dbName;

                SqlParameter TargetDatabaseName = new SqlParameter();
                TargetDatabaseName.ParameterName = "TargetDatabaseName";
                TargetDatabaseName.DbType = DbType.String;
                TargetDatabaseName.Direction = ParameterDirection.Input;
                TargetDatabaseName.Value = _dbName + Id.ToString("N");

                SqlParameter DatabaseIdentifier = new SqlParameter();
                DatabaseIdentifier.ParameterName = "DatabaseIdentifier";
                DatabaseIdentifier.DbType = DbType.Guid;
                DatabaseIdentifier.Direction = ParameterDirection.Input;
                DatabaseIdentifier.Value = Id;

                // The clone call runs and completes before ArchiveRequests starts, both on this
                // one context. DatabaseIdentifier is passed only to the second call.
                context.Database.ExecuteSqlCommand(
                    "EXEC CloneDBUsingBackupRestore " +
                    " @TargetDatabaseFolder, @DatabaseName, @TargetDatabaseName ", TargetDatabaseFolder, DatabaseName, TargetDatabaseName);

                // The call works without EXEC because T-SQL runs a procedure named as the first
                // statement of a batch.
                context.Database.ExecuteSqlCommand("ArchiveRequests @DatabaseIdentifier", DatabaseIdentifier);
            }
        }
    }
}
