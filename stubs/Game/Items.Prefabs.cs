// Stand-in for the game's item assets: the item prefabs the game ships under Resources "Items"
// (weapons, dynamite, a fish, a radio, the sea urchin creature), built here in code as Unity assets
// can't be had, and listed in GameInfo's registries.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the item prefabs in code, once per process: Load returns early when a "Pistol" is already
/// registered, and it keeps Engine.BuildingPrefab set while building, with the finally block
/// clearing it even if a build step throws. Each item goes through Body, which gives it a box
/// collider, a rigidbody with its sync, a lit material in its own colour and two hand models with
/// their renderers turned off. Guns also get their skins and an Attachments holder filled by Fit.
/// Add then registers each prefab with GameInfo and puts it under its Resources path.
/// </summary>
internal static class ItemPrefabs
{
    /// <summary>Builds the item prefabs once and registers them (GameInfo, Resources).</summary>
    internal static void Load()
    {
        if (GameInfo.GetSpawnable("Pistol") != null) return;
        Engine.BuildingPrefab = true;
        try
        {
            Weapon pistol = Gun("Pistol", 1, new Vector3(0.06f, 0.16f, 0.24f), new Color(0.2f, 0.2f, 0.22f),
                20, 0.25f, 12, 20, "Default", "Ruby", "Yellow", "Gold");
            Add(pistol, "Items/Pistol");

            Weapon rifle = Gun("Assault Rifle", 2, new Vector3(0.07f, 0.22f, 0.8f), new Color(0.25f, 0.25f, 0.2f),
                12, 0.1f, 30, 45, "Default", "Diamond", "Tiger", "Gold");
            Add(rifle, "Items/Assault Rifle");

            Melee knife = Body<Melee>("Knife", 3, new Vector3(0.04f, 0.04f, 0.3f), new Color(0.7f, 0.7f, 0.75f), ItemType.Weapon);
            knife.Configure(35, 2.6f);
            knife.SkinPreset = Skins("Default", "Galaxy", "Ruby");
            Add(knife, "Items/Knife");

            Explosive dynamite = Body<Explosive>("Dynamite", 4, new Vector3(0.06f, 0.25f, 0.06f), new Color(0.8f, 0.15f, 0.1f), ItemType.Weapon);
            dynamite.Configure(new ExplosionInfo(60, 5f, 12f));
            Add(dynamite, "Items/Dynamite");

            Fish fish = Body<Fish>("Fish", 5, new Vector3(0.12f, 0.2f, 0.5f), new Color(0.4f, 0.6f, 0.7f), ItemType.Other);
            Add(fish, "Items/Fish");

            Item radio = Body<Item>("Radio", 6, new Vector3(0.35f, 0.2f, 0.15f), new Color(0.3f, 0.2f, 0.1f), ItemType.Other);
            radio.gameObject.AddComponent<Radio>();
            Add(radio, "Items/Radio");

            Pufferfish urchin = Body<Pufferfish>("Sea Urchin", 7, new Vector3(0.4f, 0.4f, 0.4f), new Color(0.25f, 0.1f, 0.3f), ItemType.Other);
            Add(urchin, "Items/Creatures/Sea Urchin");
        }
        finally
        {
            Engine.BuildingPrefab = false;
        }
    }

    private static void Add(Item prefab, string path)
    {
        GameInfo.Register(prefab);
        Resources.Add(path, prefab.gameObject);
    }

    /// <summary>A gun with its magazine, fire rate, skins and the attachments it can take: a holo
    /// and a red dot sight, two barrels, a laser, an extended magazine and three bullet upgrades.</summary>
    private static Weapon Gun(string name, byte id, Vector3 size, Color color, int damage, float fireInterval,
        int ammoPerMag, int extendedAmmoPerMag, params string[] skins)
    {
        Weapon gun = Body<Weapon>(name, id, size, color, ItemType.Weapon);
        gun.Configure(damage, fireInterval, 1.5f);
        gun.SkinPreset = Skins(skins);
        Transform holder = Child(gun.transform, "Attachments");
        Attachments attachments = holder.gameObject.AddComponent<Attachments>();
        var sights = new List<Sight> { Fit<Sight>(holder, "Holo Sight"), Fit<RedDotSight>(holder, "Red Dot Sight") };
        var barrels = new List<Attachment> { Fit<Attachment>(holder, "Suppressor"), Fit<Attachment>(holder, "Compensator") };
        LaserSight laser = Fit<LaserSight>(holder, "Laser Sight");
        var upgrades = new[] { new BulletUpgrade(0), new BulletUpgrade(4), new BulletUpgrade(8), new BulletUpgrade(12) };
        attachments.Configure(ammoPerMag, extendedAmmoPerMag, sights, barrels, laser, new AttachmentInfo("Extended Mag"), upgrades);
        return gun;
    }

    /// <summary>An item: a box body on the item layer with a rigidbody, its sync, a renderer, and
    /// the hands that show while it is held.</summary>
    private static T Body<T>(string name, byte id, Vector3 size, Color color, ItemType type) where T : Item
    {
        var go = new GameObject(name);
        go.layer = GameInfo.ItemLayer;
        go.AddComponent<Rigidbody>();
        go.AddComponent<RigidbodySync>();
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
        material.color = color;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        T item = go.AddComponent<T>();
        item.ID = id;
        item.Type = type;
        item.HandModelRight = Hand(go.transform, "HandModelRight", new Vector3(0.04f, -0.06f, 0f));
        item.HandModelLeft = Hand(go.transform, "HandModelLeft", new Vector3(-0.04f, -0.06f, 0.1f));
        return item;
    }

    private static Transform Hand(Transform parent, string name, Vector3 local)
    {
        Transform hand = Child(parent, name);
        hand.localPosition = local;
        hand.gameObject.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
        MeshRenderer r = hand.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Hands" };
        r.enabled = false;
        return hand;
    }

    private static T Fit<T>(Transform parent, string name) where T : Attachment
    {
        T attachment = Child(parent, name).gameObject.AddComponent<T>();
        attachment.Info = new AttachmentInfo(name);
        return attachment;
    }

    private static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static SkinPreset Skins(params string[] names)
    {
        var skins = new ItemSkin[names.Length];
        for (int i = 0; i < names.Length; i++) skins[i] = new ItemSkin(names[i]);
        return new SkinPreset(skins);
    }
}
