// The program's start: does Unity's part for the boot scene. The boot scene holds one object with GameController
// (inspector values at their defaults, m_useAmazonCloud set by --cloud); Unity then runs frames, here 30 a second.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        int frames = 200;
        bool cloud = false;
        uint player = 0;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--cloud") cloud = true;
            else if (args[i] == "--player") player = uint.Parse(args[++i]);
            else frames = int.Parse(args[i]);
        }

        // The device's data folder starts empty; --player N is a device on which player N has logged in before.
        string dataPath = Path.Combine(Path.GetTempPath(), "CommandWarfare");
        if (Directory.Exists(dataPath)) Directory.Delete(dataPath, true);
        Engine.Reset(dataPath);
        if (player != 0) Player.storePlayerID(player);
        SceneManager.sceneLoaded += onSceneLoaded;
        GameObject boot = new GameObject("GameController");
        boot.SetActive(false);
        GameController controller = boot.AddComponent<GameController>();
        boot.AddComponent<Matchmaking>();
        controller.m_useAmazonCloud = cloud;
        boot.SetActive(true);

        // GameController's state machine prints each change of state ("[Game] GameController.StateID -> ...").
        for (int frame = 0; frame < frames; frame++)
        {
            Engine.Frame(1f / 30f);
        }
        return 0;
    }

    // Scenes are not written: the loading screen scene holds the LoadingScreen object, the others are only recorded.
    static void onSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Console.WriteLine("Scene loaded: " + scene.name);
        if (scene.name == "loadingscreen")
        {
            new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
        }
    }
}
