/*
 * Runs single frames with no server and checks three things: PlayerVR moving a body and its child
 * hands to target poses, the main camera's RayCaster enabling only the layer-9 target ahead, and
 * Message.MsgToBytes packing ints and floats. Each test builds in the shared static scene, which
 * Dispose clears.
 */
using System;
using System.Linq;
using SmashDome;
using UnityEngine;
using Xunit;

// The stand-in's scene is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ScriptTests : IDisposable
{
    // Quitting empties the scene for the next test.
    public void Dispose() => PlayerLoop.Quit();

    [Fact]
    public void PlayerVRAppliesTargetPoseToBodyAndHands()
    {
        var body = new GameObject("Body");
        var pose = body.AddComponent<PlayerVR>();
        pose.lHand = new GameObject("LeftHand");
        pose.rHand = new GameObject("RightHand");
        // The asserts are on world poses, and the hands' world pose follows the body as their
        // parent.
        pose.lHand.transform.parent = body.transform;
        pose.rHand.transform.parent = body.transform;
        pose.position = new Vector3(1, 2, 3);
        pose.rotate = Quaternion.Euler(new Vector3(20, 90, 10));
        pose.lHandPos = new Vector3(0.5f, 2, 3);
        pose.lHandRot = Quaternion.Euler(new Vector3(0, -45, 30));
        pose.rHandPos = new Vector3(1.5f, 2, 3);
        pose.rHandRot = Quaternion.Euler(new Vector3(80, 0, 0));

        PlayerLoop.Frame();

        Assert.True(body.transform.position == pose.position);
        Assert.True(body.transform.rotation == pose.rotate);
        Assert.True(pose.lHand.transform.position == pose.lHandPos);
        Assert.True(pose.lHand.transform.rotation == pose.lHandRot);
        Assert.True(pose.rHand.transform.position == pose.rHandPos);
        Assert.True(pose.rHand.transform.rotation == pose.rHandRot);
    }

    [Fact]
    public void RayCasterShowsOnlyTheLayer9TargetInView()
    {
        MeshRenderer[] targets = Example.BuildTargets();

        // The camera sits at the origin looking along z, target 1 is behind it at z = -5, and
        // target 2 is on layer 0.
        PlayerLoop.Frame();

        Assert.True(targets[0].enabled);
        Assert.False(targets[1].enabled);
        Assert.False(targets[2].enabled);
    }

    [Fact]
    public void MsgToBytesPacksThreeIntsAndEighteenFloatsInWrittenOrder()
    {
        var msg = new Message(4, 7, 2, 1, 2, 3, 0.1f, 0.2f, 0.3f, 0.9f, 4, 5, 6, 0.4f, 0.5f, 0.6f, 0.7f, 7, 8, 9, 0.11f, 0.12f, 0.13f, 0.14f);

        byte[] bytes = msg.MsgToBytes();

        // 3 ints and 18 floats at 4 bytes each give 12 + 72 = 84 bytes.
        Assert.Equal(84, bytes.Length);
        Assert.Equal(new[] { 4, 7, 2 }, new[] { 0, 4, 8 }.Select(i => BitConverter.ToInt32(bytes, i)));
        // The nine vector values come first, then the first three parts of each four-part group;
        // 0.9, 0.7 and 0.14 are not written.
        float[] floats = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.11f, 0.12f, 0.13f };
        Assert.Equal(floats, Enumerable.Range(0, 18).Select(i => BitConverter.ToSingle(bytes, 12 + 4 * i)));
    }
}
