// Stand-in for MMHOOK's hook plumbing: each On.* event keeps its hooks here, and the stand-in's own method runs through them.
using System;
using System.Collections.Generic;

namespace On
{
    /// <summary>
    /// The hooks added to one game method. Chain wraps the method's own body so that the
    /// hook added last runs first and each hook's orig calls the next one in.
    /// </summary>
    public sealed class HookList<THook, TOrig>
        where THook : Delegate
        where TOrig : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();

        public void Add(THook hook)
        {
            if (hook != null)
                hooks.Add(hook);
        }

        public void Remove(THook hook)
        {
            hooks.Remove(hook);
        }

        public int Count => hooks.Count;

        public TOrig Chain(TOrig original, Func<THook, TOrig, TOrig> wrap)
        {
            TOrig chain = original;
            foreach (THook hook in hooks.ToArray())
                chain = wrap(hook, chain);
            return chain;
        }
    }
}
