/*
 * Maps the entities to tables and picks the database provider each time a context is configured.
 * Callers construct it with a connection string only, as Program and TimeLogger do, so
 * OnConfiguring chooses SQL Server or Npgsql from MULTICASE_DATABASE and, for Npgsql, converts the
 * string with ToNpgsqlConnectionString. OnModelCreating sets the relationships, and every
 * relationship configured there cascades deletes, from the case down to objects, definitions,
 * requests, runs and values.
 */
using System;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// The EF Core context on PostgreSQL. The connection string keeps its SQL Server form
    /// (Data Source, Initial Catalog, User ID, Password); server, port, catalog, user and password
    /// are passed on to Npgsql. When the environment variable MULTICASE_DATABASE is SqlServer, it
    /// opens SQL Server with the connection string as it is.
    /// </summary>
    public class RepositoryContext : DbContext
    {
        /// <summary>
        /// Kept as given and converted only when Npgsql is chosen.
        /// </summary>
        private readonly string _connectionString;

        public RepositoryContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbSet<SimulationCase> SimulationCases { get; set; }
        public DbSet<SimulationObject> SimulationObjects { get; set; }
        public DbSet<VariableDefinition> VariableDefinitions { get; set; }
        public DbSet<ScenarioExecutionRequest> ScenarioExecutionRequests { get; set; }
        public DbSet<Run> Runs { get; set; }
        public DbSet<VariableValue> VariableValues { get; set; }
        public DbSet<VariablesToExtract> VariablesToExtract { get; set; }
        public DbSet<ExecutionQueueInfo> ExecutionQueueInfos { get; set; }
        public DbSet<TimeLog> TimeLogs { get; set; }
        public DbSet<SimulationObjectsConnectivity> SimulationObjectsConnectivity { get; set; }
        public DbSet<RequestArchivedDate> RequestArchivedDates { get; set; }

        public static string ToNpgsqlConnectionString(string connectionString)
        {
            // Parsing with SqlConnectionStringBuilder throws on a keyword it doesn't know.
            var source = new SqlConnectionStringBuilder(connectionString);
            // A tcp: prefix is dropped and a comma splits host from port, so "tcp:db1,5433" gives
            // host db1 and port 5433.
            var server = source.DataSource.Replace("tcp:", "").Split(',');
            var target = new NpgsqlConnectionStringBuilder
            {
                Host = server[0],
                Database = source.InitialCatalog,
                Username = source.UserID,
                Password = source.Password
            };
            // Without a comma the port is left at Npgsql's default; a port that isn't a number
            // makes int.Parse throw FormatException.
            if (server.Length > 1)
            {
                target.Port = int.Parse(server[1]);
            }
            return target.ConnectionString;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The comparison is exact and case-sensitive; any other value, or none, selects
            // Npgsql.
            if (Environment.GetEnvironmentVariable("MULTICASE_DATABASE") == "SqlServer")
                optionsBuilder.UseSqlServer(_connectionString);
            else
                optionsBuilder.UseNpgsql(ToNpgsqlConnectionString(_connectionString));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SimulationObject>()
                .HasOne(o => o.SimulationCase).WithMany(c => c.SimulationObjects)
                .HasForeignKey(o => o.SimulationCaseId).OnDelete(DeleteBehavior.Cascade);
            // An object's children go with it, since the parent link also cascades.
            modelBuilder.Entity<SimulationObject>()
                .HasOne(o => o.Parent).WithMany()
                .HasForeignKey(o => o.ParentId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<VariableDefinition>()
                .HasOne(v => v.SimulationObject).WithMany(o => o.VariableDefinitions)
                .HasForeignKey(v => v.SimulationObjectId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<ScenarioExecutionRequest>()
                .HasOne(r => r.SimulationCase).WithMany(c => c.ScenarioExecutionRequests)
                .HasForeignKey(r => r.SimulationCaseId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<Run>()
                .HasOne(r => r.ScenarioExecutionRequest).WithMany(r => r.Runs)
                .HasForeignKey(r => r.ScenarioExecutionRequestId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<VariableValue>()
                .HasOne(v => v.Run).WithMany(r => r.VariableValues)
                .HasForeignKey(v => v.RunId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a definition also deletes every run value that refers to it.
            modelBuilder.Entity<VariableValue>()
                .HasOne(v => v.VariableDefinition).WithMany()
                .HasForeignKey(v => v.VariableDefinitionId).OnDelete(DeleteBehavior.Cascade);
            // The composite key lets a definition be listed at most once per request.
            modelBuilder.Entity<VariablesToExtract>()
                .HasKey(v => new { v.ScenarioExecutionRequestId, v.VariableDefinitionId });
            modelBuilder.Entity<VariablesToExtract>()
                .HasOne(v => v.ScenarioExecutionRequest).WithMany(r => r.VariablesToExtract)
                .HasForeignKey(v => v.ScenarioExecutionRequestId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<VariablesToExtract>()
                .HasOne(v => v.VariableDefinition).WithMany()
                .HasForeignKey(v => v.VariableDefinitionId).OnDelete(DeleteBehavior.Cascade);
            // The request has no collection of queue infos, so this link is navigated only from
            // the queue info.
            modelBuilder.Entity<ExecutionQueueInfo>()
                .HasOne(e => e.ScenarioExecutionRequest).WithMany()
                .HasForeignKey(e => e.ScenarioExecutionRequestId).OnDelete(DeleteBehavior.Cascade);
            // Only the case link is configured; the object ids in a connectivity row are plain
            // columns here.
            modelBuilder.Entity<SimulationObjectsConnectivity>()
                .HasOne(c => c.SimulationCase).WithMany()
                .HasForeignKey(c => c.SimulationCaseId).OnDelete(DeleteBehavior.Cascade);
        }
    }
}
