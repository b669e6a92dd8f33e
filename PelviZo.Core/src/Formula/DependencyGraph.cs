/*
 * Keeps reverse indexes from variable names to the regions that define and reference them, so that
 * after an edit only the regions downstream of the changed variables need recomputing. Rebuild
 * clears every index and registers each region in the given order. UpdateRegion drops one region's
 * entries and registers it again. GetDependentRegions walks these indexes transitively, from
 * changed variables to the regions that read them, then on to the variables those regions define.
 * Math regions define at most one variable, while Python code regions may define several. IsValid
 * is only a flag: Rebuild sets it, Invalidate clears it, and nothing here reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelviZo.Core.Document;

namespace PelviZo.Core.Formula
{
    /// <summary>
    /// 영역 간 의존 관계 그래프 (변수 역방향 인덱스)
    /// 변수 정의/참조 인덱스를 유지하여 변경된 변수에 영향받는 영역만 재계산
    /// </summary>
    public class DependencyGraph
    {
        /// <summary>
        /// 변수 → 정의 영역 ID (단일 출력)
        /// </summary>
        private readonly Dictionary<string, int> _variableDefinedBy = new Dictionary<string, int>();

        /// <summary>
        /// 변수 → 참조하는 영역 ID들
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _variableReferencedBy = new Dictionary<string, HashSet<int>>();

        /// <summary>
        /// 영역 → 정의하는 단일 변수 (수식)
        /// </summary>
        private readonly Dictionary<int, string> _regionDefines = new Dictionary<int, string>();

        /// <summary>
        /// 영역 → 정의하는 다중 변수 (Python 코드)
        /// </summary>
        private readonly Dictionary<int, List<string>> _regionDefinesMultiple = new Dictionary<int, List<string>>();

        /// <summary>
        /// 유효성 플래그
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// 그래프 재구성 (정렬된 모든 영역을 순회)
        /// </summary>
        public void Rebuild(IReadOnlyList<Region> sortedRegions)
        {
            // All four maps are cleared so that entries from regions no longer in the list do not
            // survive the rebuild.
            _variableDefinedBy.Clear();
            _variableReferencedBy.Clear();
            _regionDefines.Clear();
            _regionDefinesMultiple.Clear();

            foreach (var region in sortedRegions)
            {
                // Regions register in list order, so if two regions define the same name, the
                // later one's ID is what stays in _variableDefinedBy.
                RegisterRegion(region);
            }

            IsValid = true;
        }

        /// <summary>
        /// 단일 영역 업데이트 (영역 편집 후)
        /// </summary>
        public void UpdateRegion(Region region)
        {
            // RegisterRegion only adds entries, so removing first is what drops variables the
            // edited region no longer defines or references.
            RemoveRegion(region.Id);
            RegisterRegion(region);
        }

        /// <summary>
        /// 변경된 변수로부터 영향받는 영역 목록 조회
        /// </summary>
        public List<Region> GetDependentRegions(ISet<string> changedVariables, IReadOnlyList<Region> allRegions)
        {
            // Breadth-first walk over variables. Example: if x changed, region 1 reads x and
            // defines y, and region 2 reads y, then affectedIds ends as {1, 2}.
            var affectedIds = new HashSet<int>();
            var queue = new Queue<string>(changedVariables);
            // Each variable enters the queue at most once, so reference cycles such as a reading b
            // and b reading a still terminate.
            var processed = new HashSet<string>(changedVariables);

            while (queue.Count > 0)
            {
                var varName = queue.Dequeue();

                if (_variableReferencedBy.TryGetValue(varName, out var referencingIds))
                {
                    foreach (var id in referencingIds)
                    {
                        // Add returns false for a region already reached, so each region's defined
                        // variables are enqueued only once.
                        if (affectedIds.Add(id))
                        {
                            if (_regionDefines.TryGetValue(id, out var definedVar) && processed.Add(definedVar))
                                queue.Enqueue(definedVar);

                            if (_regionDefinesMultiple.TryGetValue(id, out var definedVars))
                            {
                                foreach (var v in definedVars)
                                {
                                    if (processed.Add(v))
                                        queue.Enqueue(v);
                                }
                            }
                        }
                    }
                }
            }

            // Only IDs that match a region in allRegions come back, ordered top to bottom by Y and
            // then left to right by X.
            return allRegions
                .Where(r => affectedIds.Contains(r.Id))
                .OrderBy(r => r.Y)
                .ThenBy(r => r.X)
                .ToList();
        }

        /// <summary>
        /// 전체 재구성 필요 표시
        /// </summary>
        public void Invalidate()
        {
            IsValid = false;
        }

        /// <summary>
        /// 영역 등록 (인덱스 구축)
        /// </summary>
        private void RegisterRegion(Region region)
        {
            HashSet<string> referencedVars = null;

            // A Python code region with null settings fails this test and also the Math test, so
            // it falls through to the early return and is not indexed.
            if (region.Type == RegionType.PythonCode && region.PythonCodeSettings != null)
            {
                // Python 코드 영역: InputVariables = 참조, OutputVariables = 정의
                referencedVars = new HashSet<string>(region.PythonCodeSettings.InputVariables);
                // The computed set is also written back onto the region itself.
                region.ReferencedVariables = referencedVars;

                var outputVars = region.PythonCodeSettings.OutputVariables;
                // An empty output list leaves no entry in _regionDefinesMultiple for this region.
                if (outputVars.Count > 0)
                {
                    _regionDefinesMultiple[region.Id] = new List<string>(outputVars);
                    foreach (var v in outputVars)
                    {
                        // Overwrites any earlier definer of the same name.
                        _variableDefinedBy[v] = region.Id;
                    }
                }
            }
            else if (region.Type == RegionType.Math)
            {
                referencedVars = region.ExtractReferencedVariables();
                region.ReferencedVariables = referencedVars;

                // Math regions that are not definitions are still indexed below for the variables
                // they reference.
                if (region.IsDefinition && !string.IsNullOrEmpty(region.VariableName))
                {
                    _variableDefinedBy[region.VariableName] = region.Id;
                    _regionDefines[region.Id] = region.VariableName;
                }
            }
            else
            {
                // Region types other than Math and Python code add nothing to any index.
                return;
            }

            // 참조 인덱스 구축 (양쪽 경로 공통)
            if (referencedVars != null)
            {
                foreach (var refVar in referencedVars)
                {
                    if (!_variableReferencedBy.TryGetValue(refVar, out var set))
                    {
                        set = new HashSet<int>();
                        _variableReferencedBy[refVar] = set;
                    }
                    set.Add(region.Id);
                }
            }
        }

        /// <summary>
        /// 영역 제거
        /// </summary>
        private void RemoveRegion(int regionId)
        {
            if (_regionDefines.TryGetValue(regionId, out var definedVar))
            {
                _regionDefines.Remove(regionId);
                // The name is removed only while this region is still its recorded definer, so a
                // later region that redefined the name keeps its entry.
                if (_variableDefinedBy.TryGetValue(definedVar, out var id) && id == regionId)
                    _variableDefinedBy.Remove(definedVar);
            }

            if (_regionDefinesMultiple.TryGetValue(regionId, out var definedVars))
            {
                foreach (var v in definedVars)
                {
                    if (_variableDefinedBy.TryGetValue(v, out var id) && id == regionId)
                        _variableDefinedBy.Remove(v);
                }
                _regionDefinesMultiple.Remove(regionId);
            }

            // Every referenced-by set is scanned; sets left empty stay in the map.
            foreach (var kvp in _variableReferencedBy)
                kvp.Value.Remove(regionId);
        }
    }
}
