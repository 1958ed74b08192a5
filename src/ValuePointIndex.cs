/*
 * Spatial hash of jade value points for fast area lookups. BuildFrom walks every child stone under
 * the rough's three group roots, converts each value point to world space and files it in a square
 * grid cell. Query then returns everything filed in the cells that a bounds box covers.
 */
using System.Collections.Generic;
using UnityEngine;

public class ValuePointIndex
{
    /// <summary>
    /// Snapshot of one value point; layout and pointIndex lead back to its source in ValuePoints.
    /// </summary>
    public readonly struct Entry
    {
        public readonly JadeLayout layout;
        public readonly int pointIndex;
        public readonly Vector2 worldPosition;
        public readonly float radius;
        public readonly float value;

        public Entry(JadeLayout layout, int pointIndex, Vector2 worldPos, float radius, float value)
        {
            this.layout = layout;
            this.pointIndex = pointIndex;
            this.worldPosition = worldPos;
            this.radius = radius;
            this.value = value;
        }
    }

    private readonly float _cellSize;
    private readonly Dictionary<Vector2Int, List<Entry>> _grid =
        new Dictionary<Vector2Int, List<Entry>>();
    private readonly List<Entry> _allEntries = new List<Entry>();

    public ValuePointIndex(float cellSize = 0.05f)
    {
        // Clamped to at least 0.01, so zero or negative sizes cannot reach the divisions below.
        _cellSize = Mathf.Max(0.01f, cellSize);
    }

    public void BuildFrom(JadeiteRough rough)
    {
        // Rebuilding replaces all previous contents. Positions are captured now, so moved stones
        // need another BuildFrom.
        _grid.Clear();
        _allEntries.Clear();

        rough.GetGroupRoots(out var seedWater, out var colorBand, out var crack);
        CollectGroup(seedWater);
        CollectGroup(colorBand);
        CollectGroup(crack);
    }

    private void CollectGroup(Transform root)
    {
        if (root == null) return;
        for (int i = 0; i < root.childCount; i++)
        {
            var stone = root.GetChild(i);
            JadeLayout layout = stone.GetComponent<JadeLayout>();
            // Children without a JadeLayout or with no ValuePoints array are skipped.
            if (layout?.ValuePoints == null) continue;

            for (int p = 0; p < layout.ValuePoints.Length; p++)
            {
                var vp = layout.ValuePoints[p];
                Vector2 worldPos = layout.transform.TransformPoint(vp.localPosition);
                var entry = new Entry(layout, p, worldPos, vp.radius, vp.value);
                _allEntries.Add(entry);

                // Flooring keeps negatives in their own cells: with size 0.05, x 0.12 maps to 2
                // and x -0.01 maps to -1.
                Vector2Int cell = new Vector2Int(
                    Mathf.FloorToInt(worldPos.x / _cellSize),
                    Mathf.FloorToInt(worldPos.y / _cellSize));
                if (!_grid.TryGetValue(cell, out var list))
                {
                    list = new List<Entry>(4);
                    _grid[cell] = list;
                }
                list.Add(entry);
            }
        }
    }

    /// <summary>
    /// Cells are chosen by point centre only. The results are every entry in the touched cells,
    /// which can lie slightly outside the bounds, and radius is ignored. The results list is
    /// cleared first.
    /// </summary>
    public void Query(Bounds worldBounds, List<Entry> results)
    {
        results.Clear();
        int minX = Mathf.FloorToInt(worldBounds.min.x / _cellSize);
        int minY = Mathf.FloorToInt(worldBounds.min.y / _cellSize);
        int maxX = Mathf.FloorToInt(worldBounds.max.x / _cellSize);
        int maxY = Mathf.FloorToInt(worldBounds.max.y / _cellSize);

        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                if (_grid.TryGetValue(new Vector2Int(x, y), out var list))
                    results.AddRange(list);
            }
        }
    }

    public int TotalCount => _allEntries.Count;

    public IReadOnlyList<Entry> AllEntries => _allEntries;
}
