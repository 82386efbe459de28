// The program's start: does Unity's part for the boot scene. The boot scene holds one object with GameController
// (inspector values at their defaults, m_useAmazonCloud set by --cloud); Unity then runs frames, here 30 a second.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        int frames = 200;
        bool cloud = false;
        foreach (string arg in args)
        {
            if (arg == "--cloud") cloud = true;
            else frames = int.Parse(arg);
        }

        Engine.Reset(Path.Combine(Path.GetTempPath(), "CommandWarfare"));
        GameObject boot = new GameObject("GameController");
        boot.SetActive(false);
        GameController controller = boot.AddComponent<GameController>();
        controller.m_useAmazonCloud = cloud;
        boot.SetActive(true);

        GameController.StateID shown = GameController.StateID.None;
        Console.WriteLine("GameController state: " + shown);
        for (int frame = 0; frame < frames; frame++)
        {
            Engine.Frame(1f / 30f);
            if (controller.state != shown)
            {
                shown = controller.state;
                Console.WriteLine("GameController state: " + shown);
            }
        }
        return 0;
    }
}
