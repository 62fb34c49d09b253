/*
 * Builds a floor layout on a W-by-H grid from a seed. A self-avoiding walk starting on row y = 0
 * forms the critical path, and its rooms are given start, end, shrine, hymn-lock and hall types.
 * Short side chains then grow off the inner path cells, and a breadth-first check reports whether
 * every room is reachable. Rooms and CriticalPath are shared state that each Generate call clears
 * and rebuilds, and one seeded System.Random drives every random choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Talsaro
{
    public class DungeonGenerator
    {
        static readonly Vector2Int[] Dirs = { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };
        public int W = 6, H = 6;
        public readonly Dictionary<Vector2Int, Room> Rooms = new();
        public List<Vector2Int> CriticalPath = new();
        System.Random rng;

        public bool Generate(int seed, int floor, bool bossFloor)
        {
            rng = new System.Random(seed);
            Rooms.Clear(); CriticalPath.Clear();
            // Path length is 5 on boss floors and otherwise 5 + floor clamped to 6..10: floor 0
            // gives 6, floor 3 gives 8, floor 9 gives 10.
            int len = bossFloor ? 5 : Mathf.Clamp(5 + floor, 6, 10);
            // self-avoiding walk
            var start = new Vector2Int(rng.Next(0, W), 0);
            // On failure Rooms stays empty and the caller gets false.
            if (!Walk(start, len)) return false;
            for (int i = 0; i < CriticalPath.Count; i++)
            {
                var r = new Room { cell = CriticalPath[i], depthOnPath = i, type = RoomType.Combat };
                Rooms[r.cell] = r;
                if (i > 0) Connect(CriticalPath[i - 1], CriticalPath[i]);
            }
            Rooms[CriticalPath[0]].type = RoomType.Start;
            Rooms[CriticalPath[^1]].type = bossFloor ? RoomType.Boss : RoomType.Exit;
            // On boss floors the shrine sits directly before the boss room. Elsewhere it sits
            // mid-path, but before the hymn lock room placed below (6 rooms: the third room).
            if (bossFloor) Rooms[CriticalPath[^2]].type = RoomType.Shrine;
            else Rooms[CriticalPath[Mathf.Min(CriticalPath.Count / 2, CriticalPath.Count - 4)]].type = RoomType.Shrine;
            // hymn lock: place a blocker before a locked later room if path is long
            if (CriticalPath.Count >= 6 && !bossFloor)
            {
                // Walk stops at exactly len cells, so non-boss paths always have at least 6 rooms
                // and this always runs. With 8 rooms the shrine is index 4, the lock index 5, and
                // the locked door is index 6, just before the exit.
                var key = Rooms[CriticalPath[^3]];
                key.type = RoomType.HymnLock;
                key.lockedDoor = CriticalPath[^2];
            }
            // branches: leaves hanging off mid-path cells
            for (int i = 1; i < CriticalPath.Count - 1; i++)
                if (Rooms[CriticalPath[i]].type == RoomType.Combat && rng.NextDouble() < 0.25)
                    Rooms[CriticalPath[i]].type = RoomType.Hall; // breather
            // One branch on boss floors, two to four elsewhere; only an attempt that places at
            // least one room uses up a branch.
            int branches = bossFloor ? 1 : 2 + rng.Next(0, 3);
            for (int tries = 0; tries < branches * 4 && branches > 0; tries++)
            {
                // Indices 1 to Count-2, so branches never hang off the start or end room.
                var anchor = CriticalPath[rng.Next(1, CriticalPath.Count - 1)];
                int depth = 1 + rng.Next(0, 2);
                var cur = anchor;
                List<Vector2Int> chain = new();
                for (int s = 0; s < depth; s++)
                {
                    // Only free in-grid neighbours qualify; a boxed-in step ends the chain early.
                    var opts = Dirs.Select(d => cur + d).Where(c => InBounds(c) && !Rooms.ContainsKey(c)).ToList();
                    if (opts.Count == 0) break;
                    var nx = opts[rng.Next(opts.Count)];
                    Rooms[nx] = new Room { cell = nx, type = RoomType.Combat };
                    Connect(cur, nx);
                    chain.Add(nx); cur = nx;
                }
                if (chain.Count == 0) continue;
                var end = Rooms[chain[^1]];
                double roll = rng.NextDouble();
                if (roll < 0.30 && chain.Count >= 1)
                {
                    end.type = RoomType.Secret;
                    // hide the door leading into the end room
                    var back = chain.Count > 1 ? chain[^2] : anchor;
                    Rooms[back].doors.Remove(end.cell);
                    end.doors.Remove(back);
                    Rooms[back].secretDoors.Add(end.cell);
                    end.secretDoors.Add(back);
                }
                else end.type = roll < 0.75 ? RoomType.Treasure : RoomType.Lore;
                branches--;
            }
            // raise a few big rooms
            foreach (var r in Rooms.Values)
                r.raised = r.type is RoomType.Combat or RoomType.Hall && rng.NextDouble() < 0.35;
            return Validate();
        }

        /// <summary>
        /// Sort keys of cells with higher y are lowered by 400000000, making upward steps likelier
        /// but not certain. On a dead end the last cell is dropped but stays visited, so it is
        /// never retried; a guard stops the loop after 500 steps.
        /// </summary>
        bool Walk(Vector2Int start, int len)
        {
            var path = new List<Vector2Int> { start };
            var visited = new HashSet<Vector2Int> { start };
            int guard = 0;
            while (path.Count < len && guard++ < 500)
            {
                var cur = path[^1];
                var opts = Dirs.Select(d => cur + d).Where(c => InBounds(c) && !visited.Contains(c))
                               .OrderBy(c => rng.Next() - (c.y > cur.y ? 400000000 : 0)).ToList();
                if (opts.Count == 0) { if (path.Count == 1) return false; path.RemoveAt(path.Count - 1); continue; }
                path.Add(opts[0]); visited.Add(opts[0]);
            }
            CriticalPath = path;
            return path.Count >= len;
        }

        bool InBounds(Vector2Int c) => c.x >= 0 && c.y >= 0 && c.x < W && c.y < H;

        void Connect(Vector2Int a, Vector2Int b)
        {
            Rooms[a].doors.Add(b); Rooms[b].doors.Add(a);
        }

        /// <summary>
        /// Breadth-first search from the start room over normal and secret doors, ignoring targets
        /// with no room; true only when every room was reached.
        /// </summary>
        public bool Validate()
        {
            var start = CriticalPath[0];
            var seen = new HashSet<Vector2Int> { start };
            var q = new Queue<Vector2Int>(); q.Enqueue(start);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var n in Rooms[c].doors.Concat(Rooms[c].secretDoors))
                    if (Rooms.ContainsKey(n) && seen.Add(n)) q.Enqueue(n);
            }
            return seen.Count == Rooms.Count;
        }
    }
}
