/*
 * Gives each test its own PostgreSQL database and the services wired against it, with each service
 * built on a new repository context. The constructor creates the schema and the mapper, hub and
 * UtilitiesService that every service built here shares. The factory methods create new instances
 * on each call, and Dispose drops the database. ExtractCase and CreateRequest seed a case and its
 * requests through the services themselves. CapturedClients takes the place of SignalR clients and
 * records every message the hub sends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using BelneLia.MultiCase.BusinessLogic;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using BusinessLayer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelneLia.MultiCase.Tests
{
    /// <summary>
    /// A fresh database on the local PostgreSQL with the schema, and the services joined as the
    /// web service joins them.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// Connection prefix shared by every database; each one appends its own Initial Catalog.
        /// </summary>
        public const string Server = "Data Source=127.0.0.1;User ID=postgres;";

        /// <summary>
        /// reloadExecutionQueue becomes the ReloadExecutionQueue setting, "No" unless a test passes
        /// another value.
        /// </summary>
        public TestDatabase(string reloadExecutionQueue = "No")
        {
            // "mc" plus the first 12 hex digits of a new Guid gives each instance its own
            // lowercase database name, so tests running at the same time never share a database.
            Catalog = "mc" + Guid.NewGuid().ToString("N").Substring(0, 12);
            ConnectionString = Server + "Initial Catalog=" + Catalog;
            Config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["sqlconnection:connectionString"] = ConnectionString,
                ["BatchSize"] = "100",
                ["ReloadExecutionQueue"] = reloadExecutionQueue
            }).Build();
            // EnsureCreated creates the database and its schema from the model. That context is
            // disposed straight after.
            using (var context = new RepositoryContext(ConnectionString))
                context.Database.EnsureCreated();
            Mapper = new MapperConfiguration(cfg => cfg.AddProfile<MappingProfile>()).CreateMapper();
            // The hub sends through Clients, so tests can read what it sent from Clients.Sent.
            Hub = new NotificationsHub(Clients);
            // A single UtilitiesService, on one wrapper kept for this object's life, is handed to
            // every service created here.
            Utilities = new UtilitiesService(NewWrapper(), Config, NullLogger<UtilitiesService>.Instance);
        }

        public string Catalog { get; }
        public string ConnectionString { get; }
        public IConfiguration Config { get; }
        public IMapper Mapper { get; }
        public CapturedClients Clients { get; } = new CapturedClients();
        public NotificationsHub Hub { get; }
        public UtilitiesService Utilities { get; }

        /// <summary>
        /// Each call opens a new context, so services never share tracked entities.
        /// </summary>
        public IRepositoryWrapper NewWrapper() => new RepositoryWrapper(new RepositoryContext(ConnectionString));

        public RepositoryContext NewContext() => new RepositoryContext(ConnectionString);

        public ScenarioExecutionRequestService Requests() =>
            new ScenarioExecutionRequestService(NewWrapper(), NullLogger<ScenarioExecutionRequestService>.Instance, Utilities);

        public OfflineResultsSavingService Offline() =>
            new OfflineResultsSavingService(Hub, Mapper, Config, NullLogger<OfflineResultsSavingService>.Instance);

        /// <summary>
        /// Passing offline lets a test query the same OfflineResultsSavingService the execution
        /// service uses.
        /// </summary>
        public ConcurrentExecutionService Execution(OfflineResultsSavingService offline = null) =>
            new ConcurrentExecutionService(Hub, offline ?? Offline(), Mapper, Config, NullLogger<ConcurrentExecutionService>.Instance);

        public SimulationExtractionService Extraction(IRepositoryWrapper wrapper = null)
        {
            // The extraction service and the connectivity service get the same wrapper, so both
            // work in one context.
            wrapper = wrapper ?? NewWrapper();
            return new SimulationExtractionService(wrapper, Execution(), Hub, Mapper, Config,
                new ConnectivityInformationService(wrapper, Mapper), Utilities);
        }

        /// <summary>
        /// Extracts a case file through SimulationExtractionService, as an upload would be.
        /// </summary>
        public SimulationCase ExtractCase(string caseFile)
        {
            var result = Extraction().ExtractSimulationCaseStructure(Upload(caseFile));
            // When extraction fails, the service's error text becomes the assertion message.
            Assert.True(result.Success, result.Error);
            // The case is read again on a new context, apart from the one the extraction used.
            var id = ((BelneLia.SimulationService.DiagnosticTools.Utils.Result<SimulationCase>)result).Value.SimulationCaseId;
            using (var context = NewContext())
                return context.Rows<SimulationCase>().Single(c => c.SimulationCaseId == id);
        }

        /// <summary>
        /// Saves a request on the case whose runs set the given variable to each value.
        /// </summary>
        public ScenarioExecutionRequest CreateRequest(Guid caseId, string inputIdentifier, params string[] inputValues)
        {
            using (var context = NewContext())
            {
                // Single requires exactly one definition with this identifier in the case; it
                // throws on none or on several.
                var definition = context.Rows<VariableDefinition>().Single(v => v.Identifier == inputIdentifier && v.SimulationObject.SimulationCaseId == caseId);
                var request = new ScenarioExecutionRequest { SimulationCaseId = caseId, Name = "test request" };
                foreach (var value in inputValues)
                {
                    // Each value becomes its own run holding one VariableValue, so the request
                    // gets as many runs as values.
                    var run = new Run();
                    run.VariableValues.Add(new VariableValue { VariableDefinitionId = definition.VariableDefinitionId, Value = value });
                    request.Runs.Add(run);
                }
                // The request is saved through the service on its own wrapper. The context opened
                // here only serves the lookup.
                return Requests().CreateRequest(request);
            }
        }

        public static IFormFile Upload(string path)
        {
            // The whole file is read into memory and uploaded under the form field "file", with
            // its name stripped of directories.
            var stream = new MemoryStream(File.ReadAllBytes(path));
            return new FormFile(stream, 0, stream.Length, "file", Path.GetFileName(path));
        }

        public void Dispose() => Drop(Catalog);

        /// <summary>
        /// Drops a test database, closing what background work still has open on it.
        /// </summary>
        public static void Drop(string catalog)
        {
            // Clears the idle pooled connections so they do not keep the database open.
            Npgsql.NpgsqlConnection.ClearAllPools();
            // Connects to the postgres database, since the one being dropped cannot be the
            // connection's own.
            using var connection = new Npgsql.NpgsqlConnection(RepositoryContext.ToNpgsqlConnectionString(Server + "Initial Catalog=postgres"));
            connection.Open();
            // WITH (FORCE) ends sessions still connected, and IF EXISTS makes a second drop of the
            // same catalog do nothing.
            using var command = new Npgsql.NpgsqlCommand($"DROP DATABASE IF EXISTS \"{catalog}\" WITH (FORCE)", connection);
            command.ExecuteNonQuery();
        }
    }

    public static class ContextExtensions
    {
        /// <summary>
        /// The table as an IQueryable, which keeps LINQ calls unambiguous on .NET 10.
        /// </summary>
        public static IQueryable<T> Rows<T>(this RepositoryContext context) where T : class => context.Set<T>();
    }

    /// <summary>
    /// Hub clients that record what is sent to them.
    /// </summary>
    public sealed class CapturedClients : IHubContext<NotificationsHub>, IHubClients, IClientProxy
    {
        /// <summary>
        /// Every SendCoreAsync call is queued in send order; the concurrent queue accepts sends
        /// from several threads.
        /// </summary>
        public ConcurrentQueue<(string Method, object[] Args)> Sent { get; } = new ConcurrentQueue<(string, object[])>();

        /// <summary>
        /// Every client selection returns this object, so whatever the target, connection, group or
        /// user, the message ends up in Sent.
        /// </summary>
        IHubClients IHubContext<NotificationsHub>.Clients => this;
        IGroupManager IHubContext<NotificationsHub>.Groups => null;
        public IClientProxy All => this;
        public IClientProxy AllExcept(IReadOnlyList<string> excludedConnectionIds) => this;
        public IClientProxy Client(string connectionId) => this;
        public IClientProxy Clients(IReadOnlyList<string> connectionIds) => this;
        public IClientProxy Group(string groupName) => this;
        public IClientProxy GroupExcept(string groupName, IReadOnlyList<string> excludedConnectionIds) => this;
        public IClientProxy Groups(IReadOnlyList<string> groupNames) => this;
        public IClientProxy User(string userId) => this;
        public IClientProxy Users(IReadOnlyList<string> userIds) => this;

        public Task SendCoreAsync(string method, object[] args, CancellationToken cancellationToken = default)
        {
            Sent.Enqueue((method, args));
            // Completes at once; nothing is delivered.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Yields the arguments of each recorded call to the given method, in send order, read from
        /// the queue when enumerated.
        /// </summary>
        public IEnumerable<object[]> Of(string method) => Sent.Where(s => s.Method == method).Select(s => s.Args);
    }
}
