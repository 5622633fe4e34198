// The start: loads the plug-in as BepInEx would, starts a run with the named survivor as the local player, and runs
// the steps given after it (see README.md).
using RiftSurvivor;
using StandIn;
using UnityEngine;

if (args.Length == 0)
{
    System.Console.WriteLine("usage: <survivor> [step ...]   e.g. RiftRunner enemy:0,0,4 press:primary:40 status");
    return 1;
}
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Game.StartRun();
Game.SpawnPlayer(args[0], Vector3.zero);
// As in the game, a fixed step passes before the player can act: the run hands the new body what it gives players.
Game.Step();
foreach (string step in args[1..]) Game.Do(step);
return 0;
