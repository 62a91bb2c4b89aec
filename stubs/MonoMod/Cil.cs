// Stand-in for MonoMod's IL editing API (MonoMod.Cil): a context over a Cecil method body, a cursor
// that searches and inserts instructions, and the instruction matchers the plugin calls. The game's
// IL is not available here, so the game stand-in keeps IL manipulators without running them; given
// a Cecil MethodDefinition, these types do search and edit its body for real.
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MonoMod.Utils;

namespace MonoMod.Cil
{
    /// <summary>Where the cursor stops after a match: before its first instruction, or after its last one.</summary>
    public enum MoveType
    {
        Before,
        AfterLabel,
        After,
    }

    /// <summary>A branch target: the instruction a branch jumps to.</summary>
    public sealed class ILLabel
    {
        public Instruction Target { get; set; }

        public ILLabel(Instruction target) { Target = target; }
    }

    /// <summary>An editable method body.</summary>
    public class ILContext
    {
        /// <summary>A routine that edits a method body through its context.</summary>
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public ILProcessor IL { get; }
        public MethodBody Body => Method.Body;
        public ModuleDefinition Module => Method.Module;
        public Collection<Instruction> Instrs => Method.Body.Instructions;

        /// <summary>Delegates emitted into this body (kept reachable while the body lives).</summary>
        public readonly List<Delegate> Delegates = new List<Delegate>();

        public ILContext(MethodDefinition method)
        {
            Method = method ?? throw new ArgumentNullException(nameof(method));
            IL = method.Body.GetILProcessor();
        }

        /// <summary>Runs a manipulator over this body.</summary>
        public void Invoke(Manipulator manipulator) => manipulator?.Invoke(this);

        public ILLabel DefineLabel(Instruction target = null) => new ILLabel(target);
    }

    /// <summary>A position between two instructions of an <see cref="ILContext"/>.</summary>
    public class ILCursor
    {
        public ILContext Context { get; }
        private int _index;

        public ILCursor(ILContext context) { Context = context ?? throw new ArgumentNullException(nameof(context)); }

        public ILCursor(ILCursor other) : this(other.Context) { _index = other._index; }

        public Collection<Instruction> Instrs => Context.Instrs;

        /// <summary>Number of instructions before the cursor (0 = start of the body).</summary>
        public int Index
        {
            get => _index;
            set
            {
                if (value < 0 || value > Instrs.Count) throw new ArgumentOutOfRangeException(nameof(value));
                _index = value;
            }
        }

        public Instruction Next => _index < Instrs.Count ? Instrs[_index] : null;
        public Instruction Prev => _index > 0 ? Instrs[_index - 1] : null;

        /// <summary>A second cursor at the same place; moving it leaves this one where it is.</summary>
        public ILCursor Clone() => new ILCursor(this);

        /// <summary>
        /// Searches forward from the cursor for consecutive instructions matching every predicate in
        /// order; on success the cursor moves before or after them, otherwise it stays put.
        /// </summary>
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (predicates == null || predicates.Length == 0) return false;
            var instrs = Instrs;
            for (int start = _index; start + predicates.Length <= instrs.Count; start++)
            {
                bool all = true;
                for (int k = 0; k < predicates.Length && all; k++)
                    all = predicates[k](instrs[start + k]);
                if (!all) continue;
                _index = moveType == MoveType.After ? start + predicates.Length : start;
                return true;
            }
            return false;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        /// <summary>Like <see cref="TryGotoNext(MoveType, Func{Instruction, bool}[])"/> but throws when nothing matches.</summary>
        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (!TryGotoNext(moveType, predicates))
                throw new KeyNotFoundException("ILCursor: no match found in " + Context.Method.FullName);
            return this;
        }

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);

        /// <summary>Inserts an instruction at the cursor and moves past it.</summary>
        public ILCursor Emit(OpCode opcode)
        {
            Instrs.Insert(_index++, Instruction.Create(opcode));
            return this;
        }

        /// <summary>
        /// Inserts a call to the delegate's method at the cursor. The delegate itself is kept in
        /// <see cref="ILContext.Delegates"/>.
        /// </summary>
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            Context.Delegates.Add(callback);
            MethodReference target = Context.Module.ImportReference(callback.Method);
            Instrs.Insert(_index++, Instruction.Create(OpCodes.Call, target));
            return this;
        }
    }

    /// <summary>Tests on a single instruction: its opcode and operand.</summary>
    public static class ILPatternMatchingExt
    {
        public static bool MatchLdarg(this Instruction instr, int value)
        {
            var op = instr.OpCode.Code;
            switch (op)
            {
                case Code.Ldarg_0: return value == 0;
                case Code.Ldarg_1: return value == 1;
                case Code.Ldarg_2: return value == 2;
                case Code.Ldarg_3: return value == 3;
                case Code.Ldarg:
                case Code.Ldarg_S:
                    return instr.Operand is ParameterDefinition p ? p.Sequence == value
                        : instr.Operand is int i && i == value;
                default: return false;
            }
        }

        public static bool MatchLdstr(this Instruction instr, string value)
            => instr.OpCode.Code == Code.Ldstr && instr.Operand as string == value;

        public static bool MatchLdfld<T>(this Instruction instr, string name)
            => instr.OpCode.Code == Code.Ldfld && instr.Operand is FieldReference f && f.Is(typeof(T), name);

        public static bool MatchLdsfld(this Instruction instr, Type type, string name)
            => instr.OpCode.Code == Code.Ldsfld && instr.Operand is FieldReference f && f.Is(type, name);

        public static bool MatchBrfalse(this Instruction instr, out ILLabel label)
        {
            if ((instr.OpCode.Code == Code.Brfalse || instr.OpCode.Code == Code.Brfalse_S) && instr.Operand is Instruction target)
            {
                label = new ILLabel(target);
                return true;
            }
            label = null;
            return false;
        }

        public static bool MatchCall(this Instruction instr, out MethodReference method)
        {
            method = instr.OpCode.Code == Code.Call ? instr.Operand as MethodReference : null;
            return method != null;
        }

        public static bool MatchCallvirt<T>(this Instruction instr, string name)
            => instr.OpCode.Code == Code.Callvirt && instr.Operand is MethodReference m && m.Is(typeof(T), name);

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name)
            => (instr.OpCode.Code == Code.Call || instr.OpCode.Code == Code.Callvirt)
               && instr.Operand is MethodReference m && m.Is(typeof(T), name);
    }
}
