// Plays the Unity player's part for the launcher: builds its scene, runs the frames, shows the screen
// on the console and clicks the button when Enter is pressed.
// Usage: dotnet run --project example -- [CloudBuildApiUrl]
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

GameObject buttonObject = new GameObject("LaunchButton");
Text label = buttonObject.AddComponent<Text>();
Launcher launcher = new GameObject("Launcher").AddComponent<Launcher>();
launcher.DebugText = new GameObject("DebugText").AddComponent<Text>();
launcher.ProgressSlider = new GameObject("ProgressSlider").AddComponent<Slider>();
launcher.LaunchButton = buttonObject.AddComponent<Button>();
if (args.Length > 0)
{
    launcher.CloudBuildApiUrl = args[0];
}

bool quit = false;
Application.quitting += () => quit = true;
Task<string> enter = Task.Run(Console.ReadLine);
string status = null;
string prompt = null;
while (!quit)
{
    Player.RunFrame();
    if (launcher.DebugText.text != status)
    {
        Console.WriteLine(status = launcher.DebugText.text);
        prompt = null;
    }
    string shown = launcher.LaunchButton.interactable ? $"[ {label.text} ] Press Enter: " : null;
    if (shown != prompt && (prompt = shown) != null)
    {
        Console.Write(prompt);
    }
    if (enter.IsCompleted)
    {
        if (enter.Result == null)
        {
            break;
        }
        if (launcher.LaunchButton.interactable)
        {
            launcher.LaunchButton.onClick.Invoke();
        }
        enter = Task.Run(Console.ReadLine);
    }
    Thread.Sleep(16);
}
