// The start: one player's process. It hosts or joins a room on the loopback relay (or plays offline),
// loads the plugin through the loader, spawns one avatar per actor and runs the engine at 50 frames a
// second, applying between frames the commands it reads from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Bootstrap;
using LordaBex;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Drives one player's process; every engine call happens on this thread, while a background thread
/// only queues input lines.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Seconds per frame, giving 50 frames a second; the engine step and Frames both use it.
    /// </summary>
    private const float FrameTime = 0.02f;
    /// <summary>
    /// Along with _inputEnded, this is the only hand-off between threads: the input thread enqueues
    /// lines, and the main loop takes at most one whenever it is idle.
    /// </summary>
    private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    /// <summary>
    /// Volatile because the input thread writes it and the main loop reads it; the loop stops for
    /// it only once the queue is empty.
    /// </summary>
    private static volatile bool _inputEnded;
    private static bool _menuInstalled;
    private static object _menuPage;
    /// <summary>
    /// Starts empty, so a screen with no bars is not printed until some bar has been shown.
    /// </summary>
    private static string _lastScreen = "";

    private static int Main(string[] args)
    {
        string name = "Player", root = Environment.CurrentDirectory;
        int hostPort = 0, joinPort = 0;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--name": name = args[++i]; break;
                case "--root": root = args[++i]; break;
                case "--host": hostPort = int.Parse(args[++i]); break;
                case "--join": joinPort = int.Parse(args[++i]); break;
                case "--menu": _menuInstalled = true; break;
                case "--plugin":
                    // The value splits at the first '=' into guid and name; without '=' the guid
                    // is also used as the name.
                    string[] kv = args[++i].Split('=', 2);
                    Chainloader.AddInstalled(kv[0], kv.Length > 1 ? kv[1] : kv[0]);
                    break;
                default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
            }
        }

        // The host starts the relay and joins it on the same port; given both --host and --join,
        // the host port wins.
        if (hostPort > 0) PhotonNetwork.StartRelay(hostPort);
        if (hostPort > 0 || joinPort > 0) PhotonNetwork.JoinRoom(hostPort > 0 ? hostPort : joinPort, name);
        else PhotonNetwork.NickName = name;
        if (_menuInstalled) LoadMenuLib();

        // AddComponent runs the plugin's Awake right here, before the floor and avatars exist.
        Chainloader.LoadPlugin(typeof(Plugin), root);
        GameWorld.LayFloor();
        SpawnAvatars();

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) Lines.Enqueue(line);
            _inputEnded = true;
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        long frame = 0;
        int busyFrames = 0;
        // Set by a command to run once its busy frames are used up, such as releasing a held key.
        Action whenDone = null;
        while (true)
        {
            // A command that sets no busy frames loops straight back for the next one without
            // stepping, so instant commands share one frame gap. With nothing queued, an idle
            // frame is still stepped. The loop ends only when input has ended and the queue is
            // empty.
            if (busyFrames == 0)
            {
                whenDone?.Invoke();
                whenDone = null;
                if (Lines.TryDequeue(out string command))
                {
                    if (!Apply(command.Trim(), ref busyFrames, ref whenDone)) break;
                    if (busyFrames == 0) continue;
                }
                else if (_inputEnded) break;
            }
            else busyFrames--;

            Simulation.Step(FrameTime);
            SpawnAvatars();
            PrintScreen();
            frame++;
            // Frame 10 is due at 200 ms, so at 170 ms elapsed it sleeps 30; when behind it skips
            // the sleep and catches up over later frames.
            int ahead = (int)(frame * FrameTime * 1000 - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
        PhotonNetwork.NetworkingClient.Disconnect();
        return 0;
    }

    /// <summary>Applies one command; false ends the program.</summary>
    private static bool Apply(string command, ref int busyFrames, ref Action whenDone)
    {
        if (command.Length == 0) return true;
        Console.WriteLine("> " + command);
        string[] w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (w[0])
            {
                case "quit": return false;
                case "wait": busyFrames = Frames(w[1]); break;
                case "hold":
                case "tap":
                    // The name is matched against KeyCode ignoring case. The key is pressed now
                    // and released by whenDone after one busy frame for tap, or after the given
                    // seconds for hold.
                    KeyCode key = Enum.Parse<KeyCode>(w[1], true);
                    Input.SetKey(key, true);
                    busyFrames = w[0] == "tap" ? 1 : Frames(w[2]);
                    whenDone = () => Input.SetKey(key, false);
                    break;
                case "look": GameWorld.Look(PlayerAvatar.instance, FindAvatar(w[1])); break;
                // The words between the command and the last word form the key, and the last word
                // is the value: config Carry Speed 2.5 sets Carry Speed to 2.5.
                case "config": SetConfig(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w[w.Length - 1]); break;
                case "kill": GameWorld.KillEverywhere(FindAvatar(w[1])); break;
                case "revive": GameWorld.ReviveEverywhere(FindAvatar(w[1])); break;
                case "level": GameWorld.LoadLevel(); break;
                case "menu":
                    if (_menuInstalled) ShowMenu();
                    else Console.WriteLine("[menu] MenuLib is not installed (start with --menu)");
                    break;
                case "state": PrintState(); break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException)
        {
            Console.WriteLine("bad command: " + command + " (" + ex.Message + ")");
        }
        return true;
    }

    /// <summary>
    /// Parsed with the invariant culture, so a dot is the decimal point; the result is rounded and
    /// is at least one: 0.5 gives 25 frames, 0 gives 1.
    /// </summary>
    private static int Frames(string seconds) => Math.Max(1, (int)Math.Round(float.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture) / FrameTime));

    /// <summary>
    /// A miss throws InvalidOperationException, which Apply reports as a bad command.
    /// </summary>
    private static PlayerAvatar FindAvatar(string name)
        => GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.playerName == name)
           ?? throw new InvalidOperationException("no avatar named " + name);

    /// <summary>Spawns an avatar for every actor in the room that has none (offline: the local one).</summary>
    private static void SpawnAvatars()
    {
        var actors = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList.ToList() : new List<Photon.Realtime.Player> { PhotonNetwork.LocalPlayer };
        foreach (var player in actors)
        {
            int n = player.ActorNumber;
            // An avatar's view id is its actor number × 1000 + 1; actor 3 gets view 3001 and
            // stands at z 4.
            if (PhotonView.Find(n * 1000 + 1) == null)
                GameWorld.Spawn(n, player.NickName, new Vector3(0f, 0f, 2f * (n - 1)));
        }
        if (GameDirector.instance == null) return;
        // Avatars whose view id / 1000 matches no current actor are destroyed; the matches are
        // listed first, then destroyed.
        foreach (var gone in GameDirector.instance.PlayerList.Where(p => actors.All(a => a.ActorNumber != p.photonView.ViewID / 1000)).ToList())
            UnityEngine.Object.Destroy(gone.gameObject);
    }

    private static void SetConfig(string key, string value)
    {
        // Matched by key alone, whatever the section. The printed value is read back from the
        // entry, so it shows what the entry holds, not the text typed.
        var entry = Plugin.Instance.Config.Select(kv => kv.Value).FirstOrDefault(e => e.Definition.Key == key)
                    ?? throw new InvalidOperationException("no setting " + key);
        entry.SetSerializedValue(value);
        Console.WriteLine($"[config] {key} = {entry.GetSerializedValue()}");
    }

    /// <summary>
    /// NoInlining keeps the MenuLib references inside this method, so they are resolved only when
    /// it is first compiled, which happens only with --menu.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoadMenuLib() => RuntimeHelpers.RunClassConstructor(typeof(MenuLib.MenuAPI).TypeHandle);

    /// <summary>Opens the settings page once and prints its labels and read-only values as they are now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowMenu()
    {
        if (_menuPage == null) _menuPage = MenuLib.SettingsPage.Build(new GameObject("SettingsPage").transform);
        foreach (MenuLib.REPOElement e in (List<MenuLib.REPOElement>)_menuPage)
        {
            // Only input fields show a value, in brackets; REPOInputField prints as InputField.
            string value = e is MenuLib.REPOInputField f ? " [" + f.inputStringSystem.currentValue + "]" : "";
            Console.WriteLine($"[menu] {e.GetType().Name.Replace("REPO", "")}: {e.labelTMP.text}{value}");
        }
    }

    private static void PrintState()
    {
        CarryFriendBehaviour runtime = CarryFriendBehaviour.Instance;
        // The runtime is reported only when both this object and the behaviour's static instance
        // exist.
        GameObject runtimeObject = GameObject.Find("LordaBex_Runtime");
        Console.WriteLine($"[state] room: {(PhotonNetwork.InRoom ? "actor " + PhotonNetwork.LocalPlayer.ActorNumber + (PhotonNetwork.IsMasterClient ? " (master)" : "") : "offline")}; runtime: {(runtimeObject != null && runtime != null ? runtimeObject.name : "none")}");
        if (GameDirector.instance == null) return;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList.OrderBy(p => p.photonView.ViewID))
        {
            int id = p.photonView.ViewID;
            // ActiveCarries maps a carried view id to its carrier's view id; when no avatar name
            // is found, that number is printed instead.
            string carrier = runtime != null && runtime.ActiveCarries.TryGetValue(id, out int c)
                ? "carried by " + (PhotonView.Find(c)?.GetComponent<PlayerAvatar>()?.playerName ?? c.ToString()) : "not carried";
            Console.WriteLine($"[state] {p.playerName} view {id} owner {p.photonView.OwnerActorNr}{(p == PlayerAvatar.instance ? " (local)" : "")} at {p.transform.position}, {carrier}"
                              + (p.isTumbling ? ", tumbling" : "") + (p.deadSet ? ", dead" : ""));
        }
        foreach (PlayerDeathHead h in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>())
        {
            int id = h.GetComponent<PhotonView>().ViewID;
            string carrier = runtime != null && runtime.ActiveCarries.TryGetValue(id, out int c) ? "carried by view " + c : "not carried";
            Console.WriteLine($"[state] head of {h.playerAvatar.playerName} view {id} at {h.transform.position}, {carrier}");
        }
    }

    /// <summary>Prints what the bars draw whenever it changes: each bar's label and fill.</summary>
    private static void PrintScreen()
    {
        // A Box opens a bar, with a fill of -1 meaning unset. A second Box, while that bar has no
        // label and no fill, sets the fill as a fraction of the first Box's width. The next other
        // item labels the bar. A fill drawn after the label opens a new bar instead.
        var bars = new List<(string Text, float Width, float Fill)>();
        foreach (GUI.Drawn d in GUI.Frame)
        {
            if (d.Kind == "Box" && bars.Count > 0 && bars[^1].Text == null && bars[^1].Fill < 0f)
                bars[^1] = (null, bars[^1].Width, d.Rect.width / bars[^1].Width);
            else if (d.Kind == "Box") bars.Add((null, d.Rect.width, -1f));
            else if (bars.Count > 0 && bars[^1].Text == null) bars[^1] = (d.Text, bars[^1].Width, bars[^1].Fill);
        }
        // Bars 360 or wider show only their label; others append the fill rounded down to tens,
        // with unset counting as 0: widths 200 and 150 with label Stamina give Stamina 70%.
        string screen = string.Join(" | ", bars.Select(b => b.Width >= 360f ? b.Text : $"{b.Text} {(int)(Math.Max(0f, b.Fill) * 10f) * 10}%"));
        if (screen == _lastScreen) return;
        _lastScreen = screen;
        // Reached only when the text changes; an empty screen prints as a dash.
        Console.WriteLine("[screen] " + (screen.Length == 0 ? "-" : screen));
    }
}
