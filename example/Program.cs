// The start: plays the loader's and the host's part around the plug-in, then prints its log.
using System;
using BepInEx.Logging;
using DalsaNia;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

// Attaches Plugin to a persistent manager object and builds a one-stage run with a fixed seed. It
// then steps the engine, tears everything down and prints every collected log line.
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
var plugin = loader.AddComponent<Plugin>();

SceneCatalog.Register(new SceneDef("golemplains", SceneType.Stage));
SceneManager.LoadScene("golemplains");
var run = new GameObject("Run").AddComponent<Run>();
run.seed = 12345UL;
// Marked like the manager object, so a later scene load does not remove the run.
UnityEngine.Object.DontDestroyOnLoad(run.gameObject);
NetworkServer.Spawn(run.gameObject);
NetworkServer.Spawn(new GameObject("Stage").AddComponent<Stage>().gameObject);
EngineLoop.Step(150);

UnityEngine.Object.Destroy(plugin);
UnityEngine.Object.Destroy(run.gameObject);
foreach (var line in BepInEx.Logging.Logger.Lines) Console.WriteLine(line);
