/*
 * Starts a GameServer for each test and joins Net clients built by Example.BuildClient to it,
 * running PlayerLoop frames until a condition holds. The tests expect three things: logging in
 * renames the local player and hands it to the Octree; a second client appears under the first Net
 * as a copy with its controls off, follows MOVEs and leaves on logout; and a MOVE for an unknown
 * player spawns nothing.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using SmashDome;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;
using Xunit;

// Clients joined as the example joins them, against the game server stand-in.
public class NetTests : IDisposable
{
    readonly int port = new GameServer(0).port;

    // Quitting logs every client out and empties the scene for the next test.
    public void Dispose() => PlayerLoop.Quit();

    // Runs frames until done, doing each first, for at most five seconds.
    static void RunUntil(Func<bool> done, Action each = null)
    {
        // The condition is checked before each frame; after five seconds the loop just stops and
        // the asserts decide.
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < 5; Thread.Sleep(10))
        {
            each?.Invoke();
            PlayerLoop.Frame();
        }
    }

    /// <summary>
    /// The first child of Net's transform is taken as another player's copy; gives null when there
    /// is none.
    /// </summary>
    static GameObject Copy(Net net)
    {
        foreach (Transform child in net.transform)
        {
            return child.gameObject;
        }
        return null;
    }

    [Fact]
    public void LogInNamesTheLocalPlayerAndHandsItToTheTree()
    {
        Net net = Example.BuildClient("127.0.0.1", port, 1);

        RunUntil(() => net.tree.player != null);

        // The server's first LOGIN gets id 1, as its lastId starts at 0.
        Assert.Equal("NetworkPlayer:1", net.localPlayer.name);
        Assert.Same(net.localPlayer, net.tree.player);
    }

    [Fact]
    public void SecondPlayerIsSpawnedMovedAndRemoved()
    {
        Net pc = Example.BuildClient("127.0.0.1", port, 1);
        // The PC client logs in first, so the VR client gets id 2.
        RunUntil(() => pc.tree.player != null);
        Net vr = Example.BuildClient("127.0.0.1", port, 2);
        float time = 0;
        RunUntil(() => Copy(pc) != null, () => Example.Move(vr, time += 0.01f));

        GameObject copy = Copy(pc);
        Assert.Equal("NetworkPlayer:2", copy.name);
        Assert.False(copy.GetComponent<CharacterController>().enabled);
        Assert.False(copy.GetComponent<FirstPersonController>().enabled);
        Assert.False(copy.GetComponent<AudioSource>().enabled);
        Assert.False(copy.GetComponentInChildren<Camera>().enabled);

        // The VR client stops at one pose; its last MOVE brings the copy there, hands turned with it.
        Example.Move(vr, 2);
        RunUntil(() => copy.transform.position == new Vector3(2, 0, 2));
        var pose = copy.GetComponent<PlayerVR>();
        // Time 2 turns the body 45 * 2 = 90 degrees about y, so the hands built at +90 and -90 end
        // at 180 and 0.
        Assert.True(copy.transform.rotation == Quaternion.Euler(new Vector3(0, 90, 0)));
        Assert.True(pose.lHand.transform.position == new Vector3(-0.3f, 1.2f, 0.3f));
        Assert.True(pose.rHand.transform.position == new Vector3(0.3f, 1.2f, 0.3f));
        Assert.True(pose.lHand.transform.rotation == Quaternion.Euler(new Vector3(0, 180, 0)));
        Assert.True(pose.rHand.transform.rotation == Quaternion.identity);

        Quaternion turned = Quaternion.Euler(new Vector3(0, 30, 0));
        // Rotate is called directly, not through the server, and the copy should keep its
        // position.
        pc.Rotate(new Message(4, 2, turned.x, turned.y, turned.z, turned.w));
        PlayerLoop.Frame();
        Assert.True(copy.transform.rotation == turned);
        Assert.True(copy.transform.position == new Vector3(2, 0, 2));

        // The VR client quits alone.
        typeof(Net).GetMethod("OnApplicationQuit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vr, null);
        UnityEngine.Object.Destroy(vr.gameObject);
        RunUntil(() => Copy(pc) == null);
        Assert.Null(Copy(pc));
    }

    [Fact]
    public void MoveForAnIdNeverSpawnedIsDropped()
    {
        Net net = Example.BuildClient("127.0.0.1", port, 1);

        net.Move(new Message(4, 9, 1, 2, 3));

        Assert.Null(Copy(net));
    }
}
