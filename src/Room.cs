/*
 * Holds one grid room's data: cell, type, door and secret-door sets, optional locked door, path
 * depth (starting at -1), raised flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    public class Room
    {
        public Vector2Int cell;
        public RoomType type;
        public readonly HashSet<Vector2Int> doors = new HashSet<Vector2Int>();
        public readonly HashSet<Vector2Int> secretDoors = new HashSet<Vector2Int>();
        public Vector2Int? lockedDoor;
        public int depthOnPath = -1;
        public bool raised;
    }
}
