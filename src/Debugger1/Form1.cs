/*
 * Provides a Windows Forms debugger view over a native script engine, which it reaches through raw
 * pointers. Form1_Load creates the engine object and keeps the stack list view. Loading a script
 * converts the path to a native byte string and loads it. It then fills the disassembly, function
 * and constant lists and calls ShowState. Step, Run and Restart advance or reset the engine, and
 * ShowState then refreshes the PC, SP and BSP labels, the stack list and the yellow row highlight.
 * Every handler dereferences theScript, so Form1_Load must run before any menu action.
 */
using System;

namespace Debugger1
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	unsafe public partial class Form1 : System.Windows.Forms.Form
	{
		private IScript*theScript;
		/// <summary>
		/// The row highlighted as the current PC instruction, or null. UnmarkInstruction restores
		/// its color before another row is marked, and LoadScript drops it because the rows are
		/// rebuilt.
		/// </summary>
		private System.Windows.Forms.ListViewItem m_CurrInstruction;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuScript;
		private System.Windows.Forms.MenuItem mnuScriptLoad;
		private System.Windows.Forms.MenuItem mnuDebug;
		private System.Windows.Forms.MenuItem mnuDebugRun;
		private System.Windows.Forms.MenuItem mnuDebugStep;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.ListView lstStack;
		private System.Windows.Forms.ColumnHeader clmnIndex;
		private System.Windows.Forms.ColumnHeader clmnValue;
		private System.Windows.Forms.ListView lstscript;
		private System.Windows.Forms.ColumnHeader clmnInstruction;
		private System.Windows.Forms.Label lblStack;
		private System.Windows.Forms.ListView lstct;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Label lblct;
		private System.Windows.Forms.ColumnHeader clmnadress;
		private System.Windows.Forms.ColumnHeader clmnInstructionSize;
		private System.Windows.Forms.MenuItem mnudebugStop;
		private System.Windows.Forms.ListView lstFunctions;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.Label lblFunctions;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader clmnO1;
		private System.Windows.Forms.ColumnHeader clmnO2;
		private System.Windows.Forms.Label lblPCs;
		private System.Windows.Forms.Label lblPCd;
		private System.Windows.Forms.Label lblSPd;
		private System.Windows.Forms.Label lblSPs;
		private System.Windows.Forms.Label lblBSPd;
		private System.Windows.Forms.Label lblBSPs;
		private System.Windows.Forms.MenuItem mnudebugRestart;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuScript = new System.Windows.Forms.MenuItem();
			this.mnuScriptLoad = new System.Windows.Forms.MenuItem();
			this.mnuDebug = new System.Windows.Forms.MenuItem();
			this.mnuDebugRun = new System.Windows.Forms.MenuItem();
			this.mnuDebugStep = new System.Windows.Forms.MenuItem();
			this.mnudebugStop = new System.Windows.Forms.MenuItem();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.lstStack = new System.Windows.Forms.ListView();
			this.clmnIndex = new System.Windows.Forms.ColumnHeader();
			this.clmnValue = new System.Windows.Forms.ColumnHeader();
			this.lstscript = new System.Windows.Forms.ListView();
			this.clmnadress = new System.Windows.Forms.ColumnHeader();
			this.clmnInstruction = new System.Windows.Forms.ColumnHeader();
			this.clmnO1 = new System.Windows.Forms.ColumnHeader();
			this.clmnO2 = new System.Windows.Forms.ColumnHeader();
			this.clmnInstructionSize = new System.Windows.Forms.ColumnHeader();
			this.lblStack = new System.Windows.Forms.Label();
			this.lstct = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.lblct = new System.Windows.Forms.Label();
			this.lstFunctions = new System.Windows.Forms.ListView();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.lblFunctions = new System.Windows.Forms.Label();
			this.lblPCs = new System.Windows.Forms.Label();
			this.lblPCd = new System.Windows.Forms.Label();
			this.lblSPd = new System.Windows.Forms.Label();
			this.lblSPs = new System.Windows.Forms.Label();
			this.lblBSPd = new System.Windows.Forms.Label();
			this.lblBSPs = new System.Windows.Forms.Label();
			this.mnudebugRestart = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuScript,
																					  this.mnuDebug});
			// 
			// mnuScript
			// 
			this.mnuScript.Index = 0;
			this.mnuScript.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuScriptLoad});
			this.mnuScript.Text = "Script";
			// 
			// mnuScriptLoad
			// 
			this.mnuScriptLoad.Index = 0;
			this.mnuScriptLoad.Text = "Load...";
			this.mnuScriptLoad.Click += new System.EventHandler(this.mnuScriptLoad_Click);
			// 
			// mnuDebug
			// 
			this.mnuDebug.Index = 1;
			this.mnuDebug.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.mnuDebugRun,
																					 this.mnuDebugStep,
																					 this.mnudebugStop,
																					 this.mnudebugRestart});
			this.mnuDebug.Text = "Debug";
			// 
			// mnuDebugRun
			// 
			this.mnuDebugRun.Index = 0;
			this.mnuDebugRun.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.mnuDebugRun.Text = "Run";
			this.mnuDebugRun.Click += new System.EventHandler(this.mnuDebugRun_Click);
			// 
			// mnuDebugStep
			// 
			this.mnuDebugStep.Index = 1;
			this.mnuDebugStep.Shortcut = System.Windows.Forms.Shortcut.F10;
			this.mnuDebugStep.Text = "Step";
			this.mnuDebugStep.Click += new System.EventHandler(this.mnuDebugStep_Click);
			// 
			// mnudebugStop
			// 
			this.mnudebugStop.Index = 2;
			this.mnudebugStop.Text = "Stop";
			this.mnudebugStop.Click += new System.EventHandler(this.mnudebugStop_Click);
			// 
			// lstStack
			// 
			this.lstStack.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lstStack.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					   this.clmnIndex,
																					   this.clmnValue});
			this.lstStack.Location = new System.Drawing.Point(392, 376);
			this.lstStack.Name = "lstStack";
			this.lstStack.Size = new System.Drawing.Size(360, 96);
			this.lstStack.TabIndex = 1;
			this.lstStack.View = System.Windows.Forms.View.Details;
			// 
			// clmnIndex
			// 
			this.clmnIndex.Text = "Index";
			// 
			// clmnValue
			// 
			this.clmnValue.Text = "Value";
			this.clmnValue.Width = 200;
			// 
			// lstscript
			// 
			this.lstscript.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.clmnadress,
																						this.clmnInstruction,
																						this.clmnO1,
																						this.clmnO2,
																						this.clmnInstructionSize});
			this.lstscript.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lstscript.ForeColor = System.Drawing.Color.Green;
			this.lstscript.Location = new System.Drawing.Point(8, 8);
			this.lstscript.Name = "lstscript";
			this.lstscript.Size = new System.Drawing.Size(376, 464);
			this.lstscript.TabIndex = 2;
			this.lstscript.View = System.Windows.Forms.View.Details;
			// 
			// clmnadress
			// 
			this.clmnadress.Text = "Adress";
			// 
			// clmnInstruction
			// 
			this.clmnInstruction.Text = "Instruction";
			this.clmnInstruction.Width = 100;
			// 
			// clmnO1
			// 
			this.clmnO1.Text = "O1";
			this.clmnO1.Width = 50;
			// 
			// clmnO2
			// 
			this.clmnO2.Text = "O2";
			this.clmnO2.Width = 50;
			// 
			// clmnInstructionSize
			// 
			this.clmnInstructionSize.Text = "Instruction Size:";
			this.clmnInstructionSize.Width = 150;
			// 
			// lblStack
			// 
			this.lblStack.Location = new System.Drawing.Point(392, 352);
			this.lblStack.Name = "lblStack";
			this.lblStack.Size = new System.Drawing.Size(360, 16);
			this.lblStack.TabIndex = 3;
			this.lblStack.Text = "Stack:";
			// 
			// lstct
			// 
			this.lstct.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lstct.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					this.columnHeader1,
																					this.columnHeader2});
			this.lstct.Location = new System.Drawing.Point(392, 248);
			this.lstct.Name = "lstct";
			this.lstct.Size = new System.Drawing.Size(360, 96);
			this.lstct.TabIndex = 4;
			this.lstct.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Index";
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Value";
			this.columnHeader2.Width = 200;
			// 
			// lblct
			// 
			this.lblct.Location = new System.Drawing.Point(392, 224);
			this.lblct.Name = "lblct";
			this.lblct.Size = new System.Drawing.Size(360, 16);
			this.lblct.TabIndex = 5;
			this.lblct.Text = "Constant Table:";
			// 
			// lstFunctions
			// 
			this.lstFunctions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lstFunctions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						   this.columnHeader3,
																						   this.columnHeader4,
																						   this.columnHeader5});
			this.lstFunctions.Location = new System.Drawing.Point(392, 112);
			this.lstFunctions.Name = "lstFunctions";
			this.lstFunctions.Size = new System.Drawing.Size(360, 96);
			this.lstFunctions.TabIndex = 6;
			this.lstFunctions.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Name:";
			this.columnHeader3.Width = 200;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Start Code:";
			this.columnHeader4.Width = 70;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "End Code:";
			this.columnHeader5.Width = 70;
			// 
			// lblFunctions
			// 
			this.lblFunctions.Location = new System.Drawing.Point(392, 88);
			this.lblFunctions.Name = "lblFunctions";
			this.lblFunctions.Size = new System.Drawing.Size(360, 16);
			this.lblFunctions.TabIndex = 7;
			this.lblFunctions.Text = "Functions:";
			// 
			// lblPCs
			// 
			this.lblPCs.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblPCs.Location = new System.Drawing.Point(400, 16);
			this.lblPCs.Name = "lblPCs";
			this.lblPCs.Size = new System.Drawing.Size(48, 16);
			this.lblPCs.TabIndex = 8;
			this.lblPCs.Text = "PC:";
			// 
			// lblPCd
			// 
			this.lblPCd.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblPCd.Location = new System.Drawing.Point(448, 16);
			this.lblPCd.Name = "lblPCd";
			this.lblPCd.Size = new System.Drawing.Size(48, 16);
			this.lblPCd.TabIndex = 9;
			this.lblPCd.Text = "0";
			// 
			// lblSPd
			// 
			this.lblSPd.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblSPd.Location = new System.Drawing.Point(448, 40);
			this.lblSPd.Name = "lblSPd";
			this.lblSPd.Size = new System.Drawing.Size(48, 16);
			this.lblSPd.TabIndex = 11;
			this.lblSPd.Text = "0";
			// 
			// lblSPs
			// 
			this.lblSPs.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblSPs.Location = new System.Drawing.Point(400, 40);
			this.lblSPs.Name = "lblSPs";
			this.lblSPs.Size = new System.Drawing.Size(48, 16);
			this.lblSPs.TabIndex = 10;
			this.lblSPs.Text = "SP:";
			// 
			// lblBSPd
			// 
			this.lblBSPd.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblBSPd.Location = new System.Drawing.Point(448, 64);
			this.lblBSPd.Name = "lblBSPd";
			this.lblBSPd.Size = new System.Drawing.Size(48, 16);
			this.lblBSPd.TabIndex = 13;
			this.lblBSPd.Text = "0";
			// 
			// lblBSPs
			// 
			this.lblBSPs.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblBSPs.Location = new System.Drawing.Point(400, 64);
			this.lblBSPs.Name = "lblBSPs";
			this.lblBSPs.Size = new System.Drawing.Size(48, 16);
			this.lblBSPs.TabIndex = 12;
			this.lblBSPs.Text = "BSP:";
			// 
			// mnudebugRestart
			// 
			this.mnudebugRestart.Index = 3;
			this.mnudebugRestart.Text = "Restart";
			this.mnudebugRestart.Click += new System.EventHandler(this.mnudebugRestart_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(760, 481);
			this.Controls.Add(this.lblBSPd);
			this.Controls.Add(this.lblBSPs);
			this.Controls.Add(this.lblSPd);
			this.Controls.Add(this.lblSPs);
			this.Controls.Add(this.lblPCd);
			this.Controls.Add(this.lblPCs);
			this.Controls.Add(this.lblFunctions);
			this.Controls.Add(this.lstFunctions);
			this.Controls.Add(this.lblct);
			this.Controls.Add(this.lstct);
			this.Controls.Add(this.lblStack);
			this.Controls.Add(this.lstscript);
			this.Controls.Add(this.lstStack);
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "Universal Script Debugger";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Static copy of lstStack so that the static FillStack can reach it; it is assigned in
		/// Form1_Load.
		/// </summary>
		private static System.Windows.Forms.ListView m_pStack;

		private void Form1_Load(object sender, System.EventArgs e)
		{
			theScript=IScript.Create();
			m_pStack=lstStack;
		}

		private void mnuScriptLoad_Click(object sender, System.EventArgs e)
		{
			if(openFileDialog1.ShowDialog()!=System.Windows.Forms.DialogResult.OK)
				return;
			if(!LoadScript(openFileDialog1.FileName))
			{
				System.Windows.Forms.MessageBox.Show("The script "+openFileDialog1.FileName+" could not be loaded.","Universal Script Debugger",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		public bool LoadScript(string fileName)
		{
			sbyte*pFileName=ConvertStringToCharArray(fileName);
			bool loaded=IScript.Load(theScript,pFileName);
			// The native path buffer is released right after the load call, whether or not the
			// load succeeded.
			Module.delete(pFileName);
			if(!loaded)
				return false;

			m_CurrInstruction=null;
			lstscript.Items.Clear();
			uint address=0;
			// Each Disassemble call returns the byte size of one instruction, and the address
			// advances by that size. With sizes 3 and 2 and CodeSize 5, the rows get addresses 0
			// and 3 and the loop ends at 5.
			while(address<theScript->CodeSize)
			{
				string mnemonic, o1, o2;
				uint size=IScript.Disassemble(theScript,address,out mnemonic,out o1,out o2);
				lstscript.Items.Add(new System.Windows.Forms.ListViewItem(new string[]{address.ToString(),mnemonic,o1,o2,size.ToString()}));
				address+=size;
			}

			lstFunctions.Items.Clear();
			FunctionTable*pFunctions=&theScript->Functions;
			for(int i=0;i<Module.GetFunctionCount(pFunctions);i++)
			{
				FUNCTION_HEADER*pHeader=Module.GetFunctionHeader(pFunctions,i);
				// The name is read from the string at the start of the header; the two ints at
				// byte offsets 28 and 32 fill the Start Code and End Code columns.
				string name=new string(Module.GetConstBuffer((std.basic_string*)pHeader));
				lstFunctions.Items.Add(new System.Windows.Forms.ListViewItem(new string[]{name,(*(int*)((byte*)pHeader+28)).ToString(),(*(int*)((byte*)pHeader+32)).ToString()}));
			}

			lstct.Items.Clear();
			for(uint i=0;i<theScript->ConstantCount;i++)
			{
				// Reads the first four bytes of constant entry i as an int.
				lstct.Items.Add(new System.Windows.Forms.ListViewItem(new string[]{i.ToString(),(*(int*)(theScript->Constants+i)).ToString()}));
			}

			ShowState();
			return true;
		}

		/// <summary>
		/// Shows PC, SP, BSP and the stack of the current activation, and marks the row at PC.
		/// </summary>
		void ShowState()
		{
			CFunctionInstance*pInstance=theScript->Instance;
			uint pc=Module.GetCurrentPC(pInstance);
			uint sp=Module.GetCurrentSP(pInstance);
			lblPCd.Text=pc.ToString();
			lblSPd.Text=sp.ToString();
			lblBSPd.Text=Module.GetCurrentBSP(pInstance).ToString();
			FillStack(pInstance,sp);

			UnmarkInstruction();
			// A PC at or past CodeSize has no row to mark, so the highlight stays cleared.
			if(pc<theScript->CodeSize)
			{
				// The script rows were added in ascending address order, so a binary search over
				// the whole list finds the row whose address equals pc.
				m_CurrInstruction=lstscript.Items[FindCode((int)pc,0,lstscript.Items.Count-1)];
				m_CurrInstruction.BackColor=System.Drawing.Color.Yellow;
				m_CurrInstruction.EnsureVisible();
			}
		}

		void UnmarkInstruction()
		{
			if(m_CurrInstruction!=null)
			{
				m_CurrInstruction.BackColor=lstscript.BackColor;
				m_CurrInstruction=null;
			}
		}

		/// <summary>
		/// Lists stack slots 0 through count-1. ShowState passes SP as the count, so SP 3 shows
		/// slots 0, 1 and 2, and SP 0 leaves the list empty.
		/// </summary>
		static void FillStack(CFunctionInstance*pInstance,uint count)
		{
			m_pStack.Items.Clear();
			ValueStack*pStack=Module.GetInstanceStack(pInstance);
			for(uint i=0;i<count;i++)
			{
				StackItem*pItem=Module.GetStackItem(pStack,i);
				m_pStack.Items.Add(new System.Windows.Forms.ListViewItem(new string[]{i.ToString(),(*(int*)pItem).ToString()}));
			}
		}

		private void mnuDebugRun_Click(object sender, System.EventArgs e)
		{
			// If the first step fails, the view is left untouched. Otherwise the loop steps until
			// Step returns false, and the state is shown once at the end.
			if(!IScript.Step(theScript))
				return;
			while(IScript.Step(theScript));
			ShowState();
		}

		private void mnuDebugStep_Click(object sender, System.EventArgs e)
		{
			if(IScript.Step(theScript))
				ShowState();
		}

		private void mnudebugStop_Click(object sender, System.EventArgs e)
		{
			IScript.Stop(theScript);
			// Stop removes the highlight but leaves the PC, SP, BSP labels and the stack list as
			// they were.
			UnmarkInstruction();
		}

		private void mnudebugRestart_Click(object sender, System.EventArgs e)
		{
			// A script with no code has nothing to reset or show.
			if(theScript->CodeSize==0)
				return;
			IScript.Reset(theScript);
			ShowState();
		}

		public sbyte*ConvertStringToCharArray(string pString)
		{
			System.Text.Encoding encoding=System.Text.Encoding.Default;
			Byte[] encodedBytes=encoding.GetBytes(pString);
			
			// Allocates one extra byte for the terminating zero. The caller must release the
			// buffer, as LoadScript does with Module.delete.
			sbyte*pBuffer=(sbyte*)Module.AllocateNative((uint)(encodedBytes.Length+1));
			
			uint i;
			for(i=0;i<encodedBytes.Length;i++)
			{
				*(pBuffer+i)=(sbyte)(encodedBytes[i]);
			}

			*(pBuffer+encodedBytes.Length)=0;
			return pBuffer;
		}

		/// <summary>
		/// Recursive binary search on the address column (item.Text) between left and right; num
		/// must be the start address of a listed row. For rows 0, 3, 5 and num 5, mid 1 holds 3, so
		/// the search moves right and finds index 2.
		/// </summary>
		int FindCode(int num, int left, int right)
		{
			int mid, code;
			System.Windows.Forms.ListViewItem item=null;
			mid = (left + right)/2;
			item=lstscript.Items[mid];
			code=System.Convert.ToInt32(item.Text);

			if (num < code) {
				return FindCode(num, left, mid - 1);
			} else if(num > code) {
				return FindCode(num, mid + 1, right);
			} else {
				return mid;
			}
		}

	}
}
