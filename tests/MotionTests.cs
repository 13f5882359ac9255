/*
 * Exercises the backpack motion code on a built rig: the sway spring against a reference
 * integration, sway stepping and its resets, sway bone binding, the cape pin mask, the pack
 * colliders and the cape cloth's build, reset and bone restore. Time is driven by hand at 60 Hz
 * through Step or Frame.Step.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using MagicaCloth2;
using UnityEngine;
using Xunit;

namespace GalriLin.Tests;

public sealed class MotionTests : Host
{
    private const float Frame60 = 1f / 60f;

    // The damped spring x'' = drive - k x - c x', integrated in small RK4 steps.
    private static (double, double) Integrated(double x, double v, double drive, double k, double c, double time)
    {
        const int steps = 2000;
        var h = time / steps;
        double Acceleration(double position, double velocity) => drive - k * position - c * velocity;
        for (var step = 0; step < steps; step++)
        {
            double a1 = Acceleration(x, v), v1 = v;
            double a2 = Acceleration(x + h / 2 * v1, v + h / 2 * a1), v2 = v + h / 2 * a1;
            double a3 = Acceleration(x + h / 2 * v2, v + h / 2 * a2), v3 = v + h / 2 * a2;
            double a4 = Acceleration(x + h * v3, v + h * a3), v4 = v + h * a3;
            x += h / 6 * (v1 + 2 * v2 + 2 * v3 + v4);
            v += h / 6 * (a1 + 2 * a2 + 2 * a3 + a4);
        }
        return (x, v);
    }

    [Fact]
    public void SpringStepsExactlyWhetherUnderOverOrCriticallyDampedThenClampsAndSnaps()
    {
        // The three cases cover each damping regime: c² = 9 is below 4k = 60 (underdamped), 100 is
        // above 4 (overdamped), and 16 equals 16 (critical).
        foreach (var (stiffness, damping, drive) in new[] { (15f, 3f, 0.5f), (1f, 10f, 0f), (4f, 4f, -0.2f) })
        {
            float angle = 0.1f, velocity = 0.3f;
            // With limits of ±90 degrees no clamp applies, so one 0.2 s call must match the
            // 2000-substep reference to 1e-4.
            BackpackSway.Spring(ref angle, ref velocity, drive, stiffness, damping, 0.2f, -90f, 90f);
            var (x, v) = Integrated(0.1, 0.3, drive, stiffness, damping, 0.2);
            Assert.Equal(x, angle, 1e-4);
            Assert.Equal(v, velocity, 1e-4);
        }

        // The angle starts at 0.5 rad, past the 10 degree limit of about 0.1745 rad, and is still
        // moving outward, so it is clamped and its velocity zeroed.
        float outward = 0.5f, outwardVelocity = 1f;
        BackpackSway.Spring(ref outward, ref outwardVelocity, 0f, 15f, 3f, 0.01f, -10f, 10f);
        Assert.Equal((10f * Mathf.Deg2Rad, 0f), (outward, outwardVelocity));
        // When the velocity points back toward the centre, the clamp still sets the angle but
        // keeps the inward velocity.
        float returning = 0.5f, returningVelocity = -2f;
        BackpackSway.Spring(ref returning, ref returningVelocity, 0f, 15f, 3f, 0.01f, -10f, 10f);
        Assert.Equal(10f * Mathf.Deg2Rad, returning);
        Assert.True(returningVelocity < -1f);

        // A tiny angle and velocity snap to exact zero after one frame instead of decaying
        // forever.
        float resting = 0.001f, restingVelocity = 0.001f;
        BackpackSway.Spring(ref resting, ref restingVelocity, 0f, 15f, 3f, Frame60, -10f, 10f);
        Assert.Equal((0f, 0f), (resting, restingVelocity));
    }

    [Fact]
    public void StepSwingsWithinLimitsAndRestsAfterAJumpATurnALongFrameOrWithSwayOff()
    {
        var rig = new Rig();
        var body = rig.Body();
        rig.Worn.gameObject.AddComponent<BackpackSway>().Initialize(body, "Ashlands");
        var sway = rig.Worn.GetComponent<BackpackSway>();
        // Slot 53 is the first slot past the body's own 53 bones, where the sway bones sit.
        var lantern = body.bones[53];
        var speed = 0f;
        // Accelerates the player at 20 units/s² for 20 frames, reaching about 6.7 units/s, then
        // returns the bone's angle from rest. Speed is never reset, so each later call starts
        // faster.
        float Swing()
        {
            for (var frame = 0; frame < 20; frame++)
            {
                speed += 20f * Frame60;
                rig.Player.transform.position += Vector3.right * (speed * Frame60);
                sway.Step(Frame60);
            }
            return Quaternion.Angle(Quaternion.identity, lantern.localRotation);
        }
        float Rest() => Quaternion.Angle(Quaternion.identity, lantern.localRotation);

        var swung = Swing();
        Assert.InRange(swung, 1f, 15.01f);
        // A 3-unit jump within one frame puts the bone back at rest; so do the sudden 120 degree
        // turn and the 0.3 s frame below.
        rig.Player.transform.position += new Vector3(3f, 0f, 0f);
        sway.Step(Frame60);
        Assert.Equal(0f, Rest(), 3);

        Assert.True(Swing() > 1f);
        rig.Player.transform.rotation = Quaternion.AngleAxis(120f, Vector3.up);
        sway.Step(Frame60);
        Assert.Equal(0f, Rest(), 3);

        Assert.True(Swing() > 1f);
        sway.Step(0.3f);
        Assert.Equal(0f, Rest(), 3);

        // With sway off, even the accelerating run leaves the bone at rest.
        BackpackSway.EnableSway = false;
        Assert.Equal(0f, Swing(), 3);
    }

    [Fact]
    public void InitializeRefusesAWrongBodyAndEnsureBindingRestoresTheSwayBones()
    {
        var rig = new Rig();
        var sway = rig.Worn.gameObject.AddComponent<BackpackSway>();
        // A body holding only the rig's own bones lacks the 55 slots that sway needs.
        Assert.Equal("Sway needs a 55-slot body.", Assert.Throws<InvalidOperationException>(() =>
            sway.Initialize(Rig.Skin(rig.Worn, "short", rig.Bones, [Vector3.zero], [1]), "Ashlands")).Message);
        Assert.Equal("Sway item has no rigid moving vertices.", Assert.Throws<InvalidOperationException>(() => sway.Initialize(rig.Body(0.5f), "Ashlands")).Message);

        var body = rig.Body();
        sway.Initialize(body, "Ashlands");
        // Drops the two sway slots. EnsureBinding must append the bones named by BoneNames under
        // the spine again and leave the first 53 untouched.
        body.bones = body.bones.Take(53).ToArray();
        sway.EnsureBinding();

        Assert.Equal(rig.Bones, body.bones.Take(53));
        Assert.Equal(BackpackSway.BoneNames("Ashlands"), body.bones.Skip(53).Select(bone => bone.name));
        Assert.All(body.bones.Skip(53), bone => Assert.Same(rig.Spine, bone.parent));
    }

    private static Mesh Mask(params float[] pins) =>
        new() { vertices = pins.Select(_ => Vector3.zero).ToArray(), uv2 = pins.Select(pin => new Vector2(pin, 0f)).ToArray() };

    [Fact]
    public void CapeMaskPinsOnesAndRefusesMalformedOrUniformMasks()
    {
        Assert.Equal([true, false], BackpackCapeCloth.Attributes(Mask(1f, 0f)).Select(attribute => attribute.IsFixed()));
        // Each of these is refused: a value that is neither 0 nor 1, every vertex pinned, no
        // vertex pinned, and a mesh with no uv2.
        foreach (var mesh in new[] { Mask(1f, 0.5f), Mask(1f, 1f), Mask(0f, 0f), new Mesh { vertices = [Vector3.zero] } })
            Assert.Throws<InvalidOperationException>(() => BackpackCapeCloth.Attributes(mesh));
    }

    [Fact]
    public void PackCollidersSurroundTheSpineRigidVerticesAndNeedTheBoundBody()
    {
        var rig = new Rig();
        var body = rig.Body();

        var colliders = BackpackCapeColliders.Create(body, out var host);

        Assert.Same(rig.Spine, host.transform.parent);
        Assert.Equal(["LeftFace0", "LeftFace1", "LeftFace2", "RightFace0", "RightFace1", "RightFace2", "TopCoverEdge", "TopCoverCorner", "BottomRoll"],
            colliders.Select(collider => collider.name));
        Assert.All(colliders, collider => Assert.Same(host.transform, collider.transform.parent));
        // The pack box spans x -0.2..0.2, y -0.2..0.3 and z -0.35..-0.15 around Spine2.
        Assert.True((colliders[0].center - new Vector3(-0.12f, 0.05f, -0.322f)).magnitude < 1e-4f);
        // BottomRoll sits centred in x, at the middle of the box depth (z -0.25) and 0.05 above
        // the box bottom.
        Assert.True((colliders[8].center - new Vector3(0f, -0.15f, -0.25f)).magnitude < 1e-4f);

        Assert.Contains("55-slot", Assert.Throws<InvalidOperationException>(() => BackpackCapeColliders.Create(Rig.Skin(rig.Worn, "short", rig.Bones, [Vector3.zero], [1]), out _)).Message);
        // Renaming the spine bone shows that the anchors are looked up by bone name.
        rig.Spine.name = "Chest";
        Assert.Contains("anchors are missing", Assert.Throws<InvalidOperationException>(() => BackpackCapeColliders.Create(body, out _)).Message);
    }

    [Fact]
    public void CapeClothWaitsForEquipmentLatchesFailuresResetsOnATeleportAndRestoresCapturedBones()
    {
        _ = new BackpackVisuals(new ManualLogSource("GalriLin"));
        var rig = new Rig();
        var body = rig.Body();
        var cape = Rig.Skin(rig.Worn, "deepnorth_cape", rig.Bones, [Vector3.zero, Vector3.right, Vector3.down, Vector3.up], [1, 1, 1, 1]);
        // The first two vertices are pinned and the last two move, the smallest mix that
        // Attributes accepts.
        cape.sharedMesh.uv2 = [new Vector2(1f, 0f), new Vector2(1f, 0f), Vector2.zero, Vector2.zero];
        var cloth = rig.Worn.gameObject.AddComponent<BackpackCapeCloth>();
        cloth.Initialize(cape, body);
        // No equipment exists yet, so after a frame the request has built nothing.
        cloth.RequestBuild();
        Frame.Step(Frame60);
        Assert.Null(rig.Worn.Find("GartatixCapeCloth"));

        // Six colliders fall short of the seven required, and the failure is logged.
        var equipment = rig.Equipment(6);
        Frame.Step(Frame60);
        Assert.Contains("Cape needs the seven registered player cloth colliders.", Log);
        // Adding the seventh is not enough: the failure stays latched until a fresh RequestBuild.
        equipment.m_clothColliders.Add(new GameObject("ClothCollider6").AddComponent<MagicaCapsuleCollider>());
        Frame.Step(Frame60);
        Assert.Null(rig.Worn.Find("GartatixCapeCloth"));

        cloth.RequestBuild();
        Frame.Step(Frame60);
        var magica = rig.Worn.Find("GartatixCapeCloth").GetComponent<MagicaCloth>();
        Assert.True(magica.IsValid());
        var colliders = magica.SerializeData.colliderCollisionConstraint.colliderList;
        // The collider list holds the seven player colliders followed by the nine pack colliders,
        // 16 in all.
        Assert.Equal(equipment.m_clothColliders.Concat(rig.Spine.Find("GartatixPackColliders").GetComponentsInChildren<ColliderComponent>(true)), colliders);
        Assert.Equal(16, colliders.Count);
        Frame.Step(Frame60);
        // A 1-unit move per frame counts as ordinary motion, while the 3-unit move below resets
        // the cloth once.
        rig.Player.transform.position += new Vector3(1f, 0f, 0f);
        Frame.Step(Frame60);
        Assert.Equal(0, magica.ResetCount);
        rig.Player.transform.position += new Vector3(3f, 0f, 0f);
        Frame.Step(Frame60);
        Assert.Equal(1, magica.ResetCount);

        // Bones captured on disable are put back even after the built skeleton returned and then
        // changed again.
        var captured = rig.Bones.Select(bone => new GameObject(bone.name).transform).ToArray();
        cape.bones = captured;
        cloth.enabled = false;
        cape.bones = rig.Bones;
        cloth.enabled = true;
        // Bones that differ from the built ones make NeedsRebind true. PrepareMeshChange then
        // restores the captured bones and removes the cloth object.
        cape.bones = rig.Bones.Reverse().ToArray();
        Assert.True(cloth.NeedsRebind());
        Assert.True(cloth.PrepareMeshChange());
        Assert.Equal(captured, cape.bones);
        Assert.Null(rig.Worn.Find("GartatixCapeCloth"));
        Assert.False(cloth.NeedsRebind());

        BackpackCapeCloth.EnableCapeCloth = false;
        cloth.RequestBuild();
        Frame.Step(Frame60);
        Assert.Null(rig.Worn.Find("GartatixCapeCloth"));
    }
}
