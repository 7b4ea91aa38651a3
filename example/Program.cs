// The start: plays the engine's part. It builds the scene as a Unity scene would hold it, runs its
// frames for the given seconds while moving the local player as a player's input would, quits, and
// prints what the scene holds, the copies of the other players among it.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using SmashDome;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;

public static class Example
{
    static void Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.WriteLine("usage: dotnet run --project example -- HOST PORT PLAYERTYPE SECONDS (PLAYERTYPE 1 = PC, 2 = VR)");
            return;
        }
        MeshRenderer[] targets = BuildTargets();
        Net net = BuildClient(args[0], int.Parse(args[1]), int.Parse(args[2]));
        double seconds = double.Parse(args[3], CultureInfo.InvariantCulture);
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(20))
        {
            Move(net, (float)clock.Elapsed.TotalSeconds);
            PlayerLoop.Frame();
        }
        PlayerLoop.Quit();
        // Lets the reader thread end, and print so, before the summary.
        Thread.Sleep(200);

        Console.WriteLine("local player: " + net.localPlayer.name);
        Console.WriteLine("tree.player: " + net.tree.player?.name);
        foreach (Transform copy in net.transform)
        {
            var pose = copy.GetComponent<PlayerVR>();
            Console.WriteLine($"{copy.gameObject.name} at {copy.position} turned {copy.eulerAngles}, left hand at {pose.lHand.transform.position} turned {pose.lHand.transform.eulerAngles}, right hand at {pose.rHand.transform.position} turned {pose.rHand.transform.eulerAngles}");
        }
        Console.WriteLine($"targets shown: layer 9 in view {targets[0].enabled}, layer 9 behind {targets[1].enabled}, layer 0 in view {targets[2].enabled}");
    }

    // The main camera with its RayCaster, looking along z at a layer-9 target, with another behind it
    // and a layer-0 object in view. Returns their renderers, all disabled.
    public static MeshRenderer[] BuildTargets()
    {
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        // A small screen keeps the log of hits short.
        camera.pixelWidth = 320;
        camera.pixelHeight = 180;
        camera.gameObject.AddComponent<RayCaster>();
        return new[] { Target(9, new Vector3(0, 0, 5)), Target(9, new Vector3(0, 0, -5)), Target(0, new Vector3(-1.5f, 0, 5)) };
    }

    static MeshRenderer Target(int layer, Vector3 position)
    {
        var target = new GameObject("Target") { layer = layer };
        target.transform.position = position;
        var renderer = target.AddComponent<MeshRenderer>();
        renderer.enabled = false;
        return renderer;
    }

    // The local player, the PCPlayer prefab that Net copies for each other player, the Octree, and Net
    // set to the server.
    public static Net BuildClient(string host, int port, int playerType)
    {
        var prefab = new GameObject("PCPlayer");
        var pose = prefab.AddComponent<PlayerVR>();
        pose.lHand = Hand(prefab, "LeftHand", 90);
        pose.rHand = Hand(prefab, "RightHand", -90);
        prefab.AddComponent<CharacterController>();
        prefab.AddComponent<FirstPersonController>();
        prefab.AddComponent<AudioSource>();
        new GameObject("Camera").AddComponent<Camera>().transform.parent = prefab.transform;
        PlayerLoop.Prefab(prefab);

        var net = new GameObject("Net").AddComponent<Net>();
        net.host = host;
        net.port = port;
        net.playerType = playerType;
        net.PCPlayer = prefab;
        net.localPlayer = new GameObject("LocalPlayer");
        net.tree = new GameObject("Octree").AddComponent<Octree>();
        if (playerType == 2)
        {
            net.lHand = Hand(net.localPlayer, "LeftHand", 90);
            net.rHand = Hand(net.localPlayer, "RightHand", -90);
        }
        return net;
    }

    // A hand of the body, turned about y.
    static GameObject Hand(GameObject body, string name, float turn)
    {
        var hand = new GameObject(name);
        hand.transform.parent = body.transform;
        hand.transform.localRotation = Quaternion.Euler(new Vector3(0, turn, 0));
        return hand;
    }

    // The local player walks along x, turning as it goes, and raises its hands.
    public static void Move(Net net, float time)
    {
        net.localPlayer.transform.position = new Vector3(time, 0, 2);
        net.localPlayer.transform.eulerAngles = new Vector3(0, 45 * time, 0);
        if (net.lHand != null)
        {
            net.lHand.transform.localPosition = new Vector3(-0.3f, 1 + 0.1f * time, 0.3f);
            net.rHand.transform.localPosition = new Vector3(0.3f, 1 + 0.1f * time, 0.3f);
        }
    }
}
