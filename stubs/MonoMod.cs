// Stand-in for MonoMod's hook layer: the generated On.FistVR and IL.FistVR hook classes and the part of
// MonoMod.Cil the plugin calls. A working replacement: Lib.Harmony detours the methods (a prefix runs
// the On hooks, a transpiler lets the IL manipulators rewrite them) over Mono.Cecil's instructions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Emit = System.Reflection.Emit;

namespace MonoMod.RuntimeDetour
{
    // The hooks on one method of the game's revolver, applied as one Harmony patch.
    internal sealed class HookedMethod
    {
        private static readonly Harmony harmony = new Harmony("monomod.stand-in");
        private static readonly Dictionary<MethodBase, HookedMethod> all = new Dictionary<MethodBase, HookedMethod>();
        private static readonly Dictionary<short, OpCode> cecilOpCodes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, Emit.OpCode> emitOpCodes = typeof(Emit.OpCodes).GetFields().Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        private readonly MethodInfo method;
        // The On hooks and IL manipulators, in the order they were added.
        private readonly List<Delegate> hooks = new List<Delegate>();
        private bool callingOrig;

        private HookedMethod(MethodInfo method)
        {
            this.method = method;
        }

        public static HookedMethod Of(string name)
        {
            MethodInfo method = typeof(global::FistVR.Revolver).GetMethod(name);
            if (!all.TryGetValue(method, out HookedMethod hooked))
            {
                all[method] = hooked = new HookedMethod(method);
            }
            return hooked;
        }

        public void Add(Delegate hook)
        {
            hooks.Add(hook);
            Repatch();
        }

        public void Remove(Delegate hook)
        {
            if (hooks.Remove(hook))
            {
                Repatch();
            }
        }

        // With no hooks left the method runs as it was written.
        private void Repatch()
        {
            harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            if (hooks.Count > 0)
            {
                harmony.Patch(method, new HarmonyMethod(typeof(HookedMethod), nameof(Prefix)), transpiler: new HarmonyMethod(typeof(HookedMethod), nameof(Transpiler)));
            }
        }

        // The last On hook added runs first; its orig goes on to the one before it, and past the
        // first to the method's own body, which the prefix then lets run.
        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            HookedMethod hooked = all[__originalMethod];
            List<Delegate> onHooks = hooked.hooks.Where(h => !(h is ILContext.Manipulator)).ToList();
            if (hooked.callingOrig || onHooks.Count == 0)
            {
                hooked.callingOrig = false;
                return true;
            }
            hooked.Run(onHooks, onHooks.Count - 1, __instance);
            return false;
        }

        /// <summary>
        /// Only the instance is passed on, so only methods with no parameters and no return value
        /// can be hooked here; MonoMod's On hooks pass the method's own arguments and result.
        /// </summary>
        private void Run(List<Delegate> onHooks, int index, object self)
        {
            if (index < 0)
            {
                callingOrig = true;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
            Action<object> next = s => Run(onHooks, index - 1, s);
            Type origType = onHooks[index].Method.GetParameters()[0].ParameterType;
            onHooks[index].DynamicInvoke(Delegate.CreateDelegate(origType, next.Target, next.Method), self);
        }

        // Mirrors the body as Cecil instructions for the manipulators, then copies opcode and operand back.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            List<CodeInstruction> code = instructions.ToList();
            ILContext il = new ILContext(code.Select(c => { Instruction i = Instruction.Create(OpCodes.Nop); i.OpCode = cecilOpCodes[c.opcode.Value]; i.Operand = c.operand; return i; }).ToList());
            foreach (ILContext.Manipulator manipulator in all[original].hooks.OfType<ILContext.Manipulator>())
            {
                manipulator(il);
            }
            // Changes are copied back by position, so manipulators can only alter opcodes and
            // operands in place; MonoMod's ILCursor can also insert and remove instructions.
            for (int i = 0; i < code.Count; i++)
            {
                code[i].opcode = emitOpCodes[il.Instrs[i].OpCode.Value];
                code[i].operand = il.Instrs[i].Operand;
            }
            return code;
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public IList<Instruction> Instrs { get; }

        internal ILContext(IList<Instruction> instrs)
        {
            Instrs = instrs;
        }
    }

    public class ILCursor
    {
        private readonly ILContext context;
        private int index;

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        public Instruction Next => context.Instrs[index];

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int start = index; start + predicates.Length <= context.Instrs.Count; start++)
            {
                if (predicates.Select((match, i) => match(context.Instrs[start + i])).All(matched => matched))
                {
                    index = moveType == MoveType.After ? start + predicates.Length : start;
                    return this;
                }
            }
            throw new KeyNotFoundException("No match for GotoNext.");
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdcR4(this Instruction instr, float value) => instr.OpCode == OpCodes.Ldc_R4 && (float)instr.Operand == value;
    }
}

namespace On.FistVR
{
    using MonoMod.RuntimeDetour;

    public static class Revolver
    {
        public delegate void orig_UpdateCylinderRelease(global::FistVR.Revolver self);
        public delegate void hook_UpdateCylinderRelease(orig_UpdateCylinderRelease orig, global::FistVR.Revolver self);
        public delegate void orig_EjectChambers(global::FistVR.Revolver self);
        public delegate void hook_EjectChambers(orig_EjectChambers orig, global::FistVR.Revolver self);

        public static event hook_UpdateCylinderRelease UpdateCylinderRelease
        {
            add { HookedMethod.Of(nameof(UpdateCylinderRelease)).Add(value); }
            remove { HookedMethod.Of(nameof(UpdateCylinderRelease)).Remove(value); }
        }

        public static event hook_EjectChambers EjectChambers
        {
            add { HookedMethod.Of(nameof(EjectChambers)).Add(value); }
            remove { HookedMethod.Of(nameof(EjectChambers)).Remove(value); }
        }
    }
}

namespace IL.FistVR
{
    using MonoMod.RuntimeDetour;

    public static class Revolver
    {
        public static event MonoMod.Cil.ILContext.Manipulator UpdateCylinderRelease
        {
            add { HookedMethod.Of(nameof(UpdateCylinderRelease)).Add(value); }
            remove { HookedMethod.Of(nameof(UpdateCylinderRelease)).Remove(value); }
        }
    }
}
