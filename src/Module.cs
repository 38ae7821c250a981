/*
 * Launches a Windows Forms window and supplies pointer-level helpers for a native string layout, a
 * vector of function-header pointers, and a function instance's value and activation stacks. The
 * string helpers share one layout. While the capacity at offset 24 is below 16, the chars sit
 * inline from offset 4; otherwise offset 4 holds a heap pointer. The size is at offset 20, with a
 * 0 after the last char. Grow chooses between Reallocate and Tidy, and every size change goes
 * through SetSize so the terminator moves with it. Memory, copying and error raising are handed to
 * extern native routines.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
[assembly: AssemblyVersion("1.0.1783.29512")]

internal partial class Module
{
    /// <summary>
    /// Largest uint. Passed as a count to Erase it means "to the end", because Erase clamps the
    /// count to the chars that remain.
    /// </summary>
    public const uint npos = uint.MaxValue;

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int MessageBoxA(HWND__* p0, sbyte* p1, sbyte* p2, uint p3);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CallNative(int p0, void** p1);

    [DllImport("crt")]
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* AllocateNative(uint p0);

    /// <summary>
    /// Erase and AssignSubstring call this when an offset lies past the string's size, before
    /// touching any memory.
    /// </summary>
    [DllImport("crt")]
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void ThrowOutOfRange(std._String_base* p0);

    /// <summary>
    /// Standard C copy, whose regions must not overlap. CopyChars only uses it between two distinct
    /// buffers.
    /// </summary>
    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

    /// <summary>
    /// Handles overlapping regions, which Erase needs when it shifts the tail left within one
    /// buffer.
    /// </summary>
    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    /// <summary>
    /// Grow calls this when the requested size exceeds GetMaxSize.
    /// </summary>
    [DllImport("crt")]
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void ThrowLengthError(std._String_base* p0);

    [DllImport("crt")]
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxDetectRethrow(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Raw byte allocation behind AllocateChars. One byte per char, since chars are sbyte.
    /// </summary>
    [DllImport("crt")]
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint _WinMainCRTStartup();

    public static unsafe void AssignChar(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }

    /// <summary>
    /// The count is in chars, which equals bytes because each char is one sbyte. Returns the
    /// destination that memcpy hands back.
    /// </summary>
    public static unsafe sbyte* CopyChars(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        return (sbyte*) memcpy(_First1, _First2, _Count);
    }

    public static unsafe sbyte* MoveChars(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        return (sbyte*) memmove(_First1, _First2, _Count);
    }

    /// <summary>
    /// The allocator holds no state, so construction copies nothing and returns self.
    /// </summary>
    [SpecialName]
    public static unsafe std.allocator* ConstructAllocator(std.allocator* self, std.allocator* _Other)
    {
        return self;
    }

    /// <summary>
    /// The value stack sits at offset 0 of the instance, so the instance pointer is reinterpreted
    /// directly.
    /// </summary>
    public static unsafe ValueStack* GetInstanceStack(CFunctionInstance* self)
    {
        return (ValueStack*) self;
    }

    /// <summary>
    /// Index of the current entry is read from offset 16 and the array from offset 8. The three
    /// accessors read PC, SP and BSP, the ints at offsets 4, 8 and 12 of that entry.
    /// </summary>
    public static unsafe uint GetCurrentPC(CFunctionInstance* self)
    {
        // Example: with index 2 stored at offset 16, the entry is 2 * 20 = 40 bytes into the
        // array, and PC is read 4 bytes into that entry.
        return (uint) *(int*) ((byte*) GetActivationStackItem((ActivationStack*) ((byte*) self + 8), (uint) *(int*) ((byte*) self + 16)) + 4);
    }

    public static unsafe uint GetCurrentSP(CFunctionInstance* self)
    {
        return (uint) *(int*) ((byte*) GetActivationStackItem((ActivationStack*) ((byte*) self + 8), (uint) *(int*) ((byte*) self + 16)) + 8);
    }

    public static unsafe uint GetCurrentBSP(CFunctionInstance* self)
    {
        return (uint) *(int*) ((byte*) GetActivationStackItem((ActivationStack*) ((byte*) self + 8), (uint) *(int*) ((byte*) self + 16)) + 12);
    }

    /// <summary>
    /// All four parameters are ignored. The thread is put in a single-threaded apartment as Windows
    /// Forms expects, then Application.Run blocks until the form closes, and 0 becomes the exit
    /// code.
    /// </summary>
    public static unsafe int WinMain(HINSTANCE__* hInstance, HINSTANCE__* hPrevInstance, sbyte* lpCmdLine, int nCmdShow)
    {
        var thread = Thread.CurrentThread;
        if (thread.ApartmentState != ApartmentState.STA)
        {
            thread.ApartmentState = ApartmentState.STA;
        }
        var form = new Debugger1.Form1();
        Application.Run(form);
        return 0;
    }

    [STAThread]
    public static unsafe int Main()
    {
        // Supplies nulls and a show flag of 1, none of which WinMain reads.
        return WinMain(null, null, null, 1);
    }

    /// <summary>
    /// Reads the int at offset 4; offset 0 holds the item array pointer that GetStackItem uses.
    /// </summary>
    public static unsafe uint GetStackCapacity(ValueStack* self)
    {
        return (uint) *(int*) ((byte*) self + 4);
    }

    /// <summary>
    /// Replaces self with at most _Count chars of _Right starting at _Roff. Example: _Right
    /// "abcdef", _Roff 2, _Count 10 gives length min(10, 4) = 4, so self becomes "cdef".
    /// </summary>
    public static unsafe std.basic_string* AssignSubstring(std.basic_string* self, std.basic_string* _Right, uint _Roff, uint _Count)
    {
        if (GetSize(_Right) < _Roff)
        {
            ThrowOutOfRange((std._String_base*) self);
        }
        var length = GetSize(_Right) - _Roff;
        if (_Count < length)
        {
            length = _Count;
        }
        // When both are the same string, the range is cut out in place. The tail after it is
        // erased first, then the prefix; erasing the prefix first would shift the tail's offsets.
        if (self == _Right)
        {
            Erase(self, _Roff + length, npos);
            Erase(self, 0, _Roff);
        }
        else
        {
            // For length 0, Grow already sets the size to 0 and returns false, so an empty range
            // skips the copy.
            if (Grow(self, length, false))
            {
                CopyChars(GetBuffer(self), GetConstBuffer(_Right) + _Roff, length);
                SetSize(self, length);
            }
        }
        return self;
    }

    /// <summary>
    /// With _Built set and a heap buffer, moves the first _Newsize chars back inline and frees the
    /// heap buffer. In every case it then marks capacity 15 (inline mode) and sets the size.
    /// _Newsize must be at most 15 to fit inline; Grow passes at most 15 and Reallocate passes 0.
    /// </summary>
    public static unsafe void Tidy(std.basic_string* self, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
    {
        if (_Built)
        {
            if (16u <= (uint) *(int*) ((byte*) self + 24))
            {
                // The heap pointer is saved first because the inline chars overwrite the same slot
                // at offset 4.
                sbyte* buffer = (sbyte*) (*(int*) ((byte*) self + 4));
                if (0 < _Newsize)
                {
                    CopyChars((sbyte*) ((byte*) self + 4), buffer, _Newsize);
                }
                // Capacity + 1 covers the terminator byte, though Deallocate ignores the count.
                Deallocate((std.char_allocator*) self, buffer, (uint) *(int*) ((byte*) self + 24) + 1);
            }
        }
        *(int*) ((byte*) self + 24) = 15;
        SetSize(self, _Newsize);
    }

    /// <summary>
    /// Stores the size at offset 20 and ends the chars with a 0 after it.
    /// </summary>
    public static unsafe void SetSize(std.basic_string* self, uint _Newsize)
    {
        *(int*) ((byte*) self + 20) = (int) _Newsize;
        // A byte after the size is always reserved, since every allocation asks for capacity + 1.
        sbyte terminator = 0;
        AssignChar(GetBuffer(self) + _Newsize, &terminator);
    }

    /// <summary>
    /// Moves the first _Oldlen chars to a new heap buffer of capacity _Newsize | 15.
    /// </summary>
    public static unsafe void Reallocate(std.basic_string* self, uint _Newsize, uint _Oldlen)
    {
        // OR with 15 rounds up so the low four bits are set, e.g. _Newsize 20 gives 31, allocated
        // as 32 bytes with room for the terminator. Grow only calls here with _Newsize at least
        // 16, so capacity is at least 16 and GetBuffer switches to heap mode.
        var capacity = _Newsize | 15;
        sbyte* buffer = Allocate((std.char_allocator*) self, capacity + 1);
        if (0 < _Oldlen)
        {
            CopyChars(buffer, GetBuffer(self), _Oldlen);
        }
        // Tidy with 0 frees any old heap buffer, so the copy of the old chars must happen before
        // it.
        Tidy(self, true, 0);
        *(int*) ((byte*) self + 4) = (int) buffer;
        *(int*) ((byte*) self + 24) = (int) capacity;
        // The size stays _Oldlen; callers write the new chars and set the final size.
        SetSize(self, _Oldlen);
    }

    /// <summary>
    /// Same test as GetBuffer: a capacity of 16 or more means the heap pointer at offset 4 is in
    /// use, otherwise the chars start inline at offset 4.
    /// </summary>
    public static unsafe sbyte* GetConstBuffer(std.basic_string* self)
    {
        if (16u <= (uint) *(int*) ((byte*) self + 24))
        {
            var buffer = (sbyte*) (*(int*) ((byte*) self + 4));
            return buffer;
        }
        var inlineBuffer = (sbyte*) ((byte*) self + 4);
        return inlineBuffer;
    }

    [SpecialName]
    public static unsafe std._String_val* ConstructStringValue(std._String_val* self, std.char_allocator* _Al)
    {
        CopyCharAllocator((std.char_allocator*) self, _Al);
        return self;
    }

    [SpecialName]
    public static unsafe std.char_allocator* CopyCharAllocator(std.char_allocator* self, std.char_allocator* _Other)
    {
        return self;
    }

    /// <summary>
    /// Removes up to _Count chars at _Off, clamped to what remains. Example: size 10, _Off 7,
    /// _Count npos clamps to 3, moves 0 tail chars and sets the size to 7.
    /// </summary>
    public static unsafe std.basic_string* Erase(std.basic_string* self, uint _Off, uint _Count)
    {
        if ((uint) *(int*) ((byte*) self + 20) < _Off)
        {
            ThrowOutOfRange((std._String_base*) self);
        }
        if ((uint) (*(int*) ((byte*) self + 20) - (int) _Off) < _Count)
        {
            _Count = (uint) *(int*) ((byte*) self + 20) - _Off;
        }
        if (0 < _Count)
        {
            // memmove is used because source and destination lie in the same buffer and overlap.
            MoveChars(GetBuffer(self) + _Off, GetBuffer(self) + _Off + _Count, (uint) *(int*) ((byte*) self + 20) - _Off - _Count);
            SetSize(self, (uint) *(int*) ((byte*) self + 20) - _Count);
        }
        return self;
    }

    public static unsafe uint GetSize(std.basic_string* self)
    {
        return (uint) *(int*) ((byte*) self + 20);
    }

    /// <summary>
    /// Makes room for _Newsize chars and reports whether that size is nonzero. Reallocation keeps
    /// the current chars. With _Trim and a target below 16 it drops back inline, keeping
    /// min(_Newsize, size) chars. A zero target without trim just empties the string.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool Grow(std.basic_string* self, uint _Newsize, [MarshalAs(UnmanagedType.U1)]
    bool _Trim)
    {
        if (GetMaxSize(self) < _Newsize)
        {
            ThrowLengthError((std._String_base*) self);
        }
        if ((uint) *(int*) ((byte*) self + 24) < _Newsize)
        {
            // The capacity at offset 24 excludes the terminator, so a request equal to the
            // capacity already fits.
            Reallocate(self, _Newsize, (uint) *(int*) ((byte*) self + 20));
        }
        else
        {
            if (_Trim && _Newsize < 16)
            {
                uint keptSize;
                if (_Newsize < (uint) *(int*) ((byte*) self + 20))
                {
                    keptSize = _Newsize;
                }
                else
                {
                    keptSize = (uint) *(int*) ((byte*) self + 20);
                }
                Tidy(self, true, keptSize);
            }
            else
            {
                if (_Newsize == 0)
                {
                    SetSize(self, 0);
                }
            }
        }
        return 0 < _Newsize;
    }

    public static unsafe sbyte* GetBuffer(std.basic_string* self)
    {
        if (16u <= (uint) *(int*) ((byte*) self + 24))
        {
            var buffer = (sbyte*) (*(int*) ((byte*) self + 4));
            return buffer;
        }
        var inlineBuffer = (sbyte*) ((byte*) self + 4);
        return inlineBuffer;
    }

    public static unsafe void Deallocate(std.char_allocator* self, sbyte* _Ptr, uint _Count)
    {
        delete(_Ptr);
    }

    /// <summary>
    /// One less than the allocator limit, leaving a byte for the terminator, with a floor of 1.
    /// </summary>
    public static unsafe uint GetMaxSize(std.basic_string* self)
    {
        var maxCount = GetAllocatorMaxSize((std.char_allocator*) self);
        uint maxSize;
        if (maxCount <= 1)
        {
            maxSize = 1;
        }
        else
        {
            maxSize = maxCount - 1;
        }
        return maxSize;
    }

    public static unsafe sbyte* Allocate(std.char_allocator* self, uint _Count)
    {
        return AllocateChars(_Count, null);
    }

    public static unsafe uint GetAllocatorMaxSize(std.char_allocator* self)
    {
        uint maxCount = uint.MaxValue;
        uint result;
        if (0 < maxCount)
        {
            result = maxCount;
        }
        else
        {
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Items are 16 bytes, addressed from the array pointer at offset 0, so index 3 lands 48 bytes
    /// in.
    /// </summary>
    public static unsafe StackItem* GetStackItem(ValueStack* self, uint index)
    {
        var address = *(int*) self + (int) index * 16;
        return (StackItem*) address;
    }

    /// <summary>
    /// Entries are 20 bytes, so index 2 lands 40 bytes past the array pointer read from offset 0.
    /// </summary>
    public static unsafe ActivationStackItem* GetActivationStackItem(ActivationStack* self, uint index)
    {
        var address = *(int*) self + (int) index * 20;
        return (ActivationStackItem*) address;
    }

    public static unsafe uint GetFunctionCount(FunctionTable* self)
    {
        var count = GetVectorSize((std.vector*) self);
        return count;
    }

    /// <summary>
    /// Slot index holds a pointer to a header, which is read and returned.
    /// </summary>
    public static unsafe FUNCTION_HEADER* GetFunctionHeader(FunctionTable* self, int index)
    {
        var header = (FUNCTION_HEADER*) (*(int*) GetSlot((std.vector*) self, (uint) index));
        return header;
    }

    /// <summary>
    /// Builds an iterator at the first slot, moves it _Pos slots, and returns that slot's address.
    /// </summary>
    public static unsafe FUNCTION_HEADER** GetSlot(std.vector* self, uint _Pos)
    {
        var begin = new std.vector.iterator();
        return Dereference(Advance(GetBegin(self, &begin), (int) _Pos));
    }

    public static unsafe sbyte* AllocateChars(uint _Count, sbyte* _Tag)
    {
        return (sbyte*) @new(_Count);
    }

    /// <summary>
    /// Offset 4 holds the first element and offset 8 the end. The byte difference shifted right by
    /// 2 counts 4-byte pointers, e.g. 24 bytes gives 6. A null begin means an empty vector.
    /// </summary>
    public static unsafe uint GetVectorSize(std.vector* self)
    {
        int count;
        if (*(int*) ((byte*) self + 4) == 0)
        {
            count = 0;
        }
        else
        {
            count = (*(int*) ((byte*) self + 8) - *(int*) ((byte*) self + 4)) >> 2;
        }
        return (uint) count;
    }

    public static unsafe std.vector.iterator* GetBegin(std.vector* self, std.vector.iterator* result)
    {
        ConstructIterator(result, (FUNCTION_HEADER**) (*(int*) ((byte*) self + 4)));
        return result;
    }

    public static unsafe FUNCTION_HEADER** Dereference(std.vector.iterator* self)
    {
        var current = DereferenceConst((std.vector.const_iterator*) self);
        return current;
    }

    [SpecialName]
    public static unsafe std.vector.iterator* ConstructIterator(std.vector.iterator* self, FUNCTION_HEADER** _Ptr)
    {
        ConstructConstIterator((std.vector.const_iterator*) self, _Ptr);
        return self;
    }

    /// <summary>
    /// Each step is 4 bytes, the width of one pointer slot as stored by this code.
    /// </summary>
    public static unsafe std.vector.iterator* Advance(std.vector.iterator* self, int _Off)
    {
        *(int*) self += _Off * 4;
        return self;
    }

    public static unsafe FUNCTION_HEADER** DereferenceConst(std.vector.const_iterator* self)
    {
        // The iterator is just the slot pointer stored at its offset 0.
        var current = (FUNCTION_HEADER**) (*(int*) self);
        return current;
    }

    [SpecialName]
    public static unsafe std.vector.const_iterator* ConstructConstIterator(std.vector.const_iterator* self, FUNCTION_HEADER** _Ptr)
    {
        *(int*) self = (int) _Ptr;
        return self;
    }
}
