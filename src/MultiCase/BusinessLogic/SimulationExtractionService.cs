/*
 * Handles the storage, extraction, export and import of simulation cases. An upload is saved in a
 * new folder under the application-data folder, and a compound archive is unpacked to its .hsc
 * file. A simulator then reads the case structure and connectivity, and the results are stored
 * through the shared repository wrapper. Export collects a case, its objects, its scenarios and
 * their queue infos from the main database and any archived databases, maps them to a DTO, writes
 * it as JSON and zips it under ExportedFiles. Import saves and validates the upload and unpacks
 * the outer and inner archives. It then reads the JSON, inserts the case if its id is new, and
 * re-keys the scenarios from a text map file before inserting them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using BelneLia.MultiCase.BusinessLogic.Interfaces;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using BelneLia.SimulationService.Simulators;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Simulators;


namespace BelneLia.MultiCase.BusinessLogic
{
    /// <summary>
    /// Coverage tools skip the whole class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SimulationExtractionService
    {
        /// <summary>
        /// Shared repository wrapper for the main database; export and import raise its timeout to
        /// 600 before their large reads and writes.
        /// </summary>
        private readonly IRepositoryWrapper _repoWrapper;
        private readonly IExecutionSequence _chainExecution;
        /// <summary>
        /// Passed, with the mapper and configuration, to the Diagnostics object built for each
        /// structure extraction.
        /// </summary>
        private readonly NotificationsHub _notificationsHub;
        private readonly IMapper _mapper;
        private readonly IConfiguration _config;
        /// <summary>
        /// Supplies the stored object connections of a case during export.
        /// </summary>
        private readonly IConnectivityInformationService _ConnectivityInformation;
        /// <summary>
        /// Tells which archived database holds a scenario and builds the connection string for that
        /// database.
        /// </summary>
        private readonly UtilitiesService _utilities;

        public SimulationExtractionService(IRepositoryWrapper repoWrapper, IExecutionSequence chainExecution,
            NotificationsHub notificationsHub, IMapper mapper, IConfiguration config, IConnectivityInformationService ConnectivityInformation,
            UtilitiesService utilities)
        {
            _repoWrapper = repoWrapper;
            _chainExecution = chainExecution;
            _notificationsHub = notificationsHub;
            _mapper = mapper;
            _config = config;
            _ConnectivityInformation = ConnectivityInformation;
            _utilities = utilities;
        }

        /// <summary>
        /// This method extracts the structure of the base case
        /// </summary>
        /// <param name="file">The uploaded case file</param>
        /// <returns>Result holding the extracted simulation case or the failure reason</returns>
        public Result ExtractSimulationCaseStructure(IFormFile file)
        {
            // A .hscz upload comes back as the path of its extracted .hsc file, or as the compound
            // path if none is found, so this check covers either outcome.
            string filePath = SaveFile(file);
            if (!System.IO.File.Exists(filePath))
            {
                return Result.Fail("Unable to save file");
            }

            //booting from an empty diag
            Diagnostics diag = new Diagnostics(Guid.Empty, _notificationsHub, _mapper, _config);

            // result stays null if the simulator cannot be made, and simCase stays null until the
            // structure is read; the catch block relies on both to choose between appending and
            // replacing the error.
            Result result = null; SimulationCase simCase = null;
            try
            {
                // The simulator is disposed when the block ends, also when an exception escapes.
                using (ISimulator simulator = SimulatorFactory.MakeSimulator(filePath, diag))
                {
                    result = simulator.ExtractCaseStructure();
                    if (result.Success)
                    {
                        // A successful structure extraction yields a Result<SimulationCase>, so
                        // the cast reads the case from it.
                        simCase = ((Result<SimulationCase>)result).Value;
                        // The case keeps the path of the saved file, which points inside the
                        // extracted folder for compound uploads.
                        simCase.BaseCaseFilePath = filePath;

                        // Objects are saved before connectivity is read, so the save has already
                        // run when the connectivity step fails.
                        var savedSimCase = ((SimulationCaseRepository)_repoWrapper.SimulationCaseRepository())
                            .SaveSimulationObjects(simCase);

                        // The case is passed by ref, so connectivity extraction may replace or
                        // change it before it is returned.
                        var ConnectivityInformationExtract = simulator.ExtractCaseConnectivity(ref simCase);

                        // Both the save and the connectivity extraction must succeed; otherwise a
                        // generic failure replaces the simulator's result.
                        if (savedSimCase && ConnectivityInformationExtract.Success)
                        {
                            var conList = ((Result<ICollection<SimulationObjectsConnectivity>>)ConnectivityInformationExtract).Value;

                            // All connection rows go to the database in one bulk insert.
                            _repoWrapper.BulkInsert(conList);

                            // The returned case is the one after connectivity extraction,
                            // including any changes made through the ref.
                            result = Result.Ok<SimulationCase>(simCase);
                        }
                        else
                        {
                            result = Result.Fail("Simulation case extraction failed");
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Joins the outer and inner messages with a space; with no inner exception a
                // trailing space remains.
                string errorMessage = e.Message + " " + (e.InnerException?.Message ?? string.Empty);
                // The case where the simulator already returned a failure and no case was read, so
                // the exception came later, for example during disposal; its text is appended
                // there. In every other case, including a null result, a new failure is made.
                if (simCase == null && result?.Error != null)
                {
                    result.Error += " " + errorMessage;
                }
                else
                {
                    result = Result.Fail(errorMessage);
                }
            }

            return result;
        }

        /// <summary>
        /// This method extracts the hysys file from the compund file
        /// <param name="compoundFile">Compund .hscz file</param>
        /// </summary>
        public string ExtractHysysFileFromCompound(string compoundFile)
        {
            // The compound file is unzipped into a sibling folder named after it, as
            // OpenAndExtractZip decides.
            var directory = OpenAndExtractZip(compoundFile);
            var files = Directory.GetFiles(directory).ToList();
            // Only the top level of the extracted folder is searched, and the first file with
            // exactly the extension ".hsc" is used.
            var hysysFile = files.Find(f => Path.GetExtension(f) == ".hsc");
            // When the archive holds no .hsc file, the compound path itself is returned.
            return (hysysFile != null) ? hysysFile : compoundFile;
        }

        /// <summary>
        /// This method sets the relative path for the saved file
        /// </summary>
        /// <param name="file">The file to be saved</param>
        /// <returns></returns>
        public string SaveFile(IFormFile file)
        {
            //Determining relative Path to the saved file
            string fileName = Path.GetFileName(file.FileName);
            // For an upload named "Plant.hsc" the file goes to <AppData>/Plant<new
            // guid>/Plant.hsc, so repeated uploads with the same name never share a folder.
            string fileNameNoExt = Path.GetFileNameWithoutExtension(fileName);
            // The application-data folder of the user the process runs as.
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folderPath = Path.Combine(baseFolder, $"{fileNameNoExt}{Guid.NewGuid()}");
            string path = Path.Combine(folderPath, fileName);

            //Saving the file on the relative path
            CheckAndCreateDir(folderPath);
            // FileMode.Create would overwrite a file of the same name, though the folder is always
            // new here.
            using (var fs = new FileStream(path, FileMode.Create))
            {
                file.CopyTo(fs);
                fs.Flush();
            }
            // Only the exact lowercase extension ".hscz" triggers extraction, and the returned
            // path then points inside the extracted folder.
            if (Path.GetExtension(path) == ".hscz")
            {
                path = ExtractHysysFileFromCompound(path);
            }
            return path;
        }

        /// <summary>
        /// This methods gets all simulation cases from the database
        /// </summary>
        /// <returns>A list of all the simulation cases in the database</returns>
        public List<SimulationCase> GetAllCases()
        {
            var repo = _repoWrapper.Repository<SimulationCase>();
            return repo.GetMany(null).ToList();
        }

        /// <summary>
        /// This methods gets all simulation cases from the database
        /// </summary>
        /// <param name="simulationCaseId">The id of the case being searched</param>
        /// <returns>A simulation case with the given id</returns>
        public SimulationCase GetCase(Guid simulationCaseId)
        {
            var repo = _repoWrapper.Repository<SimulationCase>();
            return repo.GetByKey(simulationCaseId);
        }


        /// <summary>
        /// This method exports simulation cases writing a zip file with all the required metadata inside
        /// </summary>
        /// <param name="simulationCaseExport">Object of type SimulationCaseExportDTO
        /// containing information about the simulation case and the scenarios to export</param>
        /// <returns>The full path of the zip file</returns>
        public string ExportSimulationCase(SimulationCaseExportRequestDTO simulationCaseExport)
        {
            // Relative to the working directory; WriteZipFile builds the same folder from
            // Directory.GetCurrentDirectory(), so both refer to one place.
            CheckAndCreateDir("ExportedFiles");

            // An unknown case id gives a null case, which leads to the exception at the end of
            // this method.
            var (simCase, queueInfos) = GetSimulationCaseToExport(simulationCaseExport);

            if (simCase != null)
            {
                // Connectivity is read through the connectivity service rather than from the
                // loaded objects.
                var connectivity = _ConnectivityInformation.GetSimulationObjectsConnectionsBySimulationCase(simulationCaseExport.SimulationCaseId).ToList();

                var simCaseImportExportDTO = _mapper.Map<SimulationCaseImportExportDTO>(simCase);
                simCaseImportExportDTO.SimulationObjectsConnectivity = _mapper.Map<List<ObjectsConnectivityImportExportDTO>>(connectivity);
                // Queue infos come from the same databases as the exported scenarios.
                simCaseImportExportDTO.ExecutionQueueInfos = _mapper.Map<List<ExecutionQueueInfoDto>>(queueInfos);

                // The case name with its extension dropped names both the JSON file and the zip,
                // for example "Plant.hsc" gives "Plant.json" and later "Plant.zip".
                string fileName = Path.GetFileNameWithoutExtension(simCase.CaseName) + ".json";
                return WriteZipFile(fileName, ref simCaseImportExportDTO);
            }
            // An unknown case is reported with status 500.
            throw new BusinessLogicException($"Export failed. Reason: Simulation Case {simulationCaseExport.SimulationCaseId} does not exist.",
                (int)HttpStatusCode.InternalServerError);
        }

        /// <summary>
        /// This method exports simulation cases writing a zip file with all the required metadata inside
        /// </summary>
        /// <param name="jsonFileName">json file name</param>
        /// <param name="simCaseDTO">simulation case dto object to export</param>
        /// <returns>the zip file path</returns>
        public string WriteZipFile(string jsonFileName, ref SimulationCaseImportExportDTO simCaseDTO)
        {
            string fullPathZipFile = String.Empty;
            string exportFilesPath = Path.Combine(Directory.GetCurrentDirectory(), "ExportedFiles");
            DirectoryInfo mainFolder = new DirectoryInfo(exportFilesPath);

            string exportFileNameNoExt = Path.GetFileNameWithoutExtension(jsonFileName);
            // CreateDirectory returns an existing folder of that name unchanged, and any files
            // already in it are zipped along with the JSON.
            DirectoryInfo caseFolder = Directory.CreateDirectory(Path.Combine(mainFolder.FullName, exportFileNameNoExt));

            string fullPathJsonFile = Path.Combine(caseFolder.FullName, jsonFileName);
            // File.CreateText overwrites a JSON file left from an earlier export of the same name.
            using (StreamWriter file = File.CreateText(fullPathJsonFile))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(file, simCaseDTO);
                file.Close();
            }

            // The zip is written next to the case folder, not inside it, so the archive does not
            // try to contain itself.
            string fullZipFileName = Path.Combine(mainFolder.FullName, $"{exportFileNameNoExt}.zip");
            // ZipFile.CreateFromDirectory throws when the target already exists, so an older zip
            // of the same name is removed first.
            DeleteFile(fullZipFileName);
            try
            {
                ZipFile.CreateFromDirectory(caseFolder.FullName, fullZipFileName);
            }
            catch (Exception e)
            {
                // Zipping errors are rethrown with status 500 after the finally block has cleaned
                // up.
                throw new BusinessLogicException($"Export failed. Reason: {e.Message}", (int)HttpStatusCode.InternalServerError);
            }
            finally
            {
                // Runs whether or not zipping succeeded: the JSON file is deleted, then its
                // folder, which fails if the folder still holds other entries.
                DeleteFilesAndParentPath(fullPathJsonFile);
                // Assigned in finally, but only returned when no exception was thrown.
                fullPathZipFile = fullZipFileName;
            }

            return fullPathZipFile;
        }

        /// <summary>
        /// This method gets the zip export fil and converts it to an array fo bytes
        /// </summary>
        /// <param name="zipFileName">the full path of the zip file</param>
        /// <returns>name of the file and an array of bytes</returns>
        public (string FileName, byte[] FileBytes) GetBytesFile(string zipFileName)
        {
            var fileName = Path.GetFileName(zipFileName);
            // The whole zip is read into memory before it is deleted.
            var fileBytes = File.ReadAllBytes(zipFileName);
            // The zip is deleted once read, so an exported file can be fetched only once.
            DeleteFile(zipFileName);

            return (fileName, fileBytes);
        }

        /// <summary>
        /// This method deletes a file and also it's parent container (recursive) if it's empty 
        /// </summary>
        /// <param name="fullNameString">full path of the file to delete</param>
        /// <param name="fullNameZip">name of the zip for checking</param>
        /// <returns></returns>
        public void DeleteFilesAndParentPath(string fullNameString, string fullNameZip = null)
        {
            // Only the direct parent folder is removed, and only if it still exists.
            string parentPath = Path.GetDirectoryName(fullNameString);
            if (Directory.Exists(parentPath))
            {
                DeleteFile(fullNameString);
                // Non-recursive delete, so it throws when the folder holds anything besides the
                // deleted file.
                Directory.Delete(parentPath);
            }
            // The optional zip is deleted even when the parent folder was already gone.
            if (fullNameZip != null)
                DeleteFile(fullNameZip);
        }

        /// <summary>
        /// This method deletes a file
        /// </summary>
        /// <param name="fullPathFile">full path of the file to delete</param>
        public void DeleteFile(string fullPathFile)
        {
            // A missing file is silently ignored.
            if (File.Exists(fullPathFile))
                File.Delete(fullPathFile);
        }

        /// <summary>
        /// This method creates a directory if it doens't exists
        /// </summary>
        /// <param name="pathToCreate">path to create</param>
        /// <returns></returns>
        public void CheckAndCreateDir(string pathToCreate)
        {
            // Relative paths are resolved against the working directory.
            if (!Directory.Exists(pathToCreate))
                Directory.CreateDirectory(pathToCreate);
        }

        /// <summary>
        /// This method opens and extracts a zip file
        /// </summary>
        /// <param name="fullFileName">file to extracted</param>
        /// <returns>path of the export directory</returns>
        public string OpenAndExtractZip(string fullFileName)
        {
            // For "/up/Case.zip" the contents go to "/up/Case".
            string fileNameNoExt = Path.GetFileNameWithoutExtension(fullFileName);
            string pathZipMetaData;

            // Any path containing "CaseContents" is extracted into its own folder, which is how an
            // inner archive is unpacked beside itself in the CaseContents folder.
            if (fullFileName.Contains("CaseContents"))
                pathZipMetaData = Path.GetDirectoryName(fullFileName);
            else
                pathZipMetaData = Path.Combine(Path.GetDirectoryName(fullFileName), fileNameNoExt);

            CheckAndCreateDir(pathZipMetaData);
            try
            {
                // Fails when an extracted entry would overwrite an existing file, which is
                // reported below like any other extraction error.
                ZipFile.ExtractToDirectory(fullFileName, pathZipMetaData);
            }
            catch (Exception e)
            {
                // Every extraction error becomes an import failure with status 500.
                throw new BusinessLogicException($"Error: Simulation case import failed. Reason: {e.Message}", (int)HttpStatusCode.InternalServerError);
            }

            return pathZipMetaData;
        }

        /// <summary>
        /// This methods imports a simulation case from the export file json
        /// </summary>
        /// <param name="tempFile">the export file to import</param>
        /// <returns>true if successfull</returns>
        public (bool success, string simCaseGuid) ImportSimulationCase(IFormFile tempFile)
        {
            // Saves the upload, validates and extracts it, then locates the base case file, the
            // CaseContents folder and the inner zip in it.
            var (filePathZip, fullTempFileName, pathToExtract, existingCaseFilePath) = GetPathsForImport(tempFile);
            // The inner archive is checked the same way as the upload before it is unpacked.
            ValidateZipFile(filePathZip);

            SimulationCase simulationCase;
            // The inner zip is extracted and the first .json file at the top level of that folder
            // is read.
            var filePathJson = Directory.GetFiles(OpenAndExtractZip(filePathZip))
                .ToList().FirstOrDefault(file => Path.GetExtension(file) == ".json");
            try
            {
                SimulationCaseImportExportDTO simulationCaseDTO;
                using (StreamReader file = File.OpenText(filePathJson))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    simulationCaseDTO = (SimulationCaseImportExportDTO)
                        serializer.Deserialize(file, typeof(SimulationCaseImportExportDTO));
                }
                //Delete encapsulated files
                DeleteFile(filePathJson);

                // A case id equal to the empty GUID is rejected; this exception is not one of the
                // types caught below, so it passes through unchanged while finally still deletes
                // the upload.
                if (simulationCaseDTO.SimulationCase.SimulationCaseId == Guid.Empty)
                {
                    throw new BusinessLogicException($"Error: Simulation case import failed. " +
                        $"Reason: Empty case, please ensure that the file is correct",
                        (int)HttpStatusCode.InternalServerError);
                }

                // The whole DTO is mapped, bringing the case together with its objects, scenarios
                // and runs.
                simulationCase = _mapper.Map<SimulationCase>(simulationCaseDTO);
                // The base case file found in BaseCases is used; this is an empty string when that
                // folder is absent and null when the folder is empty.
                simulationCase.BaseCaseFilePath = existingCaseFilePath;

                //Db operations
                _repoWrapper.SetTimeOut(600);
                //Save the case and its details
                if (_repoWrapper.Repository<SimulationCase>().GetByKey(simulationCase.SimulationCaseId) == null)
                {
                    // Insert order is case, objects, variable definitions, then connectivity, so
                    // each parent row exists before the rows that refer to it.
                    _repoWrapper.BulkInsert(new List<SimulationCase> { simulationCase });
                    SaveSimulationObjectsToDb(simulationCase.SimulationObjects);
                    // Variable definitions already carry their owner's id, set in
                    // SaveSimulationObjectsToDb.
                    _repoWrapper.BulkInsert(simulationCase.SimulationObjects.SelectMany(s => s.VariableDefinitions));
                    SaveObjectsConnectivityToDb(simulationCaseDTO);
                }

                //Save the scenarios and runs
                var mapFilePaths = Directory.GetFiles(pathToExtract, "*.txt");
                // The first .txt file in the CaseContents folder, or in the extraction folder,
                // serves as the old-to-new scenario id map.
                var mapFilePath = mapFilePaths.FirstOrDefault();

                // Scenarios are imported even when the case already existed, but only when a map
                // file exists and the case has scenarios.
                if (mapFilePath != null && simulationCase.ScenarioExecutionRequests.Count > 0)
                {
                    var queueInfos = _mapper.Map<List<ExecutionQueueInfo>>(simulationCaseDTO.ExecutionQueueInfos);
                    // Only scenarios named in the map are returned, now under their new ids.
                    var output = UpdateScenarioGuid(
                        simulationCase.ScenarioExecutionRequests,
                        queueInfos,
                        mapFilePath);

                    // Scenarios are inserted first, then their runs, the variables to extract and
                    // the queue infos, so that dependent rows follow their scenario.
                    _repoWrapper.BulkInsert(output.Scenarios);
                    SaveRunsToDb(output.Scenarios);
                    _repoWrapper.BulkInsert(output.Scenarios.SelectMany(s => s.VariablesToExtract));
                    _repoWrapper.BulkInsert(output.QueueInfos);
                }
                
            }
            catch (JsonException e)
            {
                // Only JSON, IO and SQL errors are wrapped with status 500; other exceptions keep
                // their own type.
                throw new BusinessLogicException($"Error: Simulation case import failed. Reason: {e.Message}", (int)HttpStatusCode.InternalServerError);
            }
            catch (IOException e)
            {
                throw new BusinessLogicException($"Error: Simulation case import failed. Reason: {e.Message}", (int)HttpStatusCode.InternalServerError);
            }
            catch (SqlException e)
            {
                throw new BusinessLogicException($"Error: Simulation case import failed. Reason: {e.Message}", (int)HttpStatusCode.InternalServerError);
            }
            finally
            {
                // The saved upload is deleted in every outcome, while the extracted folders are
                // kept.
                DeleteFile(fullTempFileName);
            }

            return (success: true, simCaseGuid: simulationCase.SimulationCaseId.ToString());
        }
        /// <summary>
        /// Opening the archive throws InvalidDataException for a file that is not a valid zip,
        /// which becomes an import failure; other errors, such as a missing file, pass through
        /// unchanged.
        /// </summary>
        public void ValidateZipFile(string path)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(path))
                {
                    // The entries are read but not used; the check rests on the archive opening.
                    ReadOnlyCollection<ZipArchiveEntry> entries = archive.Entries;
                }
            }
            catch (InvalidDataException e)
            {
                throw new BusinessLogicException($"Error: Simulation Case imort failed. Reason: {e.Message + "."}", (int)HttpStatusCode.InternalServerError);
            }
        }
        /// <summary>
        /// Saves and validates the upload, unpacks it next to itself, and maps the expected
        /// subfolders to the paths that import needs.
        /// </summary>
        public (string filePathZip, string fullTempFileName, string pathToExtract, string existingCaseFilePath) GetPathsForImport(IFormFile tempFile)
        {
            var fullTempFileName = SaveFile(tempFile);
            if (!System.IO.File.Exists(fullTempFileName))
            {
                // Reached when the saved path does not exist, for example when a .hscz upload held
                // no .hsc file.
                throw new BusinessLogicException("File does not exist.", (int)HttpStatusCode.InternalServerError);
            }
            // The saved upload is checked to be a zip before anything is extracted from it.
            ValidateZipFile(fullTempFileName);
            // Paths inside the archive are resolved relative to this extraction folder.
            var pathToExtract = OpenAndExtractZip(fullTempFileName);
            var existingCaseFilePath = "";
            // Only top-level subfolders are examined: BaseCases provides its first file, and
            // CaseContents replaces pathToExtract so that the inner zip and the map file are
            // looked up there.
            Directory.GetDirectories(pathToExtract).ToList()
                .ForEach(d =>
                {
                    var dirName = Path.GetFileName(d);
                    if (dirName == "BaseCases")
                    {
                        existingCaseFilePath = Directory.GetFiles(d).FirstOrDefault();
                    }
                    else if (dirName == "CaseContents")
                    {
                        pathToExtract = d;
                    }
                });

            //Get file path of the zip files
            var filePathZip = Directory.GetFiles(pathToExtract, "*.zip").FirstOrDefault();
            // filePathZip is null when the folder holds no .zip file.
            return (filePathZip, fullTempFileName, pathToExtract, existingCaseFilePath);
        }

        /// <summary>
        /// Loads the case with its objects, the requested scenarios and their queue infos, reading
        /// each scenario from the database that holds it.
        /// </summary>
        public (SimulationCase, ICollection<ExecutionQueueInfo>) GetSimulationCaseToExport(SimulationCaseExportRequestDTO simulationCaseExport)
        {
            try
            {
                // The timeout is raised on the shared wrapper only; the wrappers made for archived
                // databases keep their own settings.
                _repoWrapper.SetTimeOut(600);
                var simCaseRepo = _repoWrapper.Repository<SimulationCase>();
                var simObjRepo = _repoWrapper.Repository<SimulationObject>();

                //get simulation case 
                var simulationCase = simCaseRepo.GetByKey(simulationCaseExport.SimulationCaseId);
                // An unknown case gives no case, which ExportSimulationCase reports.
                if (simulationCase == null)
                    return (null, null);
                //get simulation objects with connections and variable definitions
                var simulationObjects = simObjRepo.GetMany(o => o.SimulationCaseId == simulationCaseExport.SimulationCaseId,
                    null, source => source.Include(ol => ol.VariableDefinitions)
                    .Include(ol => ol.Parent)
                    , true);

                // Each distinct database holding a requested scenario is listed, with Guid.Empty
                // standing for the main database.
                var archiveDbIdentifiers = GetArchivedDbIdentifiers(simulationCaseExport.ScenariosToExportId);

                //get scenarios with results 
                simulationCase.ScenarioExecutionRequests = GetScenarioResults(simulationCaseExport.SimulationCaseId, archiveDbIdentifiers, simulationCaseExport.ScenariosToExportId);

                //Get the scenario ids in order to fetch any the exeuction queue infos, if they exist
                var scenarioIds = simulationCase.ScenarioExecutionRequests.Select(s => s.ScenarioExecutionRequestId).ToList();
                // Queue infos are searched in the same databases as the scenarios, by the ids of
                // the scenarios actually found.
                var queueInfos = GetExecutionQueueInfos(scenarioIds, archiveDbIdentifiers);

                // Objects are attached after the scenarios, replacing whatever collection the
                // loaded case held.
                simulationCase.SimulationObjects = simulationObjects.ToList();
                return (simulationCase, queueInfos);
            }
            catch (SqlException e)
            {
                // Only SQL errors are wrapped; others pass through unchanged.
                throw new BusinessLogicException($"Export failed. Reason: {e.Message}", (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// For scenarios A and B in archive X and C in no archive, the result is [X, Empty] in
        /// first-seen order. A null selection gives [Empty], so only the main database is searched;
        /// an empty selection gives an empty list, so no database is queried.
        /// </summary>
        public List<Guid?> GetArchivedDbIdentifiers(ICollection<Guid> scenarioIds)
        {
            var results = new List<Guid?>();
            if (scenarioIds == null)
            {
                results.Add(Guid.Empty);
                return results;
            }

            foreach (var scenarioId in scenarioIds)
            {
                var dbIdentifier = _utilities.RequestArchievedDBIdentifier(scenarioId);
                // A scenario that is not archived maps to Guid.Empty, meaning the main database.
                Guid? requiredDb = dbIdentifier ?? Guid.Empty;
                // Duplicates are skipped so each database is queried only once.
                if (!results.Contains(requiredDb))
                    results.Add(requiredDb);
            }
            return results;
        }

        /// <summary>
        /// Only the selected scenarios, or all of the case's when the selection is null.
        /// </summary>
        public List<ScenarioExecutionRequest> GetScenarioResults(Guid simCaseId, List<Guid?> archiveDbIdentifiers, ICollection<Guid> scenarioIds = null)
        {

            // results holds one database's scenarios per pass, and workingList gathers them across
            // all databases.
            var results = new List<ScenarioExecutionRequest>();
            var workingList = new List<ScenarioExecutionRequest>();
            foreach (Guid? id in archiveDbIdentifiers)
            {
                // Guid.Empty means the main database, read through the shared wrapper.
                if (id == Guid.Empty)
                {
                    // A null selection returns every scenario of the case; runs, run values and
                    // variables to extract are loaded along with them.
                    results = _repoWrapper.Repository<ScenarioExecutionRequest>().GetMany(
                    s => s.SimulationCaseId == simCaseId && (scenarioIds == null || scenarioIds.Contains(s.ScenarioExecutionRequestId)), null,
                    source => source.Include(se => se.VariablesToExtract).Include(se => se.Runs)
                        .ThenInclude(r => r.VariableValues)
                    , true).ToList();
                }
                else
                {
                    // Each archived database gets its own context, disposed right after its query;
                    // the loaded scenarios are still used afterwards.
                    using (var context = new RepositoryContext(_utilities.ArchivedDbConnectionString((Guid)id)))
                    {
                        var repoWrapper = new RepositoryWrapper(context);
                        results = repoWrapper.Repository<ScenarioExecutionRequest>().GetMany(
                        s => s.SimulationCaseId == simCaseId && (scenarioIds == null || scenarioIds.Contains(s.ScenarioExecutionRequestId)), null,
                        source => source.Include(se => se.VariablesToExtract).Include(se => se.Runs)
                           .ThenInclude(r => r.VariableValues)
                        , true).ToList();
                    }
                }
                workingList.AddRange(results);
            }
            return workingList;
        }

        /// <summary>
        /// Queue infos are matched only by scenario id, in each listed database.
        /// </summary>
        public ICollection<ExecutionQueueInfo> GetExecutionQueueInfos(ICollection<Guid> ScenariosToExportId, List<Guid?> archiveDbIdentifiers)
        {
            var results = new List<ExecutionQueueInfo>();
            var workingList = new List<ExecutionQueueInfo>();
            foreach (Guid? id in archiveDbIdentifiers)
            {
                // Guid.Empty again means the main database.
                if (id == Guid.Empty)
                {
                    results = _repoWrapper.Repository<ExecutionQueueInfo>().GetMany(
                    s => ScenariosToExportId.Contains(s.ScenarioExecutionRequestId), null, null, true).ToList();
                }
                else
                {
                    // A short-lived context per archived database, as in GetScenarioResults.
                    using (var context = new RepositoryContext(_utilities.ArchivedDbConnectionString((Guid)id)))
                    {
                        var repoWrapper = new RepositoryWrapper(context);
                        results = repoWrapper.Repository<ExecutionQueueInfo>().GetMany(
                       s => ScenariosToExportId.Contains(s.ScenarioExecutionRequestId), null, null, true).ToList();
                    }
                }
                workingList.AddRange(results);
            }
            return workingList;
        }

        /// <summary>
        /// This method saves the runs to the database
        /// </summary>
        /// <param name="scenarios">The list of scenarios</param>
        public void SaveRunsToDb(ICollection<ScenarioExecutionRequest> scenarios)
        {
            // Each run's RunId is reset to its default before Create, so the id from the file is
            // not carried over, and BulkSave then stores all of them together.
            scenarios.SelectMany(s => s.Runs).ToList().ForEach(r =>
            {
                r.RunId = default;
                _repoWrapper.Repository<Run>().Create(r);
            });

            _repoWrapper.BulkSave();
        }

        /// <summary>
        /// This method saves the simulation objects to the database
        /// </summary>
        /// <param name="simulationObjects">The list of simulation objects</param>
        public void SaveSimulationObjectsToDb(IEnumerable<SimulationObject> simulationObjects)
        {
            // A ParentId equal to the empty GUID becomes null, so root objects refer to no parent.
            // Each variable definition also gets its owner's id before the insert.
            simulationObjects.ToList().ForEach(so =>
            {
                if (so.ParentId == Guid.Empty)
                    so.ParentId = null;

                so.VariableDefinitions.ToList().ForEach(vd => vd.SimulationObjectId = so.SimulationObjectId);
            });

            // Only the objects are inserted here; ImportSimulationCase inserts their variable
            // definitions afterwards.
            _repoWrapper.BulkInsert(simulationObjects);
        }

        /// <summary>
        /// This method saves the objects connectivity information to the database
        /// </summary>
        /// <param name="simulationCaseDTO">simulation case info</param>
        public void SaveObjectsConnectivityToDb(SimulationCaseImportExportDTO simulationCaseDTO)
        {
            // A null DTO inserts nothing.
            if (simulationCaseDTO != null)
            {
                var objectsConnectivity = _mapper.Map<List<SimulationObjectsConnectivity>>(simulationCaseDTO.SimulationObjectsConnectivity);
                _repoWrapper.BulkInsert(objectsConnectivity);
            }
        }

        /// <summary>
        /// This method saves the queue info to the database
        /// </summary>
        /// <param name="simulationCaseDTO">simulation case info</param>
        public void SaveExecutionQueueInfoToDb(SimulationCaseImportExportDTO simulationCaseDTO)
        {
            if (simulationCaseDTO != null)
            {
                // Maps the DTO's queue infos and inserts them in one batch; the import path
                // inserts the re-keyed queue infos from UpdateScenarioGuid instead.
                var executionQueueInfos = _mapper.Map<List<ExecutionQueueInfo>>(simulationCaseDTO.ExecutionQueueInfos);
                _repoWrapper.BulkInsert(executionQueueInfos);
            }
        }

        /// <summary>
        /// This method deletes a simulation case.
        /// </summary>
        /// <param name="simulationCaseId">The id of the simulation case to delete</param>
        public void DeleteSimulationCase(Guid simulationCaseId)
        {
            var repo = _repoWrapper.Repository<SimulationCase>();
            // An unknown id deletes nothing and raises no error.
            var simCase = repo.GetByKey(simulationCaseId);
            if (simCase is { })
            {
                repo.Delete(simCase);
                // The delete is only committed by BulkSave.
                _repoWrapper.BulkSave();
            }
        }


        /// <summary>
        /// This method saves updates the scenario Guids to prevent reverting existing scenarios. 
        /// </summary>
        /// <param name="scenarios">List of scenarios for the simulation case.</param>
        /// <param name="queueInfos">List of execution info for the simulation case.</param>
        /// <param name="scenarioGuidsMap">The path to the mapping file.</param>
        /// <returns></returns>
        public (ICollection<ScenarioExecutionRequest> Scenarios, ICollection<ExecutionQueueInfo> QueueInfos) UpdateScenarioGuid(
            ICollection<ScenarioExecutionRequest> scenarios,
            ICollection<ExecutionQueueInfo> queueInfos,
            string scenarioGuidsMap)
        {
            var finalScenarios = new List<ScenarioExecutionRequest>();
            var finalQueueInfos = new List<ExecutionQueueInfo>();

            // With no scenarios the map file is not read at all.
            if (scenarios.Count == 0)
                return (Scenarios: finalScenarios, QueueInfos: finalQueueInfos);

            var lines = File.ReadLines(scenarioGuidsMap);
            foreach (var line in lines)
            {
                // Each line has the form "old,new": the text before the first comma is the old id
                // and the rest is the new one. A blank line, a line without a comma or an invalid
                // GUID throws.
                var oldGuid = new Guid(line.Substring(0, line.IndexOf(",")));
                var newGuid = new Guid(line.Substring(line.IndexOf(",") + 1));
                ScenarioExecutionRequest scenario = null;
                ExecutionQueueInfo queueInfo = null;
                
                // The first scenario whose id matches the old id is taken.
                foreach(ScenarioExecutionRequest scen in scenarios)
                {
                    if (scen.ScenarioExecutionRequestId == oldGuid)
                    {
                       scenario = scen;
                       // The new id is written to the scenario, its runs and its variables to
                       // extract, so all of them stay linked under the new key.
                       scenario.ScenarioExecutionRequestId = newGuid;
       
                       scenario.Runs.ToList()
                           .ForEach(run => { run.ScenarioExecutionRequestId = newGuid; });
                       scenario.VariablesToExtract.ToList()
                           .ForEach(va => va.ScenarioExecutionRequestId = newGuid);
                       finalScenarios.Add(scenario);
       
                       // A queue info stored under the old id is reused; otherwise a new one is
                       // made.
                       queueInfo = queueInfos.FirstOrDefault(qi => qi.ScenarioExecutionRequestId == oldGuid);
                       if(queueInfo == null)
                       {
                           queueInfo = new ExecutionQueueInfo();
                           // The new queue info is COMPLETED when every run is completed, which
                           // includes a scenario with no runs, and NOT_STARTED otherwise, with a
                           // limit of 2 simulators.
                           queueInfo.InQueueStatus = scenario.Runs.ToList()
                                .TrueForAll(r => r.Status == RunStatus.COMPLETED) ? ExecutionQueueInfoStatus.COMPLETED : ExecutionQueueInfoStatus.NOT_STARTED;
                           queueInfo.MaxNumberOfSimulators = 2;
                       }
                       // The queue info is linked to the re-keyed scenario object and its new id.
                       queueInfo.ScenarioExecutionRequest = scenario;
                       queueInfo.ScenarioExecutionRequestId = scenario.ScenarioExecutionRequestId;
                       finalQueueInfos.Add(queueInfo);         
                       break;
                    }
                }
                // Matched items are removed from the caller's collections, so a later line with
                // the same old id finds nothing. Scenarios missing from the map stay in the input
                // and are not returned.
                if (scenario != null)
                {
                    scenarios.Remove(scenario);
                }
                if(queueInfo != null)
                {
                    queueInfos.Remove(queueInfo);
                }
            }

            return (Scenarios: finalScenarios, QueueInfos: finalQueueInfos);
        }
    }
}
