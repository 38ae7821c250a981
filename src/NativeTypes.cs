/*
 * Empty sequential structs whose Size attribute alone sets sizeof and pointer steps, so blocks can
 * be allocated and arrays indexed in native units; for example, sizeof(StackItem) is 16, so a
 * 256-item stack takes 4096 bytes.
 */
using System.Runtime.InteropServices;

// The native types that Module.cs and Form1.cs reach by byte offsets: each holds only its size.

namespace std
{
    /// <summary>
    /// 28 bytes: StringTests reads the capacity at offset 24 and expects a string of up to fifteen
    /// chars to keep its chars inline at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    public struct basic_string
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct _String_val
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    public struct _String_base
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    public struct char_allocator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    public struct allocator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct vector
    {
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct iterator
        {
        }

        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct const_iterator
        {
        }
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct _s__ThrowInfo
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
public struct CFunctionInstance
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct ValueStack
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct ActivationStack
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct FunctionTable
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct StackItem
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
public struct ActivationStackItem
{
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
public struct FUNCTION_HEADER
{
}
