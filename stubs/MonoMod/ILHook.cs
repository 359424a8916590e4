// Stand-in for MonoMod (IL hook), used only to build and run this repo here.
using System;
using System.Reflection;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        readonly MethodBase method;
        bool applied;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            HookEngine.Modify(method, this, manipulator ?? throw new ArgumentNullException(nameof(manipulator)));
            this.method = method;
            applied = true;
        }

        public void Dispose()
        {
            if (!applied) return;
            applied = false;
            HookEngine.Unmodify(method, this);
        }
    }
}
