// Stand-in for the engine's Animator: nothing is animated; a trigger is recorded and printed.
using System;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        /// <summary>The last trigger set (stand-in only, for the host and the tests).</summary>
        public string lastTrigger { get; private set; }

        public void SetTrigger(string name)
        {
            lastTrigger = name;
            Console.WriteLine($"[Animator] {gameObject.name}: SetTrigger {name}");
        }
    }
}
