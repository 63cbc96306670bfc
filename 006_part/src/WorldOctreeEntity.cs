/*
 * Reports the parent transform's position, a bounds sized by the parent's local scale, and the
 * parent's name, alongside a node address and last position for an octree entry.
 */
using UnityEngine;

public class WorldOctreeEntity : MonoBehaviour
{
    public Vector3 _lastPosition;
    public string NodeAddress;

    public Vector3 Position { get { return transform.parent.position; } }

    public Bounds Bounds { get { return new Bounds(Position, transform.parent.localScale); } }

    public string Name {  get { return transform.parent.name; } }
}
