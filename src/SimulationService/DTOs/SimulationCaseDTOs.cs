using System;
using System.Collections.Generic;
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.DTOs
{
    public class SimulationObjectDto
    {
        public Guid SimulationObjectId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }
        public Guid SimulationCaseId { get; set; }
        public string FullName { get; set; }
    }

    /// <summary>
    /// An object with the objects flowing into it and out of it.
    /// </summary>
    public class ObjectConnectivityInfoDTO
    {
        public Guid SimulationObjectId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public Guid SimulationCaseId { get; set; }
        public ICollection<SimulationObjectDto> Inlets { get; set; }
        public ICollection<SimulationObjectDto> Outlets { get; set; }
    }

    public class SimulationCaseExportRequestDTO
    {
        public Guid SimulationCaseId { get; set; }
        /// <summary>
        /// Null exports the scenarios of the live database.
        /// </summary>
        public ICollection<Guid> ScenariosToExportId { get; set; }
    }

    /// <summary>
    /// The exported case: the case with its objects, definitions and scenarios (runs, values and
    /// variables to extract), its connectivity and its queue infos. Back references are not
    /// serialized; ids carry the structure.
    /// </summary>
    public class SimulationCaseImportExportDTO
    {
        public SimulationCase SimulationCase { get; set; }
        public List<ObjectsConnectivityImportExportDTO> SimulationObjectsConnectivity { get; set; } = new List<ObjectsConnectivityImportExportDTO>();
        public List<ExecutionQueueInfoDto> ExecutionQueueInfos { get; set; } = new List<ExecutionQueueInfoDto>();
    }

    public class ObjectsConnectivityImportExportDTO
    {
        public Guid SimulationObjectId { get; set; }
        public Guid InputOutputID { get; set; }
        public bool? IsOutput { get; set; }
        public Guid SimulationCaseId { get; set; }
    }
}
