using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Repository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneLia.MultiCase.BusinessLogic.Interfaces
{
    /// <summary>
    /// Read access to the connections between simulation objects in a simulation case.
    /// </summary>
    public interface IConnectivityInformationService
    {
        /// <summary>
        /// Get Connectivity Info for sim object
        /// </summary>
        ObjectConnectivityInfoDTO GetConnectionObjectForSimObject(Guid IdSimObject);
        /// <summary>
        /// Get All objects with Connectivity in SimulationCaseId
        /// </summary>
        IQueryable<SimulationObjectsConnectivity> GetAllConectedObject(Guid IdSimCase);

        /// <summary>
        /// Fetches all simulation objects connections for the simulation case id
        /// This includes deactivated connections as well
        /// </summary>
        ICollection<SimulationObjectsConnectivity> GetSimulationObjectsConnectionsBySimulationCase(Guid IdSimCase);
    }
}
