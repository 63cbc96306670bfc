/*
 * Tags a scene object as a networked world entity with an id, type and asset key. It derives a
 * ground item key from the type and treats the object as storage when it is flagged as such or its
 * asset key is a chest. Delete asks the game client to destroy the entity by id.
 */
using System;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using UnityEngine;

public class WorldEntityComponent : MonoBehaviour
{
    private Guid _id;
    public System.Guid Id
    {
        get
        {
            return _id;
        }

        set
        {
            _id = value;
        }
    }

    public string EntityType { get; set; } = "";
    public string AssetKey { get; set; }
    public bool DeclaredStorage;
    public string GroundItemKey => forever.Networking.Equipment.EquipmentKeys.GroundItemKeyOf(EntityType);
    public bool IsStorage => DeclaredStorage || forever.Networking.Equipment.EquipmentCatalog.IsChestAsset(AssetKey);

    public void Delete()
    {
        GameClient.RequestDestroyWorldEntity(_id.ToString());
    }
}
