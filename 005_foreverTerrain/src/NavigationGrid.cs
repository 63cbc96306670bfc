/*
 * Plans a walking route between two points on the planet by projecting both onto a flat square
 * grid tangent to the sphere midway between them and running A* on it. FindPath sizes the grid
 * from the projected endpoints plus a margin and marks vegetation obstacles up front. It samples
 * terrain height and water only when the search reaches a cell. The result is traced back through
 * parent links and reduced to waypoints where the step direction changes, ending exactly at the
 * goal.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>Result of a navigation query: status, path length, grid spacing,
    /// number of expanded cells and the waypoints.</summary>
    public sealed class NavigationPath
    {
        public NavigationStatus Status;
        public double Length;
        public double CellSize;
        public int Expanded;
        public readonly List<Vec3d> Waypoints = new List<Vec3d>();
    }

    public sealed class NavigationSettings
    {
        public double CellSize = 2.0;
        public int MaxCellsPerAxis = 192;
        public double MaxRange = 300.0;
        public double Margin = 40.0;
        public double MaxSlopeDegrees = 40.0;
        public double SlopeCost = 3.0;
        public double AgentRadius = 0.5;
        public double WaterMargin = 0.2;
        public int MaxExpansions = 40000;
    }
    /// <summary>
    /// A* over a square grid in the tangent plane midway between start and goal. A cell is
    /// blocked where standing water comes within WaterMargin of the ground or a vegetation
    /// obstacle (widened by AgentRadius) covers it; a step steeper than MaxSlopeDegrees is
    /// refused and a sloped one costs more. Heights are sampled only for cells the search reaches.
    /// </summary>
    public sealed class NavigationGrid
    {
        private readonly PlanetTerrain terrain;
        private readonly VegetationScatter? vegetation;

        public NavigationGrid(PlanetTerrain terrain, VegetationScatter? vegetation = null, NavigationSettings? settings = null)
        {
            this.terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
            this.vegetation = vegetation;
            Settings = settings ?? new NavigationSettings();
        }

        public NavigationSettings Settings { get; }

        public NavigationPath FindPath(Vec3d start, Vec3d goal)
        {
            NavigationSettings s = Settings;
            var path = new NavigationPath { CellSize = s.CellSize };
            double radius = terrain.Radius;
            // Up is the normalised mean of both directions; for antipodal endpoints the sum is
            // zero and the query is refused as out of range.
            Vec3d up = (start.Normalized() + goal.Normalized()).Normalized();
            if (up.LengthSquared == 0 || Vec3d.Angle(start, goal) * radius > s.MaxRange)
            { path.Status = NavigationStatus.OutOfRange; return path; }
            // The Y axis is the helper unless up is nearly parallel to it, which keeps the cross
            // product far from zero length; east, north and up then form an orthonormal frame.
            Vec3d east = Vec3d.Cross(Math.Abs(up.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0), up).Normalized();
            Vec3d north = Vec3d.Cross(up, east);
            Vec3d origin = up * radius;
            (double X, double Y) Plane(Vec3d p)
            {
                // Scales the unit direction until it meets the tangent plane at distance radius
                // along up, then reads its east and north coordinates relative to the plane's
                // origin.
                Vec3d q = p.Normalized() * (radius / Vec3d.Dot(p.Normalized(), up)) - origin;
                return (Vec3d.Dot(q, east), Vec3d.Dot(q, north));
            }
            var a = Plane(start); var b = Plane(goal);
            double minX = Math.Min(a.X, b.X) - s.Margin, minY = Math.Min(a.Y, b.Y) - s.Margin;
            // Example: endpoints at X 0 and 100 with margin 40 and cell size 2 give minX -40 and a
            // span of 180, so nx = 90.
            int nx = (int)Math.Ceiling((Math.Max(a.X, b.X) + s.Margin - minX) / s.CellSize);
            int ny = (int)Math.Ceiling((Math.Max(a.Y, b.Y) + s.Margin - minY) / s.CellSize);
            if (nx > s.MaxCellsPerAxis || ny > s.MaxCellsPerAxis)
            { path.Status = NavigationStatus.OutOfRange; return path; }
            Vec3d Direction(int x, int y) =>
                (origin + east * (minX + (x + 0.5) * s.CellSize) + north * (minY + (y + 0.5) * s.CellSize)).Normalized();
            // Clamps into the grid, so endpoints always map to a valid row-major index (row * nx +
            // column).
            int Cell(double px, double py) => Math.Min(ny - 1, Math.Max(0, (int)((py - minY) / s.CellSize))) * nx
                + Math.Min(nx - 1, Math.Max(0, (int)((px - minX) / s.CellSize)));

            var blocked = new bool[nx * ny];
            if (vegetation != null)
            {
                var obstacles = new List<VegetationObstacle>();
                Vec3d centre = Direction(nx / 2, ny / 2) * radius;
                // Half the diagonal of a square grid is about 0.707 of its side, so 0.75 times the
                // longer side around the centre cell reaches every corner.
                vegetation.Obstacles(centre, 0.75 * s.CellSize * Math.Max(nx, ny) + s.AgentRadius, obstacles);
                foreach (VegetationObstacle o in obstacles)
                {
                    var c = Plane(o.Position);
                    double reach = o.Radius + s.AgentRadius;
                    // The scan window reaches one cell past the obstacle's reach; a cell is
                    // blocked only when its centre lies strictly inside it. Reach 1.5 with cell
                    // size 2 gives r = 2, a 5 by 5 window.
                    int r = (int)Math.Ceiling(reach / s.CellSize) + 1, cx = (int)((c.X - minX) / s.CellSize), cy = (int)((c.Y - minY) / s.CellSize);
                    for (int y = Math.Max(0, cy - r); y <= Math.Min(ny - 1, cy + r); y++)
                    for (int x = Math.Max(0, cx - r); x <= Math.Min(nx - 1, cx + r); x++)
                    {
                        double dx = minX + (x + 0.5) * s.CellSize - c.X, dy = minY + (y + 0.5) * s.CellSize - c.Y;
                        if (dx * dx + dy * dy < reach * reach) blocked[y * nx + x] = true;
                    }
                }
            }
            var height = new double[nx * ny];
            Array.Fill(height, double.NaN);
            // NaN height marks a cell not sampled yet; a wet cell is blocked once sampled.
            double Height(int cell)
            {
                if (!double.IsNaN(height[cell])) return height[cell];
                Vec3d d = Direction(cell % nx, cell / nx);
                double h = terrain.Height(d);
                // Water blocking is set here, so a cell's blocked flag is final only after Height
                // has run for it; the neighbour loop samples before it tests blocked.
                if (h < StandingWater.WaterLevelAt(terrain, d) + s.WaterMargin) blocked[cell] = true;
                return height[cell] = h;
            }

            int from = Cell(a.X, a.Y), to = Cell(b.X, b.Y);
            // The start cell is cleared after sampling so the agent can always leave it, even when
            // it stands in water or vegetation.
            Height(from); blocked[from] = false;
            Height(to);
            if (blocked[to]) { path.Status = NavigationStatus.GoalBlocked; return path; }
            var cost = new double[nx * ny];
            var parent = new int[nx * ny];
            Array.Fill(cost, double.PositiveInfinity);
            var open = new PriorityQueue<int, double>();
            cost[from] = 0; parent[from] = -1;
            open.Enqueue(from, 0);
            double maxSlope = Math.Tan(s.MaxSlopeDegrees * Math.PI / 180.0);
            // Straight-line distance in cells times cell size; every step costs at least its run,
            // so this never overestimates.
            double Estimate(int cell) => Math.Sqrt(Math.Pow(cell % nx - to % nx, 2) + Math.Pow(cell / nx - to / nx, 2)) * s.CellSize;
            while (open.TryDequeue(out int cell, out double priority))
            {
                // A cell can be queued several times; an entry whose priority exceeds the cell's
                // current cost plus estimate is stale and skipped, with 1e-9 absorbing rounding.
                if (priority > cost[cell] + Estimate(cell) + 1e-9) continue;
                if (cell == to) break;
                // Exceeding the budget returns LimitReached with no waypoints.
                if (++path.Expanded > s.MaxExpansions) { path.Status = NavigationStatus.LimitReached; return path; }
                int x = cell % nx, y = cell / nx;
                for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                {
                    if ((dx == 0 && dy == 0) || x + dx < 0 || x + dx >= nx || y + dy < 0 || y + dy >= ny) continue;
                    int next = cell + dy * nx + dx;
                    double rise = Math.Abs(Height(next) - height[cell]);
                    if (blocked[next]) continue;
                    // Example: a straight step of run 2 rising 0.5 has slope 0.25; tan 40° is
                    // about 0.839, so it passes, and with SlopeCost 3 it costs 2 * (1 + 3 * 0.25 /
                    // 0.839), about 3.79.
                    double run = s.CellSize * (dx != 0 && dy != 0 ? Math.Sqrt(2.0) : 1.0), slope = rise / run;
                    if (slope > maxSlope) continue;
                    double total = cost[cell] + run * (1.0 + s.SlopeCost * slope / maxSlope);
                    if (total >= cost[next]) continue;
                    cost[next] = total; parent[next] = cell;
                    open.Enqueue(next, total + Estimate(next));
                }
            }
            // The goal was never reached before the queue emptied.
            if (double.IsPositiveInfinity(cost[to])) { path.Status = NavigationStatus.NoPath; return path; }

            // Cells back from the goal, keeping only the turning points; the goal itself ends the list.
            var cells = new List<int>();
            // Collects the cells strictly between start and goal, then reverses them into walking
            // order.
            for (int c = parent[to]; c >= 0 && c != from; c = parent[c]) cells.Add(c);
            cells.Reverse();
            Vec3d previous = start;
            for (int i = 0; i <= cells.Count; i++)
            {
                // A cell is dropped when the index step into it equals the index step out of it,
                // meaning it lies on a straight run; the first step is measured from the start
                // cell.
                if (i < cells.Count && i + 1 < cells.Count
                    && cells[i] - (i > 0 ? cells[i - 1] : from) == cells[i + 1] - cells[i]) continue;
                // Intermediate points sit at cell centres lifted to radius plus sampled height;
                // the extra final iteration adds the exact goal, and the start itself is not
                // listed.
                Vec3d point = i < cells.Count ? Direction(cells[i] % nx, cells[i] / nx) * (radius + height[cells[i]]) : goal;
                // Length sums straight chords between consecutive points beginning at start, not
                // the A* cost.
                path.Length += (point - previous).Length;
                path.Waypoints.Add(previous = point);
            }
            path.Status = NavigationStatus.Found;
            return path;
        }
    }
}
