/*
 * Drives a shown Form1 the way a user would: script text is written to a temp file and loaded
 * through LoadScript, and the private menu handlers are invoked by reflection. The checks then
 * read private fields back. Rows joins each ListView row's subitems with spaces, so an empty
 * column shows as a double space. State gives PC, SP, BSP and the marked row's address, or "-"
 * when no row is marked. xUnit makes a new form for each test and closes it in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Debugger1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Debugger1.Tests
{
    /// <summary>
    /// The jobs as a user runs them from the window: the form's own handlers on a shown Form1.
    /// </summary>
    public class FormTests : IDisposable
    {
        /// <summary>
        /// Constants are 2, 40 and 3. Push and arg take 5 bytes, call takes 9 and the rest take 1,
        /// so main spans 0 to 26 and add spans 26 to 38, as the expected listing shows.
        /// </summary>
        const string Example = "; (2 + 40) * 3, the sum made by a call\nconst 2\nconst 40\nconst 3\n"
            + "function main\npush 0\npush 1\ncall 1 2\npush 2\nmul\nend\n"
            + "function add\narg 0\narg 1\nadd\nret\n";
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        readonly Form1 form = new Form1();

        public FormTests()
        {
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
        }

        internal static string WriteScript(string text)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(path, text);
            return path;
        }

        internal bool Load(string text)
        {
            return form.LoadScript(WriteScript(text));
        }

        internal void Click(string handler)
        {
            // The handlers are private, so they are found by name and invoked with the form as
            // sender; a misspelled name gives a null MethodInfo, and the Invoke then throws.
            typeof(Form1).GetMethod(handler, Private).Invoke(form, new object[] { form, EventArgs.Empty });
        }

        internal T Field<T>(string name)
        {
            return (T) typeof(Form1).GetField(name, Private).GetValue(form);
        }

        internal string[] Rows(string list)
        {
            return Field<ListView>(list).Items.Cast<ListViewItem>()
                .Select(item => string.Join(" ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text)))
                .ToArray();
        }

        /// <summary>PC, SP and BSP as the labels show them, then the marked row's address.</summary>
        internal string State()
        {
            var marked = Field<ListViewItem>("m_CurrInstruction");
            return string.Join(" ", Field<Label>("lblPCd").Text, Field<Label>("lblSPd").Text, Field<Label>("lblBSPd").Text,
                marked == null ? "-" : marked.Text);
        }

        [Fact]
        public void LoadShowsListingFunctionsConstantsAndStartState()
        {
            Assert.True(Load(Example));
            var rows = Rows("lstscript");
            Assert.Equal(new[] { "0 push 0  5", "5 push 1  5", "10 call 1 2 9", "19 push 2  5", "24 mul   1",
                "25 end   1", "26 arg 0  5", "31 arg 1  5", "36 add   1", "37 ret   1" }, rows);
            Assert.Equal(new[] { "main 0 26", "add 26 38" }, Rows("lstFunctions"));
            Assert.Equal(new[] { "0 2", "1 40", "2 3" }, Rows("lstct"));
            Assert.Equal("0 0 0 0", State());
            Assert.Empty(Rows("lstStack"));
        }

        [Fact]
        public void StepExecutesOneInstruction()
        {
            Load(Example);
            Click("mnuDebugStep_Click");
            Click("mnuDebugStep_Click");
            // push 0 and push 1 leave 2 and 40 on the stack, so SP is 2 and PC is on the call at
            // 10.
            Assert.Equal("10 2 0 10", State());
            Assert.Equal(new[] { "0 2", "1 40" }, Rows("lstStack"));
            Click("mnuDebugStep_Click");
            // The call with two arguments enters add at 26 with SP 2 and BSP 0, so add's arguments
            // are the two items main pushed.
            Assert.Equal("26 2 0 26", State());
        }

        [Fact]
        public void RunShowsTheEndState()
        {
            Load(Example);
            Click("mnuDebugRun_Click");
            // add leaves 42 in item 0, then push 2 and mul make 42 * 3 = 126, and end stops with
            // PC still on 25.
            Assert.Equal("25 1 0 25", State());
            Assert.Equal(new[] { "0 126" }, Rows("lstStack"));
        }

        [Fact]
        public void StopRemovesTheMarkAndHoldsStepAndRun()
        {
            Load(Example);
            Click("mnuDebugStep_Click");
            Click("mnudebugStop_Click");
            Click("mnuDebugStep_Click");
            Click("mnuDebugRun_Click");
            // Only the first step ran. After Stop, no row is marked and neither Step nor Run moves
            // the state.
            Assert.Equal("5 1 0 -", State());
        }

        [Fact]
        public void RestartGoesBackToTheStartState()
        {
            Load(Example);
            Click("mnuDebugRun_Click");
            Click("mnudebugRestart_Click");
            Assert.Equal("0 0 0 0", State());
            Assert.Empty(Rows("lstStack"));
            Click("mnuDebugStep_Click");
            Assert.Equal("5 1 0 5", State());
        }

        [Fact]
        public void DebugMenuDoesNothingWithoutAScript()
        {
            Click("mnuDebugStep_Click");
            Click("mnuDebugRun_Click");
            Click("mnudebugStop_Click");
            Click("mnudebugRestart_Click");
            Assert.Equal("0 0 0 -", State());
            Assert.Empty(Rows("lstscript"));
        }

        [Fact]
        public void ARefusedScriptLeavesTheWindowAsItWas()
        {
            Load(Example);
            Click("mnuDebugStep_Click");
            // The unknown instruction makes the load return false, and the old ten-row listing and
            // its stepped state remain.
            Assert.False(Load("function main\npush 0\njump 3\n"));
            Assert.Equal(10, Rows("lstscript").Length);
            Assert.Equal("5 1 0 5", State());
            Click("mnuDebugStep_Click");
            Assert.Equal("10 2 0 10", State());
        }

        [Fact]
        public void FindCodeGivesTheRowOfAnAddress()
        {
            Load(Example);
            var findCode = typeof(Form1).GetMethod("FindCode", Private);
            // Addresses 0, 24 (mul) and 37 (ret) map to listing rows 0, 4 and 9.
            Assert.Equal(new[] { 0, 4, 9 }, new[] { 0, 24, 37 }.Select(address => (int) findCode.Invoke(form, new object[] { address, 0, 9 })));
        }

        [Fact]
        public void EndlessRecursionStopsWhenEveryRecordIsInUse()
        {
            Load("const 7\nfunction main\npush 0\ncall 0 0\n");
            Click("mnuDebugRun_Click");
            // Each level pushes one item and calls main with no arguments. The call is refused
            // once all 64 records are in use, leaving depth 63, 64 items, BSP 63 and PC on the
            // call at 5.
            Assert.Equal("5 64 63 5", State());
            Assert.Equal(64, Rows("lstStack").Length);
            Click("mnuDebugStep_Click");
            Assert.Equal("5 64 63 5", State());
        }

        [Fact]
        public void APopBelowBspStopsTheScript()
        {
            Load("const 7\nfunction main\npush 0\npush 0\ncall 1 1\nend\nfunction callee\nadd\nret\n");
            Click("mnuDebugRun_Click");
            // callee gets one argument, so BSP is 1 at SP 2. Its add needs two items above BSP, so
            // the script stops at 20 with nothing changed.
            Assert.Equal("20 2 1 20", State());
        }

        [Fact]
        public void ALongFunctionNameShowsWhole()
        {
            Load("function a_name_of_more_than_fifteen_chars\nend\n");
            // A name longer than the fifteen inline chars is still listed whole, with start 0 and
            // end 1.
            Assert.Equal(new[] { "a_name_of_more_than_fifteen_chars 0 1" }, Rows("lstFunctions"));
        }
    }
}
