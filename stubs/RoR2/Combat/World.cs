// Stand-in for the game (not the game): the run and its clock, application ticks, orbs, teleports.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's run and its clock, forwards the engine's frame and fixed steps as
    /// application events, moves objects for teleports, and flies orbs that call OnArrival once
    /// their duration has passed on the fixed clock.
    /// </summary>
    public class Run : MonoBehaviour
    {
        public struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : Time.fixedTime);
        }

        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        float startFixedTime;
        public float fixedTime => Time.fixedTime - startFixedTime;

        void OnEnable()
        {
            instance = this;
            startFixedTime = Time.fixedTime;
        }

        void OnDisable() { if (instance == this) instance = null; }

        void Start()
        {
            Engine.Log("run started");
            onRunStartGlobal?.Invoke(this);
        }

        void OnDestroy() => onRunDestroyGlobal?.Invoke(this);
    }

    public class RoR2Application : MonoBehaviour
    {
        public static event Action onUpdate, onFixedUpdate;

        static RoR2Application()
        {
            Engine.OnFixedStep += () => onFixedUpdate?.Invoke();
            Engine.OnFrame += () => onUpdate?.Invoke();
        }
    }

    public static class TeleportHelper
    {
        // Puts the object's pivot (a body's transform position, as src/ passes it) at the position.
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            Vector3 target = newPosition;
            var motor = gameObject.GetComponent<CharacterMotor>();
            if (motor && motor.Motor) motor.Motor.SetPosition(target);
            gameObject.transform.position = target;
            Engine.Log($"{gameObject.name} teleported to ({newPosition.x:0.##}, {newPosition.y:0.##}, {newPosition.z:0.##})");
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float arrivalTime;

        public float distanceToTarget => target ? Vector3.Distance(origin, target.transform.position) : 0f;

        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    public class OrbManager
    {
        public static OrbManager instance { get; } = new OrbManager();
        readonly List<Orb> travelling = new List<Orb>();

        OrbManager() => Engine.OnFixedStep += Tick;

        // Orbs in flight belong to the run that fired them.
        internal void Clear() => travelling.Clear();

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orb.arrivalTime = Time.fixedTime + orb.duration;
            travelling.Add(orb);
        }

        void Tick()
        {
            foreach (Orb orb in travelling.ToArray())
            {
                if (Time.fixedTime < orb.arrivalTime) continue;
                travelling.Remove(orb);
                try { orb.OnArrival(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : MonoBehaviour { }
}
