/*
 * Contract for navigating a simulation case's objects and variable definitions, from object and
 * hierarchy queries and parent-name paths to resolving dotted variable paths into definition ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.SimulationService.Entities;

using System.Diagnostics.CodeAnalysis;
using BelneLia.MultiCase.BusinessLogic;

namespace BelneLia.MultiCase.BusinessLogic.Interfaces
{
    public interface IVariableNavigatorService
    {
        [ExcludeFromCodeCoverage]
        IQueryable<SimulationObject> GetSimulationObjects(Guid SimulationCaseId);
        [ExcludeFromCodeCoverage]
        IQueryable<SimulationObject> GetSimulationHierarchy(Guid SimulationCaseId);
        [ExcludeFromCodeCoverage]
        IQueryable<SimulationObject> GetSimulationHierarchy(IQueryable<SimulationObject> simObjects);
        [ExcludeFromCodeCoverage]
        string BuildFullParentName(SimulationObject baseSimObject, ICollection<SimulationObject> collectionSimulationObjects);

        IEnumerable<Guid> GetVariableDefinitionIds(List<string> varPaths, Guid SimulationCaseId);
        /// <summary>
        /// A null isDependent returns every variable of the object; true or false keeps only
        /// variables with that flag.
        /// </summary>
        ICollection<VariableDefinition> GetUnitOpVariables(Guid simulationObjectId, bool? isDependent = null);
    }
}
