/*
 * Runs a game launcher as a Unity component: on start it asks the Unity Cloud Build API for this
 * platform's builds, picks the highest successful build number and compares it with the version
 * recorded in the local game folder. The one button is rewired at each stage through UpdateButton,
 * so it reads INSTALL, UPDATE, LAUNCH or RETRY and carries the matching action. An install
 * downloads the build zip to the temporary cache, extracts it on a worker thread, copies the files
 * into the game folder and writes the build number to version.txt. LAUNCH starts the game
 * executable and quits the launcher.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// Lets JsonUtility parse the API's top-level JSON array, which it cannot read directly;
/// CheckForUpdates wraps the response text as the value of a builds key.
/// </summary>
[Serializable]
public class BuildList
{
    public BuildInfo[] builds;
}

/// <summary>
/// JsonUtility fills public fields by exact key name, so these names must match the response keys.
/// </summary>
[Serializable]
public class BuildInfo
{
    /// <summary>
    /// Build number; the highest one wins and its decimal text is what gets written to and compared
    /// with version.txt.
    /// </summary>
    public int build;
    public string buildStatus;
    public BuildLinks links;

    public override string ToString()
    {
        return $"Build {build} ({buildStatus})";
    }
}

[Serializable]
public class BuildLinks
{
    /// <summary>
    /// Keeps the snake-case name so it matches the response key.
    /// </summary>
    public DownloadPrimary download_primary;
}

[Serializable]
public class DownloadPrimary
{
    public string href;
}

public class Launcher : MonoBehaviour
{
    public Text DebugText;
    public Slider ProgressSlider;
    public Button LaunchButton;
    public string CloudBuildApiUrl = "https://build-api.cloud.unity3d.com/api/v1";

    private const string API_KEY = "YOUR_API_KEY";
    private const string PROJECT_ID = "YOUR_PROJECT_ID";
    private const string ORG_ID = "YOUR_ORG_ID";

    /// <summary>
    /// Written by the extraction thread when ZipFile throws and read by the coroutines afterwards;
    /// null means the last extraction succeeded.
    /// </summary>
    private string extractionError;

    // Cloud Build v1 - buildtarget id
    private string BuildTargetID
    {
        get
        {
            // Editor and player on the same OS share one target id; any other platform yields
            // null, which leaves an empty segment in the request URL.
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "windows-release";
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return "mac-release";
                case RuntimePlatform.LinuxEditor:
                case RuntimePlatform.LinuxPlayer:
                    return "linux-release";
                default:
                    return null;
            }
        }
    }

    void Start()
    {
        Initialize();
    }

    /// <summary>
    /// Entry point and the RETRY action: StopAllCoroutines halts any check or download still
    /// running, so a restart does not run alongside it, and the button stays disabled until
    /// CheckForUpdates enables it.
    /// </summary>
    private void Initialize()
    {
        LaunchButton.interactable = false;
        StopAllCoroutines();

        UpdateButton("LAUNCH", () => Initialize(), false);

        DebugText.text = "Starting game launcher...";

        string gameExecutablePath = GetGameExecutablePath();
        // A missing executable only changes the wording CheckForUpdates shows (INSTALL instead of
        // UPDATE); both paths run the same check.
        if (gameExecutablePath == null || !File.Exists(gameExecutablePath))
        {
            StartCoroutine(CheckForUpdates(true));
            return;
        }

        StartCoroutine(CheckForUpdates());
    }

    private IEnumerator CheckForUpdates(bool downloadIfNotFound = false)
    {
        DebugText.text = "Checking for updates...";
        string cloudBuildEndpoint = $"{CloudBuildApiUrl}/orgs/{ORG_ID}/projects/{PROJECT_ID}/buildtargets/{BuildTargetID}/builds";
        using (UnityWebRequest request = UnityWebRequest.Get(cloudBuildEndpoint))
        {
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Basic " + API_KEY);

            // Suspends the coroutine until the response arrives, so the UI keeps updating
            // meanwhile.
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                string jsonResponse = request.downloadHandler.text;
                // For example a response of [{...},{...}] becomes {"builds": [{...},{...}]}.
                var buildList = JsonUtility.FromJson<BuildList>("{\"builds\": " + jsonResponse + "}");

                foreach (var build in buildList.builds)
                {
                    Debug.Log(build.ToString());
                }

                buildList.builds = buildList.builds.Where(build => build.buildStatus == "success").ToArray();
                if (buildList.builds.Length > 0)
                {
                    // Keeps the larger build number at each step: builds 12, 15, 9 give 15. On
                    // equal numbers build1 > build2 is false, so the later entry is kept.
                    BuildInfo latestBuild = buildList.builds.Aggregate((build1, build2) => build1.build > build2.build ? build1 : build2);
                    string installedVersion = GetInstalledGameVersion();

                    // Up to date needs both an existing executable and an exact text match;
                    // version.txt holding "15" matches build 15, but "15" followed by a newline
                    // would not and would offer an update.
                    if (!string.IsNullOrEmpty(GetGameExecutablePath()) && installedVersion == latestBuild.build.ToString())
                    {
                        ProgressSlider.value = 1;
                        UpdateButton("LAUNCH", () => LaunchGame(), true);
                        DebugText.text = "Game is up to date.";
                    }
                    else
                    {
                        UpdateButton(downloadIfNotFound ? "INSTALL" : "UPDATE", () => UpdateGame(latestBuild), true);
                        DebugText.text = downloadIfNotFound ? "Game not found. Install required." : "Update available.";
                    }
                }
                else
                {
                    DebugText.text = "No builds found for the current platform.";
                }
            }
            else
            {
                DebugText.text = "Error fetching version information: " + request.error;
            }
        }
    }

    public void UpdateGame(BuildInfo latestBuild)
    {
        LaunchButton.interactable = false;
        StartCoroutine(DownloadAndInstallUpdate(latestBuild));
    }

    /// <summary>
    /// Download stage; on success it hands off to ExtractAndInstallUpdate, on failure it offers
    /// RETRY, which restarts from Initialize.
    /// </summary>
    private IEnumerator DownloadAndInstallUpdate(BuildInfo latestBuild)
    {
        string downloadUrl = latestBuild.links.download_primary?.href;
        if (downloadUrl == null)
        {
            DebugText.text = "No download_primary URL found for the current platform.";
            yield break;
        }

        using (UnityWebRequest request = UnityWebRequest.Get(downloadUrl))
        {
            string zipPath = Path.Combine(Application.temporaryCachePath, "web3WarriorsUpdate.zip");
            // Streams the body straight to the zip file instead of holding it in memory.
            request.downloadHandler = new DownloadHandlerFile(zipPath);
            // Zero means no timeout, so a large download is not aborted partway.
            request.timeout = 0;

            // Not yielded, so the loop below can poll progress once per frame.
            request.SendWebRequest();

            while (!request.isDone)
            {
                // Progress runs from 0 to 1: 0.4567 shows as 45.67% and sets the slider to 0.4567.
                DebugText.text = $"Downloading update... {request.downloadProgress * 100:0.00}%";
                ProgressSlider.value = request.downloadProgress;
                yield return null;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                DebugText.text = "Zip file downloaded. Starting extraction.";
                StartCoroutine(ExtractAndInstallUpdate(zipPath, latestBuild));
            }
            else
            {
                DebugText.text = "Error downloading zip file: " + request.error;
                UpdateButton("RETRY", () => Initialize(), true);
            }
        }
    }

    /// <summary>
    /// Runs after a successful download: extract, copy over the game folder, record the version,
    /// then read it back to confirm.
    /// </summary>
    private IEnumerator ExtractAndInstallUpdate(string zipPath, BuildInfo latestBuild)
    {
        DebugText.text = "Extracting update files...";
        string gameFolderPath = GetGameFolderPath();
        string extractionPath = Path.Combine(Application.temporaryCachePath, "web3WarriorsExtractedUpdate");

        // ZipFile.ExtractToDirectory throws when a target file already exists, so leftovers from
        // an earlier run are removed first.
        if (Directory.Exists(extractionPath))
        {
            Directory.Delete(extractionPath, true);
        }

        // Waits for the nested coroutine to finish; ExtractZipFile has already shown the error and
        // set up RETRY, so this only has to stop.
        yield return StartCoroutine(ExtractZipFile(zipPath, extractionPath));
        if (extractionError != null)
        {
            yield break;
        }

        try
        {
            // Overwrites files with the same names but leaves files in the game folder that the
            // archive does not contain.
            DirectoryCopy(extractionPath, gameFolderPath, true);
        }
        catch (Exception error)
        {
            DebugText.text = "Error copying extracted files: " + error.Message;
            LaunchButton.onClick.RemoveAllListeners();
            LaunchButton.onClick.AddListener(() => Initialize());
            LaunchButton.GetComponentInChildren<Text>().text = "RETRY";
            LaunchButton.interactable = true;
            yield break;
        }

        string updatedVersion = latestBuild.build.ToString();
        File.WriteAllText(Path.Combine(GetVersionFolderPath(), "version.txt"), updatedVersion);

        // Reading the file back confirms the write landed where the version check will look next
        // time.
        if (GetInstalledGameVersion() == updatedVersion)
        {
            UpdateButton("LAUNCH", () => LaunchGame(), true);
            DebugText.text = "Update installed successfully.";
        }
        else
        {
            UpdateButton("RETRY", () => Initialize(), true);
            DebugText.text = "Update installation failed.";
        }
    }

    /// <summary>
    /// Extraction runs on a separate thread so the frame loop does not stall; the coroutine polls
    /// IsAlive each frame and the thread reports failure through extractionError, since an
    /// exception cannot cross into the coroutine.
    /// </summary>
    private IEnumerator ExtractZipFile(string zipPath, string extractionPath)
    {
        // Cleared first so an error from an earlier run does not stop this one.
        extractionError = null;
        Thread extractionThread = new Thread(() =>
        {
            try
            {
                ZipFile.ExtractToDirectory(zipPath, extractionPath);
            }
            catch (Exception error)
            {
                extractionError = error.Message;
            }
        });

        extractionThread.Start();

        while (extractionThread.IsAlive)
        {
            DebugText.text = "Extracting update files...";
            yield return null;
        }

        if (extractionError != null)
        {
            DebugText.text = "Error extracting zip file: " + extractionError;
            LaunchButton.onClick.RemoveAllListeners();
            LaunchButton.onClick.AddListener(() => Initialize());
            LaunchButton.GetComponentInChildren<Text>().text = "RETRY";
            LaunchButton.interactable = true;
        }
    }

    /// <summary>
    /// Resolves the executable again, because it exists only once an install has finished.
    /// </summary>
    public void LaunchGame()
    {
        string executablePath = GetGameExecutablePath();
        DebugText.text = $"Launching game... Executable: {executablePath}";
        if (executablePath == null)
        {
            DebugText.text = "Executable path not found. Cannot launch game.";
            return;
        }

        // On macOS the binary inside the app bundle is marked executable first, so it can be
        // started even if extraction left it without the execute bit.
        if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
        {
            try
            {
                using (Process chmodProcess = new Process())
                {
                    chmodProcess.StartInfo.FileName = "chmod";
                    chmodProcess.StartInfo.Arguments = $"+x \"{executablePath}\"";
                    chmodProcess.StartInfo.UseShellExecute = false;
                    chmodProcess.StartInfo.CreateNoWindow = true;
                    chmodProcess.Start();
                    // Waits so the permission change is done before the process start below.
                    chmodProcess.WaitForExit();
                }
            }
            catch (Exception error)
            {
                DebugText.text = "Error setting executable permission: " + error.Message;
                UpdateButton("RETRY", () => Initialize(), true);
                return;
            }
        }

        Process process = new Process();
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = true,
            Arguments = "--launched-from-launcher"
        };

        process.StartInfo = startInfo;
        process.Start();

        // Closes the launcher once the game process has started; in the editor Application.Quit
        // has no effect.
        Application.Quit();
    }

    /// <summary>
    /// Every state change goes through here; RemoveAllListeners drops the previous action so a
    /// click fires one action only.
    /// </summary>
    private void UpdateButton(string buttonText, Action onClick, bool interactable)
    {
        LaunchButton.GetComponentInChildren<Text>().text = buttonText;
        LaunchButton.onClick.RemoveAllListeners();
        LaunchButton.onClick.AddListener(() => onClick());
        LaunchButton.interactable = interactable;
    }

    /// <summary>
    /// Null when no version.txt exists, which never equals a build number, so a fresh folder always
    /// counts as out of date.
    /// </summary>
    private string GetInstalledGameVersion()
    {
        string versionFilePath = Path.Combine(GetVersionFolderPath(), "version.txt");
        if (File.Exists(versionFilePath))
        {
            return File.ReadAllText(versionFilePath);
        }
        return null;
    }

    private string GetVersionFolderPath()
    {
        return GetGameFolderPath();
    }

    /// <summary>
    /// Returns null when the platform is unknown or the file does not exist, so callers can use
    /// null to mean not installed. On macOS the path points to the binary under Contents/MacOS
    /// inside the .app bundle.
    /// </summary>
    private string GetGameExecutablePath()
    {
        string gameFolderPath = GetGameFolderPath();
        string executablePath;

        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                executablePath = Path.Combine(gameFolderPath, "web3-warriors-windows.exe");
                break;
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer:
                executablePath = Path.Combine(gameFolderPath, "web3-warriors-mac.app", "Contents", "MacOS", "web3-warriors");
                break;
            case RuntimePlatform.LinuxEditor:
            case RuntimePlatform.LinuxPlayer:
                executablePath = Path.Combine(gameFolderPath, "web3-warriors-linux.x86_64");
                break;
            default:
                return null;
        }

        return File.Exists(executablePath) ? executablePath : null;
    }

    /// <summary>
    /// Creates the folder as a side effect, so every caller gets a directory that exists, even on
    /// first run.
    /// </summary>
    private string GetGameFolderPath()
    {
        string gameFolderName = "Web3Warriors";
        string baseFolderPath;

        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                baseFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                break;
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.LinuxEditor:
            case RuntimePlatform.LinuxPlayer:
                baseFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                break;
            default:
                baseFolderPath = Application.dataPath;
                break;
        }

        string gameFolderPath = Path.Combine(baseFolderPath, gameFolderName);

        if (!Directory.Exists(gameFolderPath))
        {
            Directory.CreateDirectory(gameFolderPath);
        }

        return gameFolderPath;
    }

    /// <summary>
    /// Copies recursively, creating each target directory as needed; a missing source throws, which
    /// ExtractAndInstallUpdate catches and turns into a RETRY state.
    /// </summary>
    private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
    {
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException($"Source directory does not exist or could not be found: {sourceDirName}");
        }

        DirectoryInfo[] dirs = dir.GetDirectories();

        if (!Directory.Exists(destDirName))
        {
            Directory.CreateDirectory(destDirName);
        }

        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            string tempPath = Path.Combine(destDirName, file.Name);
            // true overwrites existing files, which is what lets an update replace an older
            // install.
            file.CopyTo(tempPath, true);
        }

        if (copySubDirs)
        {
            foreach (DirectoryInfo subdir in dirs)
            {
                string tempPath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
            }
        }
    }
}
