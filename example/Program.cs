// The host's part: boots the stand-in game as a listen server with one local player, loads the
// plug-in as BepInEx's loader does, runs a few seconds of frames and exits.
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "portalmap-example");
System.IO.Directory.CreateDirectory(Paths.ConfigPath);
Chainloader.LoadPlugin(typeof(PortalMap.PortalMapPlugin));
var player = Game.Boot("Example", 1001L, "Steam_76561");
Frames.Run(3f);
System.Console.WriteLine($"Ran {Time.frameCount} frames as {player.GetPlayerName()}.");
