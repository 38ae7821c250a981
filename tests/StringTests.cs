/*
 * Builds std::string blocks by hand: Tidy, then Grow, then the chars, then SetSize. Each result is
 * checked through Text, which also requires a zero after the last char, and through Capacity,
 * which reads the int at offset 24.
 */
using Xunit;

namespace Debugger1.Tests
{
    /// <summary>
    /// The std::string code in Module.cs, on a string whose block comes from Module.@new.
    /// </summary>
    public unsafe class StringTests
    {
        /// <summary>
        /// Chars are cast to sbyte, so only codes below 128 keep their value.
        /// </summary>
        static std.basic_string* Make(string text)
        {
            var self = (std.basic_string*) Module.@new(28);
            Module.Tidy(self, false, 0);
            fixed (char* chars = text)
            {
                Module.Grow(self, (uint) text.Length, false);
                for (var i = 0; i < text.Length; i++)
                {
                    Module.GetBuffer(self)[i] = (sbyte) chars[i];
                }
                Module.SetSize(self, (uint) text.Length);
            }
            return self;
        }

        static string Text(std.basic_string* self)
        {
            Assert.Equal(0, Module.GetConstBuffer(self)[Module.GetSize(self)]);
            return new string(Module.GetConstBuffer(self), 0, (int) Module.GetSize(self));
        }

        static uint Capacity(std.basic_string* self)
        {
            return *(uint*) ((byte*) self + 24);
        }

        [Fact]
        public void AssignSubstringOfItselfKeepsOnlyThePart()
        {
            var self = Make("0123456789");
            // Source and destination are the same string, so the part 3456 must survive the move
            // to the start.
            Module.AssignSubstring(self, self, 3, 4);
            Assert.Equal("3456", Text(self));
        }

        [Fact]
        public void EraseClampsACountPastTheEnd()
        {
            var self = Make("0123456789");
            Module.Erase(self, 3, 20);
            Assert.Equal("012", Text(self));
        }

        [Fact]
        public void GrowPastFifteenCharsMovesThemToTheHeap()
        {
            var self = Make("short");
            Assert.True(Module.Grow(self, 40, false));
            // The test expects 47 rather than 40, so a request is rounded up. Past fifteen chars,
            // the buffer is no longer at offset 4.
            Assert.Equal(47u, Capacity(self));
            Assert.True(Module.GetConstBuffer(self) != (sbyte*) ((byte*) self + 4));
            Assert.Equal("short", Text(self));
        }

        [Fact]
        public void GrowWithTrimMovesAHeapStringBackInline()
        {
            var longer = Make("abcdefghijklmnopqrst");
            // Trimming a 20-char heap string to 5 returns the capacity to the inline 15 and cuts
            // the text to five chars.
            Module.Grow(longer, 5, true);
            Assert.Equal(15u, Capacity(longer));
            Assert.Equal("abcde", Text(longer));

            var shorter = Make("abc");
            Module.Grow(shorter, 20, false);
            // A trim to 10 after growing to 20 also returns to 15, and the three chars stay.
            Module.Grow(shorter, 10, true);
            Assert.Equal(15u, Capacity(shorter));
            Assert.Equal("abc", Text(shorter));
        }
    }
}
