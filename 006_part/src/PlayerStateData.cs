/*
 * Asset holding one player's id, position, name, color and alive flag.
 */
using UnityEngine;

[CreateAssetMenu]
public class PlayerStateData : ScriptableObject
{
    public int UniqueIdentifier;
    public Vector3 Position;
    public string Name;
    public Color Color;
    public bool IsAlive;
}
