// Stands in for the game engine's frame loop: the one entry through which a host drives time, the behaviours'
// Awake, Start, Update and OnDestroy messages, and coroutines.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // One frame: Start once and then Update on each enabled behaviour of an active live object, then
        // the coroutines whose wait is over.
        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var behaviours = GameObject.all.Where(go => go.live && go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).ToList();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour || !behaviour.enabled) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }

            foreach (var coroutine in coroutines.ToList())
            {
                coroutine.wait -= deltaTime;
                if (!coroutine.owner || coroutine.wait <= 0f && !coroutine.Step()) coroutines.Remove(coroutine);
            }
        }

        internal static void Call(MonoBehaviour behaviour, string message) =>
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);

        // Awake for each behaviour of a copy that has come alive.
        internal static GameObject Wake(GameObject copy)
        {
            if (copy.live)
            {
                foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) Call(behaviour, "Awake");
            }
            return copy;
        }

        // Runs the routine up to its first yield at once, as the engine does.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            if (coroutine.Step()) coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal float wait;
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        // Runs to the next yield, into a nested routine and back out of it; false once all is done.
        internal bool Step()
        {
            while (routines.Count > 0)
            {
                var top = routines.Peek();
                if (!top.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                wait = top.Current is WaitForSeconds delay ? delay.seconds : 0f;
                return true;
            }
            return false;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
}
