/*
 * Looks up variable definitions and simulation objects stored for a simulation case, sending every
 * query through the repository wrapper. Most searches first resolve an object or stream by name
 * with FindObject and FindStream, then match variable names by substring within each object found.
 * FindVariablesByFullName instead walks a dotted path down the object tree. The case's CaseType
 * string picks the HYSYS or Aspen Plus spellings for phase and composition variable names. Missing
 * objects, unsupported simulators and missing licences raise BusinessLogicException with status
 * 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

using BelneLia.SimulationService.Repository;
using BelneLia.SimulationService.Entities;

namespace BelneLia.MultiCase.BusinessLogic
{
    /// <summary>
    /// Holds no state apart from the repository wrapper, so each call runs its own queries and
    /// nothing is cached between calls.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SimulationCaseResultsService
    {
        /// <summary>
        /// FindVariableByPhysicalProperty compares a member's name, ignoring case, against the
        /// PhysicalType string stored on each variable definition.
        /// </summary>
        public enum PhysicalType
        {
            Temperature,
            Pressure,
            MolarFlow,
            MassFlow,
            HeatFlow,
            MoleFraction,
            MassFraction,
            VolFraction,
            MassDensity,
            MolarDensity
        }

        /// <summary>
        /// HYSYS.ToString() is the exact CaseType value tested for HYSYS cases. Aspen Plus cases
        /// are recognised by the literal "Aspen Plus", not by this enum's second member.
        /// </summary>
        public enum SimulatorType
        {
            HYSYS,
            AspenPlus
        }
        /// <summary>
        /// CompositionVariableName inserts the member name, not the Display name, into the
        /// simulator variable names it builds.
        /// </summary>
        public enum CompositionType
        {
            [Display(Name = "Mole")]
            Mole,
            [Display(Name = "Mass")]
            Mass,
            [Display(Name = "Volume")]
            Volume
        }

        /// <summary>
        /// Phases returns one simulator string per member, in this declared order.
        /// </summary>
        public enum Phase
        {
            Mixture,
            Vapor,
            Liquid,
            Solid
        }

        public enum ObjectType
        {
            MaterialStream
        }

        private readonly IRepositoryWrapper _repoWrapper;

        public SimulationCaseResultsService(IRepositoryWrapper repoWrapper)
        {
            _repoWrapper = repoWrapper;
        }

        /// <summary>
        /// Matches each identifier exactly, not by substring. The variable's object and that
        /// object's immediate parent are eager-loaded with it.
        /// </summary>
        public List<VariableDefinition> FindVariable(Guid caseId, string[] identifiers)
        {
            return _repoWrapper.Repository<VariableDefinition>()
              .GetMany(vd => vd.SimulationObject.SimulationCaseId.Equals(caseId)
                  && identifiers.Contains(vd.Identifier),
                  null,
                  source => source.Include(v => v.SimulationObject)
                  .ThenInclude(o => o.Parent)).ToList();
        }

        /// <summary>
        /// Returns null when no variable has this id; otherwise the variable comes back with its
        /// full ancestor chain attached.
        /// </summary>
        public VariableDefinition GetVariable(Guid variableId)
        {
            var variable = _repoWrapper.Repository<VariableDefinition>()
                  .GetFirstOrDefault(v => v.VariableDefinitionId.Equals(variableId),
                  null,
                  source => source.Include(v => v.SimulationObject));

            if (variable == null)
                return null;

            // Climbs one repository query per level until an object with no ParentId, setting each
            // Parent so callers can read the whole hierarchy from the variable's object up to the
            // root.
            var currentObject = variable.SimulationObject;
            while (currentObject.ParentId != null)
            {
                currentObject.Parent = _repoWrapper.Repository<SimulationObject>().GetFirstOrDefault(p => p.SimulationObjectId.Equals(currentObject.ParentId));
                currentObject = currentObject.Parent;
            }

            return variable;
        }

        /// <summary>
        /// Name filter is a substring match, so "Temp" also returns any variable whose name merely
        /// contains it.
        /// </summary>
        public List<VariableDefinition> FindVariable(Guid caseId, string variableName)
        {
            return _repoWrapper.Repository<VariableDefinition>()
              .GetMany(vd => vd.SimulationObject.SimulationCaseId.Equals(caseId)
                  && vd.Name.Contains(variableName), null,
                  source => source.Include(v => v.SimulationObject)
                  .ThenInclude(o => o.Parent)).ToList();
        }

        /// <summary>
        /// The comparison upper-cases both sides, so stored values such as "temperature" or
        /// "TEMPERATURE" both match PhysicalType.Temperature.
        /// </summary>
        public List<VariableDefinition> FindVariableByPhysicalProperty(Guid caseId, PhysicalType physicalType)
        {
            return _repoWrapper.Repository<VariableDefinition>()
              .GetMany(vd => vd.SimulationObject.SimulationCaseId.Equals(caseId)
                  && vd.PhysicalType.ToUpper().Equals(physicalType.ToString().ToUpper()), null,
                  source => source.Include(v => v.SimulationObject)
                  .ThenInclude(o => o.Parent)).ToList();
        }

        /// <summary>
        /// Filters on a Name substring, with the same query as FindVariable(Guid, string).
        /// </summary>
        public List<VariableDefinition> FindVariableByPhysicalType(Guid caseId, string variableName)
        {
            return _repoWrapper.Repository<VariableDefinition>()
              .GetMany(vd => vd.SimulationObject.SimulationCaseId.Equals(caseId)
                  && vd.Name.Contains(variableName), null,
                  source => source.Include(v => v.SimulationObject)
                  .ThenInclude(o => o.Parent)).ToList();
        }

        /// <summary>
        /// HYSYS must match exactly, while "Aspen Plus" is compared ignoring case. For example,
        /// HYSYS with Mass and Vapor gives "Phase Comp Mass Frac.Vapour", HYSYS with Mole and
        /// Mixture gives "Master Comp Mole Frac", and Aspen Plus with Mole and Liquid gives
        /// "Liquid.MoleFractions". Any other simulator throws.
        /// </summary>
        public string CompositionVariableName(string simulator, CompositionType compType, Phase phase)
        {
            if (simulator.Equals(SimulatorType.HYSYS.ToString()))
            {
                if (phase == Phase.Mixture)
                    return $"Master Comp {compType.ToString()} Frac";
                else
                    return $"Phase Comp {compType.ToString()} Frac.{PhaseToSimulatorString(phase, simulator)}";
            }
            else if (simulator.ToUpper().Equals("Aspen Plus".ToUpper()))
            {
                if (phase == Phase.Mixture)
                {
                    return $"Mixed.{compType.ToString()}.Fractions";
                }
                else
                {
                    return $"{PhaseToSimulatorString(phase, simulator)}.{compType.ToString()}Fractions";
                }
            }
            else
                throw new BusinessLogicException($"Simulator {simulator} not supported", Microsoft.AspNetCore.Http.StatusCodes.Status500InternalServerError);
        }

        /// <summary>
        /// Builds the composition variable name from the case's CaseType, then gathers substring
        /// matches from every stream FindStream resolves. FindStream throws when no object carries
        /// the stream name.
        /// </summary>
        public IEnumerable<VariableDefinition> FindCompositionInStreamPhase(Guid caseId, string streamName, CompositionType compType, Phase phase)
        {
            var vars = new List<VariableDefinition>();
            var streams = FindStream(caseId, streamName);
            var simulationCase = _repoWrapper.Repository<SimulationCase>().GetByKey(caseId);
            var variableName = CompositionVariableName(simulationCase.CaseType, compType, phase);

            foreach (var stream in streams)
            {
                var streamVariables = FindVariableInObject(stream.SimulationObjectId, variableName).ToList();
                vars.AddRange(streamVariables);
            }

            return vars;
        }

        /// <summary>
        /// Shortcut for the whole-mixture composition. The result is materialised into a list.
        /// </summary>
        public IEnumerable<VariableDefinition> FindCompositionInStream(Guid caseId, string streamName, CompositionType compType)
        {
            return FindCompositionInStreamPhase(caseId, streamName, compType, Phase.Mixture).ToList();
        }

        /// <summary>
        /// Variable name is matched by substring inside one object. Used by every stream and object
        /// search in this class.
        /// </summary>
        public List<VariableDefinition> FindVariableInObject(Guid objectId, string variableName)
        {
            return _repoWrapper.Repository<VariableDefinition>()
              .GetMany(vd => vd.SimulationObject.SimulationObjectId.Equals(objectId)
                  && vd.Name.Contains(variableName),
                  null,
                  source => source.Include(v => v.SimulationObject)
                  .ThenInclude(o => o.Parent)).ToList();
        }

        /// <summary>
        /// Stored names are upper-cased but variableName is compared unchanged, so callers must
        /// pass it already upper-cased, as FindVariablesByFullName does.
        /// </summary>
        public VariableDefinition GetVariableInObject(Guid objectId, string variableName)
        {
            return _repoWrapper.Repository<VariableDefinition>()
                .GetFirstOrDefault(vd => vd.SimulationObject.SimulationObjectId.Equals(objectId)
                    && vd.Name.ToUpper().Equals(variableName));
        }

        /// <summary>
        /// childName must already be upper-case. The found child gets Parent set to simObj, so the
        /// walk in FindVariablesByFullName keeps the chain it descended.
        /// </summary>
        public SimulationObject GetChild(SimulationObject simObj, string childName)
        {
            var child = _repoWrapper.Repository<SimulationObject>().GetFirstOrDefault(o => o.ParentId.Equals(simObj.SimulationObjectId) && o.Name.ToUpper().Equals(childName));
            if (child != null)
                child.Parent = simObj;
            return child;
        }

        /// <summary>
        /// Loads every child of simObj only to test whether there is at least one.
        /// </summary>
        private bool HasChildren(SimulationObject simObj)
        {
            return _repoWrapper.Repository<SimulationObject>().GetMany(o => o.ParentId.Equals(simObj.SimulationObjectId)).ToList().Count > 0;
        }

        /// <summary>
        /// Resolves dotted names such as "FS.MIXER.OUT.TEMP". The first part must name a root
        /// object of the case. Later parts descend through child objects, and the first part that
        /// is not a child starts the variable name. Names with fewer than two parts, unknown roots
        /// or unknown variables are skipped silently.
        /// </summary>
        public ICollection<VariableDefinition> FindVariablesByFullName(Guid simulationCaseId, ICollection<string> vars)
        {
            ICollection<VariableDefinition> varList = new HashSet<VariableDefinition>();
            string firstObjectInMainFlowsheet;
            // Trimming and upper-casing here are what allow the case-insensitive comparisons in
            // GetChild and GetVariableInObject.
            foreach (var v in vars.ToList().ConvertAll(d => d.TrimEnd().TrimStart().ToUpper()))
            {
                var varParts = v.Split('.');
                if (varParts.Count() >= 2)
                {
                    firstObjectInMainFlowsheet = varParts.First();
                    var rootObject = _repoWrapper.Repository<SimulationObject>().GetFirstOrDefault(o => o.SimulationCaseId.Equals(simulationCaseId)
                        && o.ParentId == null && o.Name.ToUpper().Equals(firstObjectInMainFlowsheet));
                    if (rootObject != null)
                    {
                        var objFlowsheet = rootObject;
                        // Stays -1 when every part after the root names a child. Skip(-1) then
                        // keeps all parts, so the whole dotted string is looked up as the variable
                        // name.
                        var branchIndexMax = -1;
                        for (int i = 1; i < varParts.Length; i++)
                        {
                            if (HasChildren(objFlowsheet))
                            {
                                var objChild = GetChild(objFlowsheet, varParts[i]);
                                if (objChild != null)
                                {
                                    objFlowsheet = objChild;
                                    continue;
                                }
                            }

                            // Example: for "FS.MIXER.OUT.TEMP", MIXER and OUT resolve as children,
                            // TEMP does not, so the index is 3 and "TEMP" is looked up in OUT.
                            // Later dotted parts are rejoined, which keeps names like "PHASE COMP
                            // MOLE FRAC.VAPOUR" whole.
                            branchIndexMax = i;
                            break;
                        }

                        string variableInObjectName = string.Join(".", varParts.Skip(branchIndexMax).ToArray());
                        var variableDefinition = GetVariableInObject(objFlowsheet.SimulationObjectId, variableInObjectName);
                        if (variableDefinition != null)
                        {
                            // Attaches the object reached by the walk, which carries the Parent
                            // links set in GetChild.
                            variableDefinition.SimulationObject = objFlowsheet;
                            varList.Add(variableDefinition);
                        }
                    }
                }
            }

            return varList;
        }

        /// <summary>
        /// The simulator string must match exactly here, unlike in CompositionVariableName. HYSYS
        /// spells vapour "Vapour" and mixture "Overall"; Aspen Plus uses "Vapor" and "Mixed".
        /// </summary>
        private string PhaseToSimulatorString(Phase phase, string simulator)
        {
            if (phase == Phase.Mixture)
            {
                if (simulator.Equals(SimulatorType.HYSYS.ToString()))
                    return "Overall";
                else if (simulator.Equals("Aspen Plus"))
                    return "Mixed";
            }
            else if (phase == Phase.Liquid)
            {
                return "Liquid";
            } 
            else if(phase == Phase.Vapor)
            {
                if (simulator.Equals(SimulatorType.HYSYS.ToString()))
                    return "Vapour";
                else if (simulator.Equals("Aspen Plus"))
                    return "Vapor";
            }
            // Reached for Solid, and for Mixture or Vapor under any other simulator, returning the
            // enum name.
            return phase.ToString();
        }

        /// <summary>
        /// The simulator argument has no effect; MaterialStream always maps to "Material Stream".
        /// </summary>
        private string ObjectTypeToSimulatorString(ObjectType type, string simulator)
        {
            switch (type)
            {
                case ObjectType.MaterialStream:
                    return "Material Stream";
                default:
                    return type.ToString();

            }
        }

        /// <summary>
        /// Returns four strings, one per Phase member. HYSYS gives "Overall", "Vapour", "Liquid"
        /// and "Solid".
        /// </summary>
        public List<string> Phases(string simulator)
        {
            var vars = new List<string>();
            foreach (Phase phase in Enum.GetValues(typeof(Phase)))
            {
                vars.Add(PhaseToSimulatorString(phase, simulator));
            }
            return vars;
        }

        public List<VariableDefinition> FindVariableInStream(Guid caseId, string objectName, string variableName)
        {
            var varsInObject = new List<VariableDefinition>();

            var simulationCase = _repoWrapper.Repository<SimulationCase>().GetByKey(caseId);
            // Only Aspen Plus cases trim surrounding spaces from the requested name before the
            // substring search.
            if(simulationCase.CaseType.ToUpper().Equals("Aspen Plus".ToUpper()))
                variableName = variableName.Trim();

            var streams = FindStream(caseId, objectName);
            foreach (var stream in streams)
            {
                var vars = FindVariableInObject(stream.SimulationObjectId, variableName).ToList();
                varsInObject.AddRange(vars);
            }

            return varsInObject;
        }
        /// <summary>
        /// Keeps only objects whose Type equals "Material Stream", ignoring case. An unknown name
        /// still throws inside FindObject, while a name that only matches non-stream objects yields
        /// an empty list.
        /// </summary>
        public List<SimulationObject> FindStream(Guid caseId, string streamName)
        {
            var simcase = _repoWrapper.Repository<SimulationCase>().GetByKey(caseId);
            return FindObject(caseId, streamName).Where(o => o.Type.ToUpper().Equals(ObjectTypeToSimulatorString(ObjectType.MaterialStream, simcase.CaseType).ToUpper())).ToList();
        }

        /// <summary>
        /// For a specific phase, keeps variables whose name contains that phase's simulator string.
        /// For Mixture, first drops names containing any phase word; if nothing is left for a
        /// stream, it falls back to names containing the mixture word. Duplicates are then removed
        /// by object and case-insensitive name.
        /// </summary>
        public IEnumerable<VariableDefinition> FindVariableInStream(Guid caseId, string objectName, string variableName, Phase phase)
        {
            var simcase = _repoWrapper.Repository<SimulationCase>().GetByKey(caseId);
            var varsInObject = new List<VariableDefinition>();
            var upperCaseType = simcase.CaseType.ToUpper();
            if (upperCaseType.Equals("Aspen Plus".ToUpper()))
                variableName = variableName.Trim();

            var streams = FindStream(caseId, objectName);

            foreach (var stream in streams)
            {
                if (phase.Equals(Phase.Mixture))
                {
                    // Starts from the simulator's own phase strings, including its mixture word,
                    // so the first Mixture pass excludes explicitly phased and "Overall"/"Mixed"
                    // names alike.
                    var restrictedWords = Phases(simcase.CaseType);
                    if (upperCaseType.Equals(SimulatorType.HYSYS.ToString()))
                    {
                        restrictedWords.Add(Phase.Vapor.ToString());
                        restrictedWords.Add(Phase.Liquid.ToString());
                        restrictedWords.Add("Overall");
                        restrictedWords.Add("Aqueous Phase");
                    } else if (upperCaseType.Equals("Aspen Plus".ToUpper()))
                    {
                        // Built from the already trimmed name, so for "Temp" the words
                        // "ResolvedTemp", "StartTemp" and "EndTemp" are excluded.
                        restrictedWords.Add("Resolved" + variableName);
                        restrictedWords.Add("Start" + variableName);
                        restrictedWords.Add("End" + variableName);
                    }

                    // Upper-cased once so the Contains test below compares upper-case with
                    // upper-case.
                    restrictedWords = restrictedWords.ConvertAll(w => w.ToUpper());

                    var vars = FindVariableInObject(stream.SimulationObjectId, variableName).Where(v => !restrictedWords.Any(v.Name.ToUpper().Contains)).ToList();
                    varsInObject.AddRange(vars);

                    // The fallback is decided per stream, so one stream can contribute unphased
                    // names while another contributes "Overall"/"Mixed" ones.
                    if (vars.Count() == 0)
                    {
                        var mixtureVariables = FindVariableInObject(stream.SimulationObjectId, variableName).Where(v => v.Name.ToUpper().Contains(PhaseToSimulatorString(phase, simcase.CaseType).ToUpper())).ToList();
                        varsInObject.AddRange(mixtureVariables);
                    } 
                }
                else
                {
                    var vars = FindVariableInObject(stream.SimulationObjectId, variableName).Where(v => v.Name.ToUpper().Contains(PhaseToSimulatorString(phase, simcase.CaseType).ToUpper())).ToList();
                    varsInObject.AddRange(vars);
                }
            }

            // Distinct is deferred, so deduplication runs when the caller enumerates the result.
            return varsInObject.Distinct(new VariableComparer());
        }

        /// <summary>
        /// Treats two definitions as equal when they share an object id and a name ignoring case.
        /// The hash uses the same two values so it stays consistent with Equals.
        /// </summary>
        private class VariableComparer : IEqualityComparer<VariableDefinition>
        {
            public bool Equals(VariableDefinition x, VariableDefinition y)
            {
                return x.SimulationObjectId.Equals(y.SimulationObjectId) &&
                       x.Name.ToUpper().Equals(y.Name.ToUpper());
            }

            public int GetHashCode(VariableDefinition v)
            {
                return (v.SimulationObjectId, v.Name.ToUpper()).GetHashCode();
            }
        }

        /// <summary>
        /// No match throws. A single match is returned. Several matches collapse to the first one
        /// without a parent when any exist; otherwise all matches are returned, so callers may get
        /// objects from several places in the tree.
        /// </summary>
        public List<SimulationObject> FindObject(Guid caseId, string objectName)
        {
            var result = new List<SimulationObject>();
            var objectNameUpper = objectName.ToUpper();
            var objs = _repoWrapper.Repository<SimulationObject>().GetMany(obj => obj.SimulationCaseId.Equals(caseId) && obj.Name.ToUpper().Equals(objectNameUpper), null, source => source.Include(v => v.Parent)).ToList();
            SimulationObject found = null;
            if (objs.Count() < 1)
                throw new BusinessLogicException("Object with name: " + objectName + " not found", Microsoft.AspNetCore.Http.StatusCodes.Status500InternalServerError);
            else if (objs.Count() > 1)
            {
                // See If there is an object in the case
                found = objs.Where(o => o.Parent == null).FirstOrDefault();
                if (found == null)
                {
                    return objs;
                }
            }
            else
                found = objs.First();

            result.Add(found);
            return result;
        }

        /// <summary>
        /// Collects substring matches of variableName from every object FindObject resolves for the
        /// name.
        /// </summary>
        public List<VariableDefinition> FindVariableInObject(Guid caseId, string objectName, string variableName)
        {
            var objs = FindObject(caseId, objectName);
            var varsInObject = new List<VariableDefinition>();

            foreach (var obj in objs)
            {
                var vars = FindVariableInObject(obj.SimulationObjectId, variableName);
                varsInObject.AddRange(vars);
            }

            return varsInObject;
        }

        /// <summary>
        /// Throws with status 500 when the case is missing or its SimCaseLicenses string is null or
        /// empty; otherwise returns that string unchanged.
        /// </summary>
        public string GetSimulationCaseLicenseInfo(Guid simulationCaseId)
        {
            SimulationCase simCase = _repoWrapper.Repository<SimulationCase>().GetByKey(simulationCaseId);
            if (simCase == null)
            {
                throw new BusinessLogicException(string.Format("SimulationCase {0} not found.",simulationCaseId), Microsoft.AspNetCore.Http.StatusCodes.Status500InternalServerError);
            }
            else if (string.IsNullOrEmpty(simCase.SimCaseLicenses))
            {
                throw new BusinessLogicException(string.Format("SimulationCase {0} License is empty", simulationCaseId), Microsoft.AspNetCore.Http.StatusCodes.Status500InternalServerError);

            }
            return simCase.SimCaseLicenses;
        }
    }
}
