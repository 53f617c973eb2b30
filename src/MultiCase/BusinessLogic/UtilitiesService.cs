/*
 * Finds the archived database for a scenario execution request and builds a connection string for
 * it. RequestArchievedDBIdentifier looks up the archive record through the repository wrapper.
 * ArchivedDbConnectionString derives the archive connection from the configured base connection
 * string and logs it without the password.
 */
using BelneLia.SimulationService.Repository;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using BelneLia.SimulationService.Entities;
using System.Data.SqlClient;

namespace BelneLia.MultiCase.BusinessLogic
{
    public class UtilitiesService
    {
        private readonly IRepositoryWrapper RepoWrapper;
        private readonly string _connectionString;
        private ILogger<UtilitiesService> _logger;
        public UtilitiesService(IRepositoryWrapper repoWrapper, IConfiguration config, ILogger<UtilitiesService> logger)
        {
            this.RepoWrapper = repoWrapper;
            // Read once here from configuration, and every archived connection string is built
            // from it.
            this._connectionString = config["sqlconnection:connectionString"];
            this._logger = logger;
        }

        /// <summary>
        /// Gets archived database identifier for given scenario execution request
        /// </summary>
        public Guid? RequestArchievedDBIdentifier(Guid scenarioExecutionRequestId)
        {
            // Takes the first archive record for the request; when no record matches, the method
            // returns null.
            var archivedRequest = this.RepoWrapper.Repository<RequestArchivedDate>().GetFirstOrDefault(r => r.ScenarioExecutionRequestId == scenarioExecutionRequestId);

            if (archivedRequest != null)
            {
                return archivedRequest.ArchivedDBIdentifier;
            }

            return null;
        }

        /// <summary>
        /// Gets archived database connection string
        /// </summary>
        /// <param name="archivedDbIdentifier">Archived database identifier</param>
        public string ArchivedDbConnectionString(Guid archivedDbIdentifier)
        {
            var builder = new SqlConnectionStringBuilder(this._connectionString);
            // Appends the identifier in "N" format, 32 hex digits without hyphens, to the
            // configured catalog name to form the archive database name.
            builder.InitialCatalog += archivedDbIdentifier.ToString("N");
            // Clearing the attached file name makes the connection target the named catalog rather
            // than a database file.
            builder.AttachDBFilename = string.Empty;
            // The log gets a copy without the password, but the returned string still carries it.
            var loggedBuilder = new SqlConnectionStringBuilder(builder.ConnectionString);
            loggedBuilder.Remove("Password");
            this._logger.LogInformation($"Archived connection string: {loggedBuilder.ToString()}");
            return builder.ToString();
        }
    }
}
