// Stand-in for the script engine that the debugger drives: a small assembler and interpreter for
// the text format in README.md, with only the members that Form1 calls. Every block comes from
// Module.@new and is laid out as Module.cs reads it, with addresses held in 32-bit ints.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public unsafe struct IScript
{
    public FunctionTable Functions;
    public CFunctionInstance* Instance;
    public uint CodeSize;
    public StackItem* Constants;
    public uint ConstantCount;
    private byte* Code;
    private bool Ended;

    const int StackSize = 256, ActivationCount = 64;
    const byte Push = 0, Arg = 1, Add = 2, Sub = 3, Mul = 4, Call = 5, Ret = 6, End = 7;
    static readonly string[] Mnemonics = { "push", "arg", "add", "sub", "mul", "call", "ret", "end" };
    static readonly int[] OperandCounts = { 1, 1, 0, 0, 0, 2, 0, 0 };

    public static IScript* Create()
    {
        var self = (IScript*) Module.@new((uint) sizeof(IScript));
        *self = new IScript();
        self->Ended = true;
        var instance = (byte*) Module.@new((uint) sizeof(CFunctionInstance));
        *(int*) instance = (int) Module.@new((uint) (StackSize * sizeof(StackItem)));
        *(int*) (instance + 4) = StackSize;
        *(int*) (instance + 8) = (int) Module.@new((uint) (ActivationCount * sizeof(ActivationStackItem)));
        *(int*) (instance + 12) = ActivationCount;
        *(int*) (instance + 16) = 0;
        self->Instance = (CFunctionInstance*) instance;
        return self;
    }

    public static bool Load(IScript* self, sbyte* fileName)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(new string(fileName));
        }
        catch (System.Exception)
        {
            return false;
        }
        var constants = new List<int>();
        var names = new List<string>();
        var starts = new List<int>();
        var code = new List<byte>();
        var called = new List<int>();
        var pushed = new List<int>();
        foreach (var line in lines)
        {
            var words = line.Split((char[]) null, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0][0] == ';')
            {
                continue;
            }
            int value;
            if (words[0] == "const" && words.Length == 2 && ParseInt(words[1], out value))
            {
                constants.Add(value);
                continue;
            }
            if (words[0] == "function" && words.Length == 2)
            {
                names.Add(words[1]);
                starts.Add(code.Count);
                continue;
            }
            var opcode = System.Array.IndexOf(Mnemonics, words[0]);
            if (opcode < 0 || names.Count == 0 || words.Length != 1 + OperandCounts[opcode])
            {
                return false;
            }
            code.Add((byte) opcode);
            var operands = new int[words.Length - 1];
            for (var i = 0; i < operands.Length; i++)
            {
                if (!ParseInt(words[i + 1], out operands[i]))
                {
                    return false;
                }
                code.AddRange(System.BitConverter.GetBytes(operands[i]));
            }
            if (opcode == Push)
            {
                pushed.Add(operands[0]);
            }
            else if (opcode == Call)
            {
                called.Add(operands[0]);
            }
        }
        if (code.Count == 0 || pushed.Exists(c => c < 0 || constants.Count <= c) || called.Exists(f => f < 0 || names.Count <= f))
        {
            return false;
        }

        Free(self);
        self->Code = (byte*) Module.@new((uint) code.Count);
        for (var i = 0; i < code.Count; i++)
        {
            self->Code[i] = code[i];
        }
        self->CodeSize = (uint) code.Count;
        self->Constants = (StackItem*) Module.@new((uint) (constants.Count * sizeof(StackItem)));
        for (var i = 0; i < constants.Count; i++)
        {
            *(int*) (self->Constants + i) = constants[i];
        }
        self->ConstantCount = (uint) constants.Count;
        var functions = (byte*) &self->Functions;
        var slots = (int*) Module.@new((uint) (names.Count * 4));
        *(int*) (functions + 4) = (int) slots;
        *(int*) (functions + 8) = (int) (slots + names.Count);
        *(int*) (functions + 12) = (int) (slots + names.Count);
        for (var i = 0; i < names.Count; i++)
        {
            var header = (byte*) Module.@new((uint) sizeof(FUNCTION_HEADER));
            var name = (std.basic_string*) header;
            var chars = Encoding.Default.GetBytes(names[i]);
            Module.Tidy(name, false, 0);
            fixed (byte* source = chars)
            {
                if (Module.Grow(name, (uint) chars.Length, false))
                {
                    Module.CopyChars(Module.GetBuffer(name), (sbyte*) source, (uint) chars.Length);
                    Module.SetSize(name, (uint) chars.Length);
                }
            }
            *(int*) (header + 28) = starts[i];
            *(int*) (header + 32) = i + 1 < names.Count ? starts[i + 1] : code.Count;
            slots[i] = (int) header;
        }
        Reset(self);
        return true;
    }

    static bool ParseInt(string text, out int value)
    {
        return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Gives back the blocks of the loaded script, if any.
    /// </summary>
    static void Free(IScript* self)
    {
        if (self->CodeSize == 0)
        {
            return;
        }
        for (var i = 0; i < Module.GetFunctionCount(&self->Functions); i++)
        {
            var header = Module.GetFunctionHeader(&self->Functions, i);
            Module.Tidy((std.basic_string*) header, true, 0);
            Module.delete(header);
        }
        Module.delete((void*) *(int*) ((byte*) &self->Functions + 4));
        Module.delete(self->Constants);
        Module.delete(self->Code);
    }

    public static void Reset(IScript* self)
    {
        if (self->CodeSize == 0)
        {
            return;
        }
        *(int*) ((byte*) self->Instance + 16) = 0;
        var record = CurrentRecord(self);
        record[0] = 0;
        record[1] = *(int*) ((byte*) Module.GetFunctionHeader(&self->Functions, 0) + 28);
        record[2] = 0;
        record[3] = 0;
        self->Ended = false;
    }

    /// <summary>
    /// The current activation record: function, PC, SP and BSP.
    /// </summary>
    static int* CurrentRecord(IScript* self)
    {
        var instance = (byte*) self->Instance;
        return (int*) Module.GetActivationStackItem((ActivationStack*) (instance + 8), (uint) *(int*) (instance + 16));
    }

    static int* Item(IScript* self, int index)
    {
        return (int*) Module.GetStackItem(Module.GetInstanceStack(self->Instance), (uint) index);
    }

    public static bool Step(IScript* self)
    {
        var record = CurrentRecord(self);
        if (self->Ended || self->CodeSize <= (uint) record[1])
        {
            self->Ended = true;
            return false;
        }
        var pc = self->Code + record[1];
        var o1 = Size(*pc) > 1 ? *(int*) (pc + 1) : 0;
        int popped = 0, pushed = 0;
        switch (*pc)
        {
            case Push: case Arg: pushed = 1; break;
            case Add: case Sub: case Mul: popped = 2; pushed = 1; break;
            case Ret: popped = 1; break;
        }
        var sp = record[2];
        if (sp - popped < record[3] || Module.GetStackCapacity(Module.GetInstanceStack(self->Instance)) < (uint) (sp - popped + pushed))
        {
            self->Ended = true;
            return true;
        }
        switch (*pc)
        {
            case Push:
                *Item(self, sp) = *(int*) (self->Constants + o1);
                break;
            case Arg:
                *Item(self, sp) = *Item(self, record[3] + o1);
                break;
            case Add:
                *Item(self, sp - 2) += *Item(self, sp - 1);
                break;
            case Sub:
                *Item(self, sp - 2) -= *Item(self, sp - 1);
                break;
            case Mul:
                *Item(self, sp - 2) *= *Item(self, sp - 1);
                break;
            case Call:
                var instance = (int*) self->Instance;
                if (instance[4] + 1 == instance[3])
                {
                    self->Ended = true;
                    return true;
                }
                record[1] += Size(Call);
                instance[4]++;
                var callee = CurrentRecord(self);
                callee[0] = o1;
                callee[1] = *(int*) ((byte*) Module.GetFunctionHeader(&self->Functions, o1) + 28);
                callee[2] = sp;
                callee[3] = sp - *(int*) (pc + 5);
                return true;
            case Ret:
                if (((int*) self->Instance)[4] == 0)
                {
                    self->Ended = true;
                    return true;
                }
                var result = *Item(self, sp - 1);
                var bsp = record[3];
                ((int*) self->Instance)[4]--;
                record = CurrentRecord(self);
                *Item(self, bsp) = result;
                record[2] = bsp + 1;
                return true;
            case End:
                self->Ended = true;
                return true;
        }
        record[2] = sp - popped + pushed;
        record[1] += Size(*pc);
        return true;
    }

    static int Size(byte opcode)
    {
        return 1 + 4 * OperandCounts[opcode];
    }

    public static void Stop(IScript* self)
    {
        self->Ended = true;
    }

    public static uint Disassemble(IScript* self, uint address, out string mnemonic, out string o1, out string o2)
    {
        var opcode = self->Code[address];
        var operands = (int*) (self->Code + address + 1);
        mnemonic = Mnemonics[opcode];
        o1 = OperandCounts[opcode] > 0 ? operands[0].ToString() : "";
        o2 = OperandCounts[opcode] > 1 ? operands[1].ToString() : "";
        return (uint) Size(opcode);
    }
}
