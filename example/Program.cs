// The start: a short console host doing what BepInEx and the game do, and no more. BepInEx's chainloader adds the
// plug-in to a GameObject; the game starts, spawns the player on the Karve and runs frames in real time. Each line
// typed on standard input goes to the game's console; its output, the log and each on-screen message are printed.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<IxleLio.Plugin>();

Terminal.OnOutput = line => System.Console.WriteLine("> " + line);
MessageHud.OnMessage = (type, text) => System.Console.WriteLine($"[{type}] {text}");
Game.StartGame();
Game.SpawnPlayer(new Vector3(100f, 30.6f, 0f));

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0, endAt = double.MaxValue;
while (clock.Elapsed.TotalSeconds < endAt)
{
    while (lines.TryTake(out var line))
    {
        if (line.Trim() == "quit") return;
        global::Console.instance.TryRunCommand(line);
    }
    if (lines.IsCompleted && endAt == double.MaxValue) endAt = clock.Elapsed.TotalSeconds + 1.0;
    double now = clock.Elapsed.TotalSeconds;
    Scene.RunFrame((float)(now - last));
    last = now;
    Thread.Sleep(33);
}
