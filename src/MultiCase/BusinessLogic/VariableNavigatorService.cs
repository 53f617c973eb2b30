using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Diagnostics.CodeAnalysis;
using BelneLia.MultiCase.BusinessLogic.Interfaces;
using Microsoft.AspNetCore.Http;

namespace BelneLia.MultiCase.BusinessLogic
{
    /// <summary>
    /// Browses simulation objects and their variables, and maps variable paths to variable
    /// definition ids.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class VariableNavigatorService : IVariableNavigatorService
    {
        private readonly IRepositoryWrapper RepoWrapper;
        private readonly string _connectionString;

        public VariableNavigatorService(IRepositoryWrapper repoWrapper, IConfiguration config)
        {
            // This connection string is used only by IsChildOf, which opens its own context for
            // each lookup.
            _connectionString = config.GetSection("sqlconnection")["connectionString"];
            this.RepoWrapper = repoWrapper;
        }

        /// <summary>
        /// Throws if the case does not exist, so an empty result means only that the case has no
        /// objects.
        /// </summary>
        public IQueryable<SimulationObject> GetSimulationObjects(Guid SimulationCaseId)
        {
            SimulationCase sc = RepoWrapper.Repository<SimulationCase>().GetByKey(SimulationCaseId);
            if (sc == null)
                throw new BusinessLogicException($"Simulation Case with Id {SimulationCaseId} is not found", StatusCodes.Status500InternalServerError);

            var simObjects = RepoWrapper.Repository<SimulationObject>().GetMany(o => o.SimulationCaseId == SimulationCaseId);

            return simObjects;
        }

        /// <summary>
        /// Returns the dotted name from the root down to baseSimObject, for example
        /// Root.Column.Tray. baseSimObject must have a parent in the collection, because parent is
        /// dereferenced without a null check.
        /// </summary>
        public string BuildFullParentName(SimulationObject baseSimObject, ICollection<SimulationObject> collectionSimulationObjects)
        {
            var fullParentName = string.Empty;

            var parent = collectionSimulationObjects.Where(s => s.SimulationObjectId == baseSimObject.ParentId).FirstOrDefault();
            if (parent.ParentId != null)
            {
                // Recursion ends at the object whose ParentId is null, which is the root.
                fullParentName += BuildFullParentName(parent, collectionSimulationObjects);
            }
            else
            {
                fullParentName = parent.Name;
            }

            fullParentName += '.';
            fullParentName += baseSimObject.Name;

            return fullParentName;
        }

        public IQueryable<SimulationObject> GetSimulationHierarchy(Guid SimulationCaseId)
        {
            var simObjects = GetSimulationObjects(SimulationCaseId);
            return GetSimulationHierarchy(simObjects);
        }

        /// <summary>
        /// Returns the direct children of the first root object, the one whose ParentId is null,
        /// not the root itself.
        /// </summary>
        public IQueryable<SimulationObject> GetSimulationHierarchy(IQueryable<SimulationObject> simObjects)
        {
            var rootChildren = simObjects.Where(o => o.ParentId == simObjects.Where(s => s.ParentId == null).FirstOrDefault().SimulationObjectId);

            return rootChildren;
        }

        /// <summary>
        /// Returns the variables of one object, filtered on IsDependent only when a value is given.
        /// Returns an empty list when the object is not found.
        /// </summary>
        public ICollection<VariableDefinition> GetUnitOpVariables(Guid simulationObjectId, bool? isDependent = null)
        {
            SimulationObject simObj = RepoWrapper.Repository<SimulationObject>().GetByKey(simulationObjectId);
            if (simObj == null)
            {
                return new List<VariableDefinition>();
            }

            // Make sure the parents are loaded
            SimulationObject parentObj = simObj;
            // A parent id of Guid.Empty is treated the same as null, as the top of the chain.
            while (parentObj.ParentId != null && parentObj.ParentId != Guid.Empty)
            {
                parentObj.Parent = RepoWrapper.Repository<SimulationObject>().GetByKey((Guid)parentObj.ParentId);
                parentObj = parentObj.Parent;
            }

            ICollection<VariableDefinition> variables = null;
            if (isDependent != null)
            {
                variables = RepoWrapper.Repository<VariableDefinition>()
                    .GetMany(o => o.SimulationObjectId == simulationObjectId && o.IsDependent == (bool)isDependent, include: source => source.Include(v => v.SimulationObject)).ToList();
            }
            else
            {
                variables = RepoWrapper.Repository<VariableDefinition>()
                    .GetMany(o => o.SimulationObjectId == simulationObjectId, include: source => source.Include(v => v.SimulationObject)).ToList();
            }

            // Points every variable at the instance whose parent chain was loaded above.
            variables.ToList().ForEach(v => v.SimulationObject = simObj);

            return variables;
        }

        /// <summary>
        /// Path segments that are grouping labels, not object or variable names. The last entry
        /// contains a dot, so it never equals a single segment produced by Split('.').
        /// </summary>
        private static string[] predefinedSegments = new string[] { "FlowSheetObjects", "Streams", "UnitOps", "Logicals", "Utilities", "My SubFlowsheet.Streams" };

        /// <summary>
        /// Each path is split into a variable name and an object hierarchy. A definition matches
        /// when its name equals one of the extracted names and its object's chain matches one of
        /// the extracted hierarchies; names and hierarchies are not paired per path.
        /// </summary>
        public IEnumerable<Guid> GetVariableDefinitionIds(List<string> varPaths, Guid SimulationCaseId)
        {            
            var names = varPaths.Select(p => ExtractVariableName(p));
            var hierarchyNames = varPaths.Select(p => ExtractObjectName(p));

            var simulationObjectsIds = RepoWrapper.Repository<SimulationObject>().GetMany(so => so.SimulationCaseId == SimulationCaseId).Select(so => so.SimulationObjectId)
                                        .ToList();
            var varDefinitions = RepoWrapper.Repository<VariableDefinition>()
                .GetMany(vd => simulationObjectsIds.Contains(vd.SimulationObjectId) && 
                                        names.Any(n => n == vd.Name)).AsEnumerable().Where(vd => IsVariableBelongsToObject(hierarchyNames, vd.Name, vd.SimulationObjectId))
                                        .Select(vd => vd.VariableDefinitionId);

            return varDefinitions;
        }

        /// <summary>
        /// The first two segments are skipped. The variable name is the last segment, or everything
        /// after the first non-predefined segment that is followed by another non-predefined
        /// segment, so names containing dots are kept. Returns an empty string when no name is
        /// found.
        /// </summary>
        private static string ExtractVariableName(string identifier)
        {
            var parts = identifier.Split('.');
            for (int i = 2; i < parts.Length; i++)
            {
                if (!predefinedSegments.Contains(parts[i]))
                {
                    // If this is the last segment, it's the full name
                    if (i == parts.Length - 1)
                    {
                        return parts[i];
                    }
                    // If the next segment is not predefined, the name spans from the next segment to the end
                    if (!predefinedSegments.Contains(parts[i + 1]))
                    {
                        string name = parts[i + 1];
                        for (int j = i + 2; j < parts.Length; j++)
                        {
                            name += "." + parts[j];
                        }
                        return name;
                    }
                }
            }
            return "";
        }

        // full.names with "."
        // for unitops withuot parents it's StreamsOrUnitOpOrLogicalsOrUtils.name
        // for unitops with 1 parent it's StreamsOrUnitOpOrLogicalsOrUtils.Column.Name
        // for unitops with 2 parents it's StreamsOrUnitOpOrLogicalsOrUtils.Shaft.Column.name

        private static string[] ExtractObjectName(string identifier)
        {
            var parts = identifier.Split('.');
            var finalName = new List<string>();
            for (int i = 2; i < parts.Length; i++)
            {
                if (!predefinedSegments.Contains(parts[i]))
                {
                    //If this is the last part
                    if (i == parts.Length - 1)
                    {
                        return finalName.ToArray();
                    }
                    //If the next part is predefined then it is the name we need, so we will add it to the FinalName List
                    if (predefinedSegments.Contains(parts[i + 1]))
                    {
                        finalName.Add(parts[i]);
                    }
                    else
                    {
                        //if it is second to last part, it means we wont find the variable within our object, but in the last part with "."
                        if (i <= parts.Length - 2)
                        {
                            finalName.Add(parts[i]);
                            return finalName.ToArray();
                        }
                    }
                }
            }
            return finalName.ToArray();
        }

        private bool IsVariableBelongsToObject(IEnumerable<string[]> allHierarchies, string name, Guid objectId)
        {
            foreach (var hierarchy in allHierarchies)
            {
                // Starts at the last name, the object itself, and walks up towards index 0; a path
                // with no object name matches no object.
                if (hierarchy.Length > 0 && IsChildOf(hierarchy, hierarchy.Length - 1, objectId))
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// True when the object with id objectId is named hierarchyNames[index] and each earlier
        /// name matches the next parent up the chain.
        /// </summary>
        private bool IsChildOf(string[] hierarchyNames, int index, Guid objectId)
        {

            SimulationObject simObject;
            // A new context is opened for each lookup, and each step of the recursion opens
            // another.
            using (var context = new RepositoryContext(_connectionString))
            {
                var repoWrapper = new RepositoryWrapper(context);
                simObject = repoWrapper.Repository<SimulationObject>().GetFirstOrDefault(o => o.SimulationObjectId == objectId);            
            }
            // index 0 is the top of the hierarchy, so only the name has to match
            if (index == 0)
            {
                // At index 0 only the name is compared, so the hierarchy matches from the top
                // without checking for a root.
                return simObject.Name == hierarchyNames[index];
            }

            //the name has to match and the remaining hierarchy is checked recursively

            return simObject.Name == hierarchyNames[index] && simObject.ParentId != null && IsChildOf(hierarchyNames, index - 1, simObject.ParentId.Value);
        }
    }
}
