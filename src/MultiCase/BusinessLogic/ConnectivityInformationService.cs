/*
 * Reads connectivity rows between simulation objects through the repository wrapper and shapes
 * them for callers. GetConnectionObjectForSimObject splits one object's connections into inlet and
 * outlet DTOs, each carrying the connected object's full name. The other two methods return raw
 * connectivity rows for a simulation case, one as an unexecuted query and one as a loaded list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BelneLia.MultiCase.BusinessLogic.Interfaces;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using AutoMapper;
using Microsoft.EntityFrameworkCore;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class ConnectivityInformationService : IConnectivityInformationService
    {
        protected IRepositoryWrapper _repoWrapper;
        protected IMapper _mapper;

        public ConnectivityInformationService(IRepositoryWrapper repoWrapper, IMapper mapper)
        {
            _repoWrapper = repoWrapper;
            _mapper = mapper;
        }

        public ObjectConnectivityInfoDTO GetConnectionObjectForSimObject(Guid IdSimObject)
        {
            IList<SimulationObjectsConnectivity> connections = _repoWrapper.Repository<SimulationObjectsConnectivity>()
                                       .FindByCondition(n => n.SimulationObjectId == IdSimObject).ToList();
             
            // No connectivity rows gives null rather than a DTO with empty Inlets and Outlets, and
            // the object itself is not looked up in that case.
            if (connections.Count == 0)
                return null;

            var simObject = this._repoWrapper.Repository<SimulationObject>()
                .GetFirstOrDefault(x => x.SimulationObjectId == IdSimObject, 
                orderBy: null, includeProperties: source => source.Include(s => s.Parent));

            // The case's objects, loaded once in this context, fill every parent chain for FullName.
            _repoWrapper.Repository<SimulationObject>().FindByCondition(x => x.SimulationCaseId == simObject.SimulationCaseId).Load();

            ICollection<SimulationObjectDto> inletSimObjects = new List<SimulationObjectDto>();
            ICollection<SimulationObjectDto> outletSimObjects = new List<SimulationObjectDto>();

            foreach (SimulationObjectsConnectivity connection in connections)
            {
                // Each connection costs one more query, which looks up the object its
                // InputOutputID points at with its Parent included.
                var childSimulationObject = _repoWrapper.Repository<SimulationObject>()
                    .GetFirstOrDefault(x => x.SimulationObjectId == connection.InputOutputID,
                    orderBy: null, includeProperties: source => source.Include(s => s.Parent));

                SimulationObjectDto dto = _mapper.Map<SimulationObjectDto>(childSimulationObject);
                // This is set after mapping, so it replaces whatever FullName the mapper produced.
                dto.FullName = childSimulationObject.FullName();

                // IsOutput is nullable here. True puts the object in Outlets and false in Inlets,
                // while a null value throws InvalidOperationException on the cast.
                if ((bool)connection.IsOutput)               
                    outletSimObjects.Add(dto);
                 else                
                     inletSimObjects.Add(dto);               
            }

            return new ObjectConnectivityInfoDTO()
            {
                Name = simObject.Name,
                SimulationObjectId = simObject.SimulationObjectId,
                Type = simObject.Type,
                SimulationCaseId = simObject.SimulationCaseId,
                Inlets = inletSimObjects,
                Outlets = outletSimObjects
            };
        }

        /// <summary>
        /// Returns the query unexecuted, and it runs only when the caller enumerates it, filtering
        /// through each row's SimulationCase navigation.
        /// </summary>
        public IQueryable<SimulationObjectsConnectivity> GetAllConectedObject(Guid IdSimCase)
        {
            return _repoWrapper.Repository<SimulationObjectsConnectivity>().FindByCondition(n => n.SimulationCase.SimulationCaseId == IdSimCase);
        }

        public ICollection<SimulationObjectsConnectivity> GetSimulationObjectsConnectionsBySimulationCase(Guid IdSimCase)
        {
            // Selects connections by their owning object's case rather than by the connection's
            // own case link. It first lists the case's object ids, then keeps the rows whose
            // SimulationObjectId is among them.
            var simulationObjectIds = this._repoWrapper.Repository<SimulationObject>().GetMany(so => so.SimulationCaseId.Equals(IdSimCase)).Select(obj => obj.SimulationObjectId).ToList();
            var simCons = this._repoWrapper.Repository<SimulationObjectsConnectivity>()
                .GetMany(so => simulationObjectIds.Contains(so.SimulationObjectId)).Distinct();
            return simCons.ToList();

        }

    }
}
