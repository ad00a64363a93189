using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The frame loop and HOME belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The real Launcher, built as the player builds it, against the Cloud Build stand-in serving a temporary folder.
public class LauncherTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly string builds;
    private readonly string gameFolder;
    private readonly int port = FreePort();
    private readonly WebApplication server;
    private Launcher launcher;

    public LauncherTests()
    {
        builds = Directory.CreateDirectory(Path.Combine(root, "builds", "linux-release")).FullName;
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
        // Documents is created but Web3Warriors is not, so the game counts as missing until a test
        // creates that folder.
        gameFolder = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "home", "Documents")).FullName, "Web3Warriors");
        server = CloudBuildServer.Create(Path.Combine(root, "builds"), port);
        server.Start();
    }

    public void Dispose()
    {
        server.StopAsync().Wait();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port; it is read back and released,
    /// so the server can take it, or, when nothing binds it, a connection to it is refused.
    /// </summary>
    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void StartLauncher(string apiUrl = null)
    {
        GameObject button = new GameObject("LaunchButton");
        button.AddComponent<Text>();
        // The new Launcher's Start runs on the next RunFrame, because AddComponent only queues it;
        // each call builds a whole new set of objects.
        launcher = new GameObject("Launcher").AddComponent<Launcher>();
        launcher.DebugText = new GameObject("DebugText").AddComponent<Text>();
        launcher.ProgressSlider = new GameObject("ProgressSlider").AddComponent<Slider>();
        launcher.LaunchButton = button.AddComponent<Button>();
        launcher.CloudBuildApiUrl = apiUrl ?? $"http://localhost:{port}/api/v1";
    }

    // Runs frames until the text starts with the expected one and stays for some frames, or a deadline passes.
    private List<string> RunUntil(string expected)
    {
        List<string> seen = new List<string>();
        Stopwatch clock = Stopwatch.StartNew();
        // settled counts consecutive matching frames and drops back to 0 on any mismatch, so a
        // message seen only briefly is not enough; the loop ends after 10 matching frames in a row
        // or after 20 seconds, and the assert then fails on the text left at the end.
        for (int settled = 0; settled < 10 && clock.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(1))
        {
            Player.RunFrame();
            seen.Add(launcher.DebugText.text);
            settled = launcher.DebugText.text.StartsWith(expected) ? settled + 1 : 0;
        }
        Assert.StartsWith(expected, launcher.DebugText.text);
        return seen;
    }

    private void AssertButton(string label)
    {
        Assert.Equal(label, launcher.LaunchButton.GetComponentInChildren<Text>().text);
        Assert.True(launcher.LaunchButton.interactable);
    }

    private void Click()
    {
        launcher.LaunchButton.onClick.Invoke();
    }

    // A build's zip: the Linux executable, a script that writes its arguments to a file, and the build's number.
    private void AddZip(int build)
    {
        using (ZipArchive zip = ZipFile.Open(Path.Combine(builds, $"{build}.zip"), ZipArchiveMode.Create))
        {
            ZipArchiveEntry executable = zip.CreateEntry("web3-warriors-linux.x86_64");
            // Unix permissions sit in the high 16 bits of a zip entry's external attributes: octal
            // 755 is 493, shifted left 16, which marks the entry as executable.
            executable.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
            using (StreamWriter writer = new StreamWriter(executable.Open()))
            {
                // echo ends its output with a newline, which is why the launch check expects
                // "--launched-from-launcher\n".
                writer.Write($"#!/bin/sh\necho \"$@\" > {root}/arguments.txt\n");
            }
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("build.txt").Open()))
            {
                writer.Write(build);
            }
        }
    }

    [Fact]
    public void InstallsTheLatestSuccessfulBuildThenLaunchesIt()
    {
        AddZip(1);
        AddZip(2);
        // Build 3 has the highest number but failed, so build 2 is the one expected in version.txt
        // and build.txt.
        File.WriteAllText(Path.Combine(builds, "3.failure"), "");
        StartLauncher();
        RunUntil("Game not found. Install required.");
        AssertButton("INSTALL");

        Click();
        List<string> seen = RunUntil("Update installed successfully.");
        AssertButton("LAUNCH");
        Assert.Contains(seen, text => text.StartsWith("Downloading update... "));
        Assert.Equal(1, launcher.ProgressSlider.value);
        Assert.Equal("2", File.ReadAllText(Path.Combine(gameFolder, "version.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(gameFolder, "build.txt")));

        bool quit = false;
        Action onQuit = () => quit = true;
        Application.quitting += onQuit;
        // Clicking LAUNCH must raise Application.quitting; the handler is removed again because
        // the event is static and outlives the test.
        Click();
        Application.quitting -= onQuit;
        Assert.True(quit);
        string arguments = Path.Combine(root, "arguments.txt");
        // The launched script runs in its own process, so the file is polled for up to 10 seconds
        // until it exists and is non-empty.
        for (Stopwatch clock = Stopwatch.StartNew(); !(File.Exists(arguments) && new FileInfo(arguments).Length > 0) && clock.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(10))
        {
        }
        Assert.Equal("--launched-from-launcher\n", File.ReadAllText(arguments));
    }

    [Fact]
    public void ComparesTheInstalledVersionWithTheLatestBuild()
    {
        AddZip(2);
        Directory.CreateDirectory(gameFolder);
        File.WriteAllText(Path.Combine(gameFolder, "web3-warriors-linux.x86_64"), "");
        File.WriteAllText(Path.Combine(gameFolder, "version.txt"), "2");
        StartLauncher();
        RunUntil("Game is up to date.");
        AssertButton("LAUNCH");

        // Build 4 is now listed above the installed 2, so a second launcher is expected to offer
        // an update.
        AddZip(4);
        StartLauncher();
        RunUntil("Update available.");
        AssertButton("UPDATE");
    }

    [Fact]
    public void ShowsWhyItCannotCheck()
    {
        StartLauncher();
        RunUntil("No builds found for the current platform.");

        // Nothing listens on this newly freed port, so the request fails with a connection error.
        StartLauncher($"http://localhost:{FreePort()}/api/v1");
        RunUntil("Error fetching version information: Connection refused");
    }

    [Fact]
    public void ShowsWhyItCannotInstallAndRetries()
    {
        AddZip(1);
        AddZip(2);
        StartLauncher();
        RunUntil("Game not found. Install required.");
        File.Delete(Path.Combine(builds, "2.zip"));
        Click();
        RunUntil("Error downloading zip file: HTTP/1.1 404 Not Found");
        AssertButton("RETRY");

        Click();
        RunUntil("Game not found. Install required.");
        // With 2.zip gone, build 1 is the latest success, and its zip is now plain text, so
        // extraction fails.
        File.WriteAllText(Path.Combine(builds, "1.zip"), "no zip");
        Click();
        RunUntil("Error extracting zip file: ");
        AssertButton("RETRY");

        // An empty 5.success file is listed as a successful build 5, but only .zip files get a
        // download_primary link, so build 5 has none.
        File.WriteAllText(Path.Combine(builds, "5.success"), "");
        Click();
        RunUntil("Game not found. Install required.");
        Click();
        RunUntil("No download_primary URL found for the current platform.");
    }
}
