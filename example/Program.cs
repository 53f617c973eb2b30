// Starts the library as its web service would: configuration, logging, AutoMapper, the SignalR hub
// context and NotificationsHub, the repository and every service. It extracts the sample case,
// queues a scenario request of a few runs and prints what the services report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelneLia.MultiCase.BusinessLogic;
using BelneLia.MultiCase.BusinessLogic.Interfaces;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using BusinessLayer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Simulators;

// Runs one scenario request end to end against the services in process. It builds an in-memory
// configuration, registers the services, makes sure the database exists, extracts plant.hsc from
// the output directory as a form upload, builds a request of three runs that set the feed
// temperature, queues it on the singleton IExecutionSequence and polls the queue status until it
// ends or two minutes pass. Each step takes its own DI scope, so scoped services and their
// RepositoryContext live only for that step, while the queue and mapper come from the root
// provider. The process exit code is 0 only when the request finished.
var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
{
    ["sqlconnection:connectionString"] = Environment.GetEnvironmentVariable("MULTICASE_CONNECTION")
        ?? "Data Source=127.0.0.1;Initial Catalog=multicase;User ID=postgres",
    ["BatchSize"] = "1000",
    ["ReloadExecutionQueue"] = "Yes"
}).Build();

var services = new ServiceCollection();
services.AddSingleton<IConfiguration>(config);
services.AddLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
services.AddAutoMapper(cfg => cfg.AddProfile<MappingProfile>());
services.AddSignalR();
services.AddSingleton<NotificationsHub>();
// Each scope gets its own RepositoryContext built from the configured connection string, so no
// context is shared across scopes.
services.AddScoped(_ => new RepositoryContext(config["sqlconnection:connectionString"]));
services.AddScoped<IRepositoryWrapper, RepositoryWrapper>();
services.AddScoped<UtilitiesService>();
services.AddSingleton<OfflineResultsSavingService>();
services.AddSingleton<ConcurrentExecutionService>();
// IExecutionSequence resolves to the same ConcurrentExecutionService singleton, so both names
// reach one queue.
services.AddSingleton<IExecutionSequence>(sp => sp.GetRequiredService<ConcurrentExecutionService>());
services.AddScoped<IScenarioExecutionRequestService, ScenarioExecutionRequestService>();
services.AddScoped<IConnectivityInformationService, ConnectivityInformationService>();
services.AddScoped<IQueueInformationService, QueueInformationService>();
services.AddScoped<IVariableNavigatorService, VariableNavigatorService>();
services.AddScoped<IScenarioExecutionResultService, ScenarioExecutionResultService>();
services.AddScoped<SimulationCaseResultsService>();
services.AddScoped<SimulationExtractionService>();
using var provider = services.BuildServiceProvider();

// The schema has to exist before any service below queries it; EnsureCreated does nothing when the
// database already exists.
using (var scope = provider.CreateScope())
    scope.ServiceProvider.GetRequiredService<RepositoryContext>().Database.EnsureCreated();

// Extract the sample case, uploaded as a client would.
SimulationCase simCase;
using (var scope = provider.CreateScope())
{
    var caseFile = Path.Combine(AppContext.BaseDirectory, "plant.hsc");
    // The stream stays open to the end of this block, so it is still readable while the extraction
    // reads the upload.
    using var stream = File.OpenRead(caseFile);
    var upload = new FormFile(stream, 0, stream.Length, "file", Path.GetFileName(caseFile));
    var result = scope.ServiceProvider.GetRequiredService<SimulationExtractionService>().ExtractSimulationCaseStructure(upload);
    if (!result.Success)
    {
        Console.WriteLine($"Extraction failed: {result.Error}");
        return 1;
    }
    // On success the result is taken to be a Result<SimulationCase>; any other type makes this
    // cast throw InvalidCastException.
    simCase = ((Result<SimulationCase>)result).Value;
    var navigator = scope.ServiceProvider.GetRequiredService<IVariableNavigatorService>();
    var objects = navigator.GetSimulationObjects(simCase.SimulationCaseId).ToList();
    Console.WriteLine($"Extracted case {simCase.CaseName} ({simCase.CaseType}) with {objects.Count} objects:");
    // Root objects, those with no ParentId, are skipped; each listed object is printed with its
    // dotted parent name and its variable names.
    foreach (var simulationObject in objects.Where(o => o.ParentId != null))
    {
        var variables = navigator.GetUnitOpVariables(simulationObject.SimulationObjectId);
        Console.WriteLine($"  {navigator.BuildFullParentName(simulationObject, objects)} ({simulationObject.Type}): {string.Join(", ", variables.Select(v => v.Name))}");
    }
}

// A request of three runs that vary the feed temperature, extracting the product temperature.
Guid requestId;
using (var scope = provider.CreateScope())
{
    var requests = scope.ServiceProvider.GetRequiredService<IScenarioExecutionRequestService>();
    var search = scope.ServiceProvider.GetRequiredService<SimulationCaseResultsService>();
    // Single throws unless the case has exactly one Temperature variable on an object named Feed,
    // and the same holds for Product below.
    var feedTemperature = search.FindVariableInObject(simCase.SimulationCaseId, "Feed", "Temperature").Single();
    var productTemperature = search.FindVariableInObject(simCase.SimulationCaseId, "Product", "Temperature").Single();
    var request = new ScenarioExecutionRequest { SimulationCaseId = simCase.SimulationCaseId, Name = "Feed temperature sweep" };
    // Each value gives one run with a single input value, so the request has three runs, at 60, 70
    // and 80.
    foreach (var temperature in new[] { "60", "70", "80" })
    {
        var run = new Run();
        run.VariableValues.Add(new VariableValue { VariableDefinitionId = feedTemperature.VariableDefinitionId, Value = temperature });
        request.Runs.Add(run);
    }
    // The id that CreateRequest returns keys every later call, including the polling loop.
    requestId = requests.CreateRequest(request).ScenarioExecutionRequestId;
    requests.StoreVariablesToExtract(simCase.SimulationCaseId, new List<VariablesToExtract>
    {
        new VariablesToExtract { ScenarioExecutionRequestId = requestId, VariableDefinitionId = productTemperature.VariableDefinitionId }
    });
    // The request is read back before its queue info is saved, and the saved info's
    // MaxNumberOfSimulators is what the queue receives.
    var queueInfo = requests.SaveExecutionInfoToDB(requests.GetScenarioExecutionRequest(requestId), 1);
    // The queue is taken from the root provider, being a singleton, so it outlives this scope.
    provider.GetRequiredService<IExecutionSequence>().AddToExecutionQueue(queueInfo, queueInfo.MaxNumberOfSimulators);
    Console.WriteLine($"Queued request {requestId} with {request.Runs.Count} runs");
}

// Wait until the consumer has finished with it.
ExecutionQueueInfoStatus status;
// Polls every 200 ms for at most two minutes; the loop leaves on Finished, Stopped or the
// deadline, and status then holds the last value read.
var deadline = DateTime.UtcNow.AddMinutes(2);
do
{
    Thread.Sleep(200);
    // A fresh scope per poll gives a new RepositoryContext for each read.
    using var scope = provider.CreateScope();
    status = scope.ServiceProvider.GetRequiredService<IQueueInformationService>().GetSingleExecutionInfo(requestId).InQueueStatus;
} while (status != ExecutionQueueInfoStatus.Finished && status != ExecutionQueueInfoStatus.Stopped && DateTime.UtcNow < deadline);

using (var scope = provider.CreateScope())
{
    var requests = scope.ServiceProvider.GetRequiredService<IScenarioExecutionRequestService>();
    // GetRunResults takes the mapper and the queue as arguments; both are singletons from the root
    // provider.
    var summary = requests.GetRunResults(requestId, provider.GetRequiredService<AutoMapper.IMapper>(), provider.GetRequiredService<IExecutionSequence>());
    Console.WriteLine($"Request {requestId}: queue status {status}");
    Console.WriteLine($"  runs: {string.Join(", ", requests.GetExecutionRequestStatus(requestId).Select(r => $"{r.RunId} {r.Status}"))}");
    Console.WriteLine($"  processed {summary.NumberOfProcessedRuns}, active {summary.ActiveRuns}, stopped {summary.NumberOfStoppedRuns}, " +
        $"not processed {summary.NumberOfNotProcessedRuns}, estimated completion {summary.EstimatedTimeOfCompletion}, run rate {summary.RunRate}");
}
// A Stopped request and a poll that ran out of time both return 1.
return status == ExecutionQueueInfoStatus.Finished ? 0 : 1;
