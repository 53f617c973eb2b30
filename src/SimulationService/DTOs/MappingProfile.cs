/*
 * Configures the AutoMapper maps the services ask IMapper for; Program registers it with
 * AddProfile. Most maps copy matching properties, the run summary is computed from a tuple of runs
 * and two strings, and the case export maps wrap or unwrap the case object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.DTOs
{
    /// <summary>
    /// Every map the services ask IMapper for.
    /// </summary>
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {
            CreateMap<SimulationObject, SimulationObjectDto>()
                .ForMember(d => d.FullName, o => o.MapFrom(s => s.FullName()));
            CreateMap<Run, RunDTO>();
            // Item1 holds the runs, while Item2 and Item3 are copied as text. Counts go by status:
            // Completed and its aliases such as Succeed are processed, Running is active, Stopped
            // or Preempted is stopped, and NotStarted or Skipped is not processed. Failed and
            // ExtractionFailed fall in no count, so runs Completed, Running and Failed give 1, 1,
            // 0 and 0.
            CreateMap<Tuple<IEnumerable<Run>, string, string>, RunResults>()
                .ForMember(d => d.ScenarioExecutionRequestId, o => o.Ignore())
                .ForMember(d => d.NumberOfProcessedRuns, o => o.MapFrom(s => s.Item1.Count(r => r.Status == RunStatus.Completed)))
                .ForMember(d => d.ActiveRuns, o => o.MapFrom(s => s.Item1.Count(r => r.Status == RunStatus.Running)))
                .ForMember(d => d.NumberOfStoppedRuns, o => o.MapFrom(s => s.Item1.Count(r => r.Status == RunStatus.Stopped || r.Status == RunStatus.Preempted)))
                .ForMember(d => d.NumberOfNotProcessedRuns, o => o.MapFrom(s => s.Item1.Count(r => r.Status == RunStatus.NotStarted || r.Status == RunStatus.Skipped)))
                .ForMember(d => d.EstimatedTimeOfCompletion, o => o.MapFrom(s => s.Item2))
                .ForMember(d => d.RunRate, o => o.MapFrom(s => s.Item3));
            // The case itself becomes the DTO's SimulationCase, and connectivity and queue infos
            // keep the DTO's empty lists.
            CreateMap<SimulationCase, SimulationCaseImportExportDTO>()
                .ForMember(d => d.SimulationCase, o => o.MapFrom(s => s))
                .ForMember(d => d.SimulationObjectsConnectivity, o => o.Ignore())
                .ForMember(d => d.ExecutionQueueInfos, o => o.Ignore());
            // Import hands back the wrapped case object itself, not a copy.
            CreateMap<SimulationCaseImportExportDTO, SimulationCase>().ConvertUsing(s => s.SimulationCase);
            CreateMap<SimulationObjectsConnectivity, ObjectsConnectivityImportExportDTO>().ReverseMap()
                .ForMember(d => d.SimulationCase, o => o.Ignore());
            CreateMap<ExecutionQueueInfo, ExecutionQueueInfoDto>().ReverseMap()
                .ForMember(d => d.ScenarioExecutionRequest, o => o.Ignore());
        }
    }
}
