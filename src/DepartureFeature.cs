/*
 * Hooks both kinds of scene exit controller on the server so that a departure can spawn a chest
 * scanner and then hold the exit for a reveal window. The Begin hooks act once per departure: they
 * record the controller in owner and commit the gate. The UpdateServer hooks skip the native
 * update for that controller while gate.Remaining is positive. Tick must be called to advance the
 * gate, and Reset clears it for the next departure.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DalsaNia {
    internal sealed class DepartureFeature : IDisposable {
        private readonly Func<PhaseSettings> settings; private readonly ManualLogSource log;
        private readonly DepartureGate gate = new DepartureGate();
        private FieldInfo standardState, colossusState;
        private MonoBehaviour owner;
        private UnityEngine.GameObject scannerPrefab;
        private bool scannerFailureLogged;
        internal DepartureFeature(Func<PhaseSettings> settings, ManualLogSource log){this.settings=settings;this.log=log;}
        internal bool Ready{get;private set;}
        internal bool Committed=>gate.Committed;
        /// <summary>
        /// A missing private exitState field throws, so Enable fails as a whole.
        /// </summary>
        private static FieldInfo StateField(Type type)=>type.GetField("exitState",BindingFlags.Instance|BindingFlags.NonPublic)??throw new MissingFieldException(type.FullName,"exitState");
        /// <summary>
        /// The fields are resolved before any hook is attached. On any failure, Dispose detaches
        /// the hooks and Ready stays false.
        /// </summary>
        internal void Enable(){try{standardState=StateField(typeof(SceneExitController));colossusState=StateField(typeof(SceneExitControllerColossusPortal));On.RoR2.SceneExitController.Begin+=Begin;On.RoR2.SceneExitController.UpdateServer+=Update;On.RoR2.SceneExitControllerColossusPortal.Begin+=BeginColossus;On.RoR2.SceneExitControllerColossusPortal.UpdateServer+=UpdateColossus;Ready=true;}catch(Exception e){Dispose();log.LogError("F01/F02 departure tracking unavailable; vanilla exits retained: "+e);}}
        private void Begin(On.RoR2.SceneExitController.orig_Begin orig,SceneExitController self)=>HandleBegin(self,standardState,()=>orig(self));
        private void BeginColossus(On.RoR2.SceneExitControllerColossusPortal.orig_Begin orig,SceneExitControllerColossusPortal self)=>HandleBegin(self,colossusState,()=>orig(self));
        /// <summary>
        /// Native Begin runs unchanged when this is not the server, when settings are absent, when
        /// both Income and Scanner are off, or when exitState is nonzero. It is skipped while the
        /// gate is already committed. A scan also needs a scannable scene and a plain Run or
        /// EclipseRun. A scanner failure is logged only once and leaves the window at zero.
        /// </summary>
        private void HandleBegin(MonoBehaviour self,FieldInfo state,Action original){var s=settings();if(!NetworkServer.active||s==null||(!s.Income&&!s.Scanner)){original();return;}if(gate.Committed)return;if(Convert.ToInt32(state.GetValue(self))!=0){original();return;}var scene=SceneCatalog.GetSceneDefForCurrentScene();bool scan=s.Scanner&&scene&&GameplayRules.CanScanDeparture(scene.cachedName)&&Run.instance&&(Run.instance.GetType()==typeof(Run)||Run.instance is EclipseRun);gate.TryCommit(0);owner=self;float window=0;if(scan){try{if(!scannerPrefab)scannerPrefab=LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/NetworkedObjects/ChestScanner");if(!scannerPrefab)throw new InvalidOperationException("Vanilla ChestScanner prefab was not found.");NetworkServer.Spawn(UnityEngine.Object.Instantiate(scannerPrefab,self.transform.position,UnityEngine.Quaternion.identity));window=s.ScanWindow;log.LogInfo($"F02: departure scan committed; minimum reveal window {window:0.##}s.");}catch(Exception e){if(!scannerFailureLogged){scannerFailureLogged=true;log.LogError("F02 scanner unavailable; departure proceeds normally: "+e);}}}
            // The gate is then recommitted with the final window, which is zero if nothing was
            // scanned, before native Begin runs.
            gate.Reset();gate.TryCommit(window);original();}
        /// <summary>
        /// Only the controller that began the committed departure is held; any other updates
        /// normally.
        /// </summary>
        private bool Holding(MonoBehaviour self)=>owner==self&&gate.Remaining>0;
        private void Update(On.RoR2.SceneExitController.orig_UpdateServer orig,SceneExitController self){if(!Holding(self))orig(self);}
        private void UpdateColossus(On.RoR2.SceneExitControllerColossusPortal.orig_UpdateServer orig,SceneExitControllerColossusPortal self){if(!Holding(self))orig(self);}
        internal void Tick(float delta)=>gate.Tick(delta);
        internal void Reset(){owner=null;gate.Reset();}
        /// <summary>
        /// Also serves as the cleanup when Enable fails, and clears owner and the gate through
        /// Reset.
        /// </summary>
        public void Dispose(){On.RoR2.SceneExitController.Begin-=Begin;On.RoR2.SceneExitController.UpdateServer-=Update;On.RoR2.SceneExitControllerColossusPortal.Begin-=BeginColossus;On.RoR2.SceneExitControllerColossusPortal.UpdateServer-=UpdateColossus;Ready=false;Reset();}
    }
}
