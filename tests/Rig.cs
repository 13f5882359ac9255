using System.Linq;
using MagicaCloth2;
using UnityEngine;

namespace GalriLin.Tests;

// A player with 53 bones (Hips, then Spine2, then the rest), a worn object, and skinned bodies
// bound to them. The player starts at the origin, so mesh space is world space at bind time.
internal sealed class Rig
{
    public readonly GameObject Player = new("Player");
    public readonly Transform Worn;
    public readonly Transform[] Bones = new Transform[53];
    public Transform Spine => Bones[1];

    public Rig()
    {
        for (var index = 0; index < Bones.Length; index++)
        {
            Bones[index] = new GameObject(index == 0 ? "Hips" : index == 1 ? "Spine2" : "Bone" + index).transform;
            Bones[index].SetParent(index == 0 ? Player.transform : Bones[0], false);
            Bones[index].localPosition = index == 0 ? new Vector3(0f, 1f, 0f) : index == 1 ? new Vector3(0f, 0.4f, 0f) : new Vector3(0.01f * index, 0f, 0f);
        }
        Worn = new GameObject("attach_skin").transform;
        Worn.SetParent(Player.transform, false);
    }

    public static SkinnedMeshRenderer Skin(Transform parent, string name, Transform[] bones, Vector3[] vertices, int[] slots, float weight = 1f)
    {
        var renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        renderer.transform.SetParent(parent, false);
        renderer.sharedMesh = new Mesh
        {
            vertices = vertices,
            boneWeights = slots.Select(slot => new BoneWeight { boneIndex0 = slot, weight0 = weight }).ToArray(),
            bindposes = bones.Select(bone => bone.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray()
        };
        renderer.bones = bones;
        renderer.rootBone = bones[0];
        return renderer;
    }

    // The 55-slot Ashlands body: a pack box rigid to Spine2 and an item hanging below each sway bone.
    public SkinnedMeshRenderer Body(float swayWeight = 1f)
    {
        var sway = BackpackSway.BoneNames("Ashlands").Select((name, index) =>
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(Spine, false);
            bone.localPosition = new Vector3(index == 0 ? -0.2f : 0.2f, 0f, -0.1f);
            return bone;
        }).ToArray();
        var box = Enumerable.Range(0, 8).Select(corner => new Vector3((corner & 1) == 0 ? -0.2f : 0.2f, (corner & 2) == 0 ? 1.2f : 1.7f, (corner & 4) == 0 ? -0.35f : -0.15f));
        var items = new[] { new Vector3(-0.2f, 1.25f, -0.1f), new Vector3(0.2f, 1.25f, -0.1f) };
        return Skin(Worn, "ashlands_backpack", Bones.Concat(sway).ToArray(), box.Concat(items).ToArray(),
            Enumerable.Repeat(1, 8).Concat(new[] { 53, 54 }).ToArray(), swayWeight);
    }

    // The player's equipment with the given number of registered cloth colliders.
    public VisEquipment Equipment(int colliders)
    {
        var equipment = Player.AddComponent<VisEquipment>();
        equipment.m_playerComponent = Player.AddComponent<Player>();
        for (var index = 0; index < colliders; index++) equipment.m_clothColliders.Add(new GameObject("ClothCollider" + index).AddComponent<MagicaCapsuleCollider>());
        return equipment;
    }
}
